/*
 * Opens one SQLite database per shard, gives each the full schema, and keeps parallel per-shard
 * arrays of table-operation objects indexed by shard number. Initialize must run before anything
 * else, because Shutdown, RunScript and ShardImporter all index the static DbRepository array.
 * RunScript either runs a script on shard 0 alone or, when a temporary import database exists,
 * resets that database, loads the script into it and hands it to ShardImporter. ShardImporter
 * reads rows from the source database experiment by experiment and writes each experiment's rows
 * into the shard its hashed ExperimentId selects, while groups tied to no experiment go to shard
 * 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Applied.DataStorage;
using DataStorage.Schema;
using SQLite.Net;
using SQLite.Net.Interop;

namespace ZENVANIX.DataStorage_PCL
{
    /// <summary>
    /// Class containing methods for interfacing with database.
    /// </summary>
    public static class DataStorage
    {
        /// <summary>
        /// InsertVersion writes this number into VersionTable only when that table is empty, so an
        /// existing version row is left as it is.
        /// </summary>
        public const int DATABASE_VERSION = 1;
        /// <summary>
        /// Parallel per-shard arrays, each sized to ShardArraySize by Initialize; element i wraps
        /// the connection of DbRepository[i].
        /// </summary>
        public static MeasurementTableOps[] MeasurementInfoOperations;
        public static TagTableOps[] TagInfoOperations;
        public static GroupTableOps[] GroupTableOperations;
        public static GroupTableOps2[] GroupTableOperations2;
        public static GroupDataTableOps[] GroupDataTableOperations;
        public static ExperimentSetupTableOps[] ExperimentSetupTableOperations;
        public static VersionTableOps[] VersionTableOperations;
        /// <summary>
        /// Kept from Initialize; RunScript passes Platform on to the ShardImporter it creates.
        /// </summary>
        public static ISQLitePlatform Platform { get; private set; }
        public static IBlobSerializer Serializer { get; private set; }
        /// <summary>
        /// Number of shards; stays 1 until Initialize replaces it with NumberOfShards.
        /// </summary>
        public static int ShardArraySize = 1;
        /// <summary>
        /// One repository per shard. Index 0 is the database named by the original dbPath, and the
        /// importer also writes groups tied to no experiment and setup rows there.
        /// </summary>
        public static DbRepository[] DbRepository;
        /// <summary>
        /// Temporary database that holds a script's data before it is spread over the shards; set
        /// by CreateImportingTempDatabase, and null when none is in use.
        /// </summary>
        public static DbRepository importingDatabase = null;


        /// <summary>
        /// Needs Initialize to have run first, because the DbRepository array itself is iterated.
        /// Calling this twice does not fail for the repositories, since DbRepository.Shutdown
        /// closes Db only when it is not null and then sets it to null.
        /// </summary>
        public static void Shutdown()
        {
            foreach (var item in DbRepository)
            {
                if (item != null)
                    item.Shutdown();
            }
            importingDatabase?.Shutdown();
        }

        /// <summary>
        /// Run script and drop all old tables.
        /// </summary>
        /// <param name="script"></param>
        /// <returns></returns>
        public static bool RunScript(string script)
        {
            if (script == null)
                throw new ArgumentNullException(nameof(script));
            // Stays false when no path runs, for example when shard 0 is null and there is no
            // import database.
            var succeeded = false;
            // With a temporary database present, the script is loaded there and redistributed over
            // the shards; otherwise it runs on shard 0 only.
            if (importingDatabase != null)
            {
                // Drop all tables to make sure no partial import
                ClearRepository(importingDatabase.Db);
                // Recreates the tables, indexes and version row dropped just above, so the
                // script's statements run against an empty schema.
                CreateDbRepository(importingDatabase.Db);

                // Each non-empty, non-comment line of the script runs as one statement inside a
                // single transaction, and any failure rolls the whole script back and returns
                // false.
                succeeded = importingDatabase.RunScript(script);

                if (succeeded)
                {
                    // Copying starts only when the whole script succeeded. The importer reads from
                    // the temporary database and writes into the DataStorage.DbRepository shards.
                    var shardImporting = new ShardImporter(importingDatabase, Platform, ShardArraySize);
                    succeeded = shardImporting.ImportData();
                    // CleanUp only clears the importer's references to its table-operation
                    // objects, and the temporary database stays open.
                    shardImporting.CleanUp();
                }
            }
            else
            {
                // Without an import database the script goes to shard 0 only, and the other shards
                // are not touched.
                if (DbRepository[0] != null)
                    succeeded = DbRepository[0].RunScript(script);
            }

            return succeeded;
        }


        /// <summary>
        /// Call Initialize on object right after startup.
        /// </summary>
        public static void Initialize(ISQLitePlatform platform, string dbPath, IBlobSerializer serializer, int NumberOfShards, ISizeEnforce sizeEnforcer)
        {
            // Must be called before any other member, because it creates the repository array and
            // every per-shard operations array.
            if (platform == null)
                throw new ArgumentNullException(nameof(platform));
            if (dbPath == null)
                throw new ArgumentNullException(nameof(dbPath));

            Platform = platform;
            Serializer = serializer;
            // NumberOfShards sizes every per-shard array below; a value of 3 gives slots 0, 1 and
            // 2.
            ShardArraySize = NumberOfShards;

            MeasurementInfoOperations = new MeasurementTableOps[ShardArraySize];
            TagInfoOperations = new TagTableOps[ShardArraySize];
            GroupTableOperations = new GroupTableOps[ShardArraySize];
            GroupTableOperations2 = new GroupTableOps2[ShardArraySize];
            GroupDataTableOperations = new GroupDataTableOps[ShardArraySize];
            ExperimentSetupTableOperations = new ExperimentSetupTableOps[ShardArraySize];
            VersionTableOperations = new VersionTableOps[ShardArraySize];

            DbRepository = new DbRepository[ShardArraySize];
            for (int index = 0; index < ShardArraySize; index++)
            {
                DbRepository[index] = new Applied.DataStorage.DbRepository();
                string dbPathnew = dbPath;
                SQLiteConnection db;
                // Shard 0 uses dbPath unchanged. Shard i appends i to the file name and forces a
                // .db extension, so "/data/store.db" gives "/data/store1.db" and "/data/store2.db"
                // for shards 1 and 2.
                if (index > 0)
                {
                    string rootpath = Path.GetDirectoryName(dbPath);
                    string filenamenoext = Path.GetFileNameWithoutExtension(dbPath);
                    var filename = filenamenoext + index.ToString() + ".db";
                    filename = rootpath + "/" + filename;
                    dbPathnew = filename;
                }
                // Opens the connection; Db is read on the next line, so this call must come first.
                DbRepository[index].Initialize(platform, dbPathnew, serializer);
                db = DbRepository[index].Db;
                CreateDbRepository(db);

                // Allows table conditions like LIKE and = to be case sensitive.
                db.ExecuteScalar<bool>("PRAGMA case_sensitive_like=true");

                // Initializing the database operations objects for convenience
                MeasurementInfoOperations[index] = new MeasurementTableOps(db, sizeEnforcer);
                // Every operation object for this shard shares the single connection db and the
                // same sizeEnforcer. TagTableOps and VersionTableOps lock on that connection
                // object, as do ClearRepository and CreateDbRepository, so their calls are
                // serialized on it.
                TagInfoOperations[index] = new TagTableOps(db, sizeEnforcer);
                GroupTableOperations[index] = new GroupTableOps(db, platform, sizeEnforcer);
                GroupTableOperations2[index] = new GroupTableOps2(db, platform, sizeEnforcer);
                GroupDataTableOperations[index] = new GroupDataTableOps(db, platform, sizeEnforcer);
                ExperimentSetupTableOperations[index] = new ExperimentSetupTableOps(db, sizeEnforcer);
                VersionTableOperations[index] = new VersionTableOps(db, sizeEnforcer);
            }
        }

        /// <summary>
        /// Opens the temporary import database at dbPath and gives it the full schema. A null or
        /// empty dbPath sets importingDatabase to null instead, and RunScript then runs scripts on
        /// shard 0 only.
        /// </summary>
        public static void CreateImportingTempDatabase(ISQLitePlatform platform, string dbPath, IBlobSerializer serializer)
        {
            if (!string.IsNullOrEmpty(dbPath))
            {
                importingDatabase = new Applied.DataStorage.DbRepository();
                importingDatabase.Initialize(platform, dbPath, serializer);
                CreateDbRepository(importingDatabase.Db);
            }
            else
                importingDatabase = null;
        }

        /// <summary>
        /// Drops, under a lock on the connection, every table that CreateDbRepository creates.
        /// RunScript calls CreateDbRepository straight after this to restore an empty schema.
        /// </summary>
        public static void ClearRepository(SQLiteConnection db)
        {
            lock (db)
            {
                db.DropTable<MeasurementTableRow>();
                db.DropTable<TagsTableRow>();
                db.DropTable<GroupDataTableRow>();
                db.DropTable<GroupsTableRow>();
                db.DropTable<ExperimentSetupTableRow>();
                db.DropTable<ExperimentImportTableRow>();
                db.DropTable<VersionTable>();
            }
        }

        /// <summary>
        /// Creates all necessary tables in the formatted database.
        /// </summary>
        /// <param name="db"></param>
        public static void CreateDbRepository(SQLiteConnection db)
        {
            // Can run on a database that already has these tables: CreateTable creates missing
            // tables and adds missing columns, InsertVersion adds a row only to an empty
            // VersionTable, and existing indexes are skipped.
            if (db == null)
                throw new ArgumentNullException(nameof(db));
            lock (db)
            {
                db.CreateTable<MeasurementTableRow>();
                db.CreateTable<TagsTableRow>();
                db.CreateTable<GroupDataTableRow>();
                db.CreateTable<GroupsTableRow>();
                db.CreateTable<ExperimentSetupTableRow>();
                db.CreateTable<ExperimentImportTableRow>();
                db.CreateTable<VersionTable>();

                //create database version
                InsertVersion(db);
                //Create indices, CreateIndex silently ignores already existing indexes
                db.CreateIndex("Measurement", "DateTime", false);
                // Indexes on Measurement.DateTime and ExperimentId support the date-range and
                // per-experiment queries, and the index on Tags.MeasurementId supports the
                // per-measurement tag lookups made during import.
                db.CreateIndex("Measurement", "ExperimentId", false);
                db.CreateIndex("Tags", "MeasurementId", false);
            }
        }

        /// <summary>
        /// Insert the current database version if it isn't already in the table
        /// </summary>
        /// <param name="db"></param>
        private static void InsertVersion(SQLiteConnection db)
        {
            // Counts rows instead of comparing version numbers, so a database that already holds
            // any version row, even an older one, keeps it unchanged.
            int numRows = db.Table<VersionTable>().Count();
            if (numRows == 0)
            {
                VersionTable table = new VersionTable { VersionNum = DATABASE_VERSION };
                db.Insert(table);
            }
        }

    }

    /// <summary>
    /// Class to encapulate Import from combined db to shards
    /// </summary>
    public class ShardImporter
    {
        /// <summary>
        /// These table-operation objects are bound to the source database _inRepo.Db, and every
        /// read during import goes through them. Writes go directly to
        /// DataStorage.DbRepository[ShardId].Db.
        /// </summary>
        private MeasurementTableOps MeasurementInfoOperations;
        private TagTableOps TagInfoOperations;
        private GroupTableOps GroupTableOperations;
        private GroupTableOps2 GroupTableOperations2;
        private GroupDataTableOps GroupDataTableOperations;
        private ExperimentSetupTableOps ExperimentSetupTableOperations;
        public delegate void CallProcessed();
        /// <summary>
        /// Raised once per experiment after its measurements are copied, so a caller can count
        /// progress against GetNumberOfExperiments.
        /// </summary>
        public event CallProcessed OnProcessed;
        private int _ShardArraySize = 1;
        /// <summary>
        /// Maps an ExperimentId string to the shard index that selects the target repository.
        /// </summary>
        private HashGenerator _hashGenerator;
        private DbRepository _inRepo;

        /// <summary>
        /// The operation objects get null as their size enforcer. DataStorage.Initialize must have
        /// run, because the import writes into the static shard array.
        /// </summary>
        public ShardImporter(DbRepository Repo, ISQLitePlatform platform, int shardArraySize)
        {
            _inRepo = Repo;

            MeasurementInfoOperations = new MeasurementTableOps(_inRepo.Db, null);
            TagInfoOperations = new TagTableOps(_inRepo.Db, null);
            GroupTableOperations = new GroupTableOps(_inRepo.Db, platform, null);
            GroupTableOperations2 = new GroupTableOps2(_inRepo.Db, platform, null);
            GroupDataTableOperations = new GroupDataTableOps(_inRepo.Db, platform, null);
            ExperimentSetupTableOperations = new ExperimentSetupTableOps(_inRepo.Db, null);

            _ShardArraySize = shardArraySize;
            _hashGenerator = new HashGenerator(shardArraySize);
        }

        /// <summary>
        /// After this call the import and count methods can no longer run, since the
        /// table-operation fields they use are null.
        /// </summary>
        public void CleanUp()
        {
            MeasurementInfoOperations = null;
            TagInfoOperations = null;
            GroupTableOperations = null;
            GroupTableOperations2 = null;
            GroupDataTableOperations = null;
            ExperimentSetupTableOperations = null;
        }

        /// <summary>
        /// Import
        /// -Get distinct experimentids
        /// -for thoseids, COPY data from combined db into the appropriate shard. 
        /// </summary>
        public bool ImportData()
        {
            // Returns false if any experiment or the final group pass failed. A failed experiment
            // is rolled back on its own shard only, and the loop goes on with the next experiment.
            bool importStatus = true;
            //1.Get distinct experimentids
            var testquery = "SELECT DISTINCT ExperimentId FROM Measurement";
            // Each returned row is used only for its ExperimentId.
            var toBeImportedExperimentIds = MeasurementInfoOperations.Search(testquery);
            if (toBeImportedExperimentIds != null && toBeImportedExperimentIds.Count > 0)
            {
                //2. For each ExperimentId, Run the import script		 		
                foreach (var itemrow in toBeImportedExperimentIds)
                {
                    var idAsString = itemrow.ExperimentId.ToString();
                    // Every row of this experiment goes to the shard chosen here, so its
                    // measurements, tags, groups and group data end up together.
                    int ShardId = _hashGenerator.CalculateHash(idAsString);

                    try
                    {
                        // One transaction per experiment on its target shard, so either all of its
                        // rows are copied there or, on any exception, none are.
                        DataStorage.DbRepository[ShardId].Db.BeginTransaction();

                        // 2.1 Measurement Data
                        var measurementIdStore = SaveMeasurementsAsSqlScriptAndReturnIds(idAsString, ShardId);

                        // 2.4 Tag data
                        var measurementIds = measurementIdStore as IList<Guid> ?? measurementIdStore.ToList();
                        // Tags and groups are looked up by the measurement ids just copied, and
                        // group data by those groups' GroupDataIds, so these steps must run in
                        // this order.
                        SaveTagsAsSqlScript(measurementIds, ShardId);

                        // 2.2 Group data
                        var groupIds = SaveGroupsAsSqlScriptAndReturnGroupIds(measurementIds, ShardId);

                        // 2.3 Group data (with images)
                        SaveGroupDataAsSqlScript(groupIds, ShardId);

                        DataStorage.DbRepository[ShardId].Db.Commit();
                    }
                    catch (Exception exc)
                    {
                        importStatus = false;
                        DataStorage.DbRepository[ShardId].Db.Rollback();
                    }
                }
            }
            //Import untied groups: every group when there are no experiments
            {
                try
                {
                    // Shard 0 also receives groups tied to no experiment. If experiments were
                    // found, only groups whose GroupKey contains DYE, CUSTOMMETHOD, PROTEIN or
                    // KINETICS are copied; if the query found none or returned null, the
                    // comparison is false and every group is copied.
                    DataStorage.DbRepository[0].Db.BeginTransaction();

                    // 2.2 Group data
                    var groupIds = toBeImportedExperimentIds?.Count > 0 ? SaveUntiedGroupsAsSqlScriptAndReturnGroupIds(0) : SaveAllGroupsAsSqlScriptAndReturnGroupIds(0);

                    // 2.3 Group data (with images)
                    if (groupIds != null && groupIds.Count() > 0)
                    {
                        // Group data is copied only for the GroupDataIds returned by the group
                        // step.
                        SaveGroupDataAsSqlScript(groupIds, 0);
                    }

                    DataStorage.DbRepository[0].Db.Commit();
                }
                catch (Exception exc)
                {
                    importStatus = false;
                    DataStorage.DbRepository[0].Db.Rollback();
                }

            }
            return importStatus;
        }

        /// <summary>
        /// Gets the number of experiments to be imported
        /// 
        /// </summary>
        /// <returns></returns>
        public int GetNumberOfExperiments()
        {
            // Runs the same distinct-ExperimentId query as ImportData, so the count equals the
            // number of experiments ImportData loops over, each raising OnProcessed at most once.
            int retCount = 0;
            //1.Get distinct experimentids
            var testquery = "SELECT DISTINCT ExperimentId FROM Measurement";
            var toBeImportedExperimentIds = MeasurementInfoOperations.Search(testquery);
            if (toBeImportedExperimentIds != null && toBeImportedExperimentIds.Count > 0)
            {
                retCount = toBeImportedExperimentIds.Count;
            }
            return retCount;
        }
        /// <summary>
        /// Now migrate
        /// </summary>
        /// <returns></returns>
        public bool MigrateDataToNewShards()
        {
            // Copies each experiment the same way ImportData does. The shard-0 group pass here
            // always takes only untied groups, and a further step copies every ExperimentSetup row
            // to shard 0. Each phase commits or rolls back on its own, and the result is false if
            // any phase failed.
            bool importStatus = true;
            //1.Get distinct experimentids
            var testquery = "SELECT DISTINCT ExperimentId FROM Measurement";
            var toBeImportedExperimentIds = MeasurementInfoOperations.Search(testquery);
            if (toBeImportedExperimentIds != null && toBeImportedExperimentIds.Count > 0)
            {
                //2. For each ExperimentId, Run the import script		 		
                foreach (var itemrow in toBeImportedExperimentIds)
                {
                    var idAsString = itemrow.ExperimentId.ToString();
                    int ShardId = _hashGenerator.CalculateHash(idAsString);

                    try
                    {
                        DataStorage.DbRepository[ShardId].Db.BeginTransaction();

                        // 2.1 Measurement Data
                        var measurementIdStore = SaveMeasurementsAsSqlScriptAndReturnIds(idAsString, ShardId);

                        // 2.4 Tag data
                        var measurementIds = measurementIdStore as IList<Guid> ?? measurementIdStore.ToList();
                        SaveTagsAsSqlScript(measurementIds, ShardId);

                        // 2.2 Group data
                        var groupIds = SaveGroupsAsSqlScriptAndReturnGroupIds(measurementIds, ShardId);

                        // 2.3 Group data (with images)
                        SaveGroupDataAsSqlScript(groupIds, ShardId);

                        DataStorage.DbRepository[ShardId].Db.Commit();
                    }
                    catch (Exception exc)
                    {
                        importStatus = false;
                        DataStorage.DbRepository[ShardId].Db.Rollback();
                    }
                }
            }
            try
            {
                DataStorage.DbRepository[0].Db.BeginTransaction();

                // 2.2 Group data - Untied Group
                var groupIds = SaveUntiedGroupsAsSqlScriptAndReturnGroupIds(0);

                // 2.3 Group data (with images)
                if (groupIds != null && groupIds.Count() > 0)
                {
                    SaveGroupDataAsSqlScript(groupIds, 0);
                }

                DataStorage.DbRepository[0].Db.Commit();
            }
            catch (Exception exc)
            {
                importStatus = false;
                DataStorage.DbRepository[0].Db.Rollback();
            }

            try
            {
                // Settings are copied in their own transaction, so a failure here does not undo
                // the groups already committed to shard 0.
                DataStorage.DbRepository[0].Db.BeginTransaction();

                // Save Settings
                SaveSettingsFromDb();

                DataStorage.DbRepository[0].Db.Commit();
            }
            catch (Exception exc)
            {
                importStatus = false;
                DataStorage.DbRepository[0].Db.Rollback();
            }

            return importStatus;
        }

        /// <summary>
        /// Copies every ExperimentSetup row from the source into shard 0 inside the caller's open
        /// transaction. InsertOrReplace overwrites any row whose primary key already exists there.
        /// </summary>
        private void SaveSettingsFromDb()
        {

            var enumerableOfRows = ExperimentSetupTableOperations.Search("SELECT * FROM ExperimentSetup");


            foreach (var row in enumerableOfRows)
            {
                DataStorage.DbRepository[0].Db.InsertOrReplace(row);
            }
        }

        /// <summary>
        /// Copies one experiment's measurements to the shard and returns their Ids in read order.
        /// OnProcessed fires even when no rows matched. ToList yields a List, which the caller's
        /// IList&lt;Guid&gt; cast accepts without copying.
        /// </summary>
        private IEnumerable<Guid> SaveMeasurementsAsSqlScriptAndReturnIds(string experimentID, int ShardId)
        {
            var enumerableOfRows = MeasurementInfoOperations.Search("SELECT * FROM Measurement WHERE ExperimentId=?", experimentID);
            var queue = new Queue<Guid>();

            foreach (var row in enumerableOfRows)
            {
                // With InsertOrReplace, importing again into the same shard replaces rows that
                // have matching primary keys instead of failing on duplicates.
                DataStorage.DbRepository[ShardId].Db.InsertOrReplace(row);
                queue.Enqueue(row.Id);
            }
            // Update Counter for Import UI		
            if (OnProcessed != null) OnProcessed();
            return queue.ToList();
        }

        /// <summary>
        /// Runs one Tags query per measurement id, binding the Guid as a string parameter; for 100
        /// measurements that is 100 queries.
        /// </summary>
        private void SaveTagsAsSqlScript(IEnumerable<Guid> measurementIds, int ShardId)
        {
            foreach (var measurementId in measurementIds)
            {
                var enumerableOfRows = TagInfoOperations.Search("SELECT * FROM Tags WHERE MeasurementId=?", measurementId.ToString());

                foreach (var row in enumerableOfRows)
                {
                    DataStorage.DbRepository[ShardId].Db.InsertOrReplace(row);
                }
            }
        }

        /// <summary>
        /// Returns each copied group's GroupDataId, because SaveGroupDataAsSqlScript looks
        /// GroupData up by _id. A GroupDataId shared by several groups appears once per group, so
        /// its GroupData row is read and written again each time.
        /// </summary>
        private IEnumerable<Guid> SaveGroupsAsSqlScriptAndReturnGroupIds(IEnumerable<Guid> measurementIds, int ShardId)
        {
            var queue = new Queue<Guid>();
            foreach (var measurementId in measurementIds)
            {
                var enumerableOfRows = GroupTableOperations2.Search("SELECT * FROM Groups WHERE MeasurementId=?", measurementId.ToString());

                foreach (var row in enumerableOfRows)
                {
                    DataStorage.DbRepository[ShardId].Db.InsertOrReplace(row);
                    queue.Enqueue(row.GroupDataId);
                }
            }
            return queue;
        }
        /// <summary>
        /// Copies every group without filtering on measurement; ImportData uses it when the source
        /// holds no experiments.
        /// </summary>
        private IEnumerable<Guid> SaveAllGroupsAsSqlScriptAndReturnGroupIds(int ShardId)
        {
            var queue = new Queue<Guid>();

            var enumerableOfRows = GroupTableOperations2.Search("SELECT * FROM Groups");
            foreach (var row in enumerableOfRows)
            {
                DataStorage.DbRepository[ShardId].Db.InsertOrReplace(row);
                queue.Enqueue(row.GroupDataId);
            }

            return queue;

        }

        /// <summary>
        /// Selects groups whose GroupKey contains any of the four markers anywhere in the key, for
        /// example "X_DYE_1". They are written to the given shard whichever measurement they name.
        /// </summary>
        private IEnumerable<Guid> SaveUntiedGroupsAsSqlScriptAndReturnGroupIds(int ShardId)
        {
            var queue = new Queue<Guid>();

            var enumerableOfRows = GroupTableOperations2.Search("SELECT * FROM Groups WHERE GroupKey LIKE '%DYE%' OR GroupKey LIKE '%CUSTOMMETHOD%' OR GroupKey LIKE '%PROTEIN%' OR GroupKey LIKE '%KINETICS%'");
            foreach (var row in enumerableOfRows)
            {
                DataStorage.DbRepository[ShardId].Db.InsertOrReplace(row);
                queue.Enqueue(row.GroupDataId);
            }

            return queue;

        }

        /// <summary>
        /// Copies GroupData rows by _id for each given id; an id with no matching row copies
        /// nothing.
        /// </summary>
        private void SaveGroupDataAsSqlScript(IEnumerable<Guid> groupsIds, int ShardId)
        {
            foreach (var groupId in groupsIds)
            {
                var enumerableOfRows = GroupDataTableOperations.Search("SELECT * FROM GroupData WHERE _id=?", groupId.ToString());

                foreach (var row in enumerableOfRows)
                {
                    DataStorage.DbRepository[ShardId].Db.InsertOrReplace(row);
                }
            }
        }
    }
}
