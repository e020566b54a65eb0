/*
 * Copies one experiment out of the sharded store into a separate SQLite file named by the request.
 * Export opens the copy and then follows a chain of lookups: measurements whose ExperimentId
 * matches, then the tags and groups of each copied measurement, then group data whose _id equals
 * each group's GroupDataId. Each lookup is run against every shard in turn, and the rows are
 * inserted unchanged into the copy. The outcome is written back into the same dto, under the key
 * ExportAsDb, as a list with one entry.
 */
using System;
using System.Collections.Generic;
using Applied.DataStorage;
using DataStorage.Controller.Dtos;
using DataStorage.Schema;
using SQLite.Net;

namespace ZENVANIX.DataStorage_PCL
{
    public class ExportAsDb: IExporter
    {
        /// <summary>
        /// Holds both the inputs (RequestParamaters) and the output slot (ResultForEachExportType);
        /// Export reads from it and writes to it.
        /// </summary>
        private readonly ExportDto _exportDto;
        private SQLiteConnection _db;
        /// <summary>
        /// Set inside Export and used by every Save helper, so the helpers must only run after
        /// Initialize has produced a non-null Db.
        /// </summary>
        private DbRepository _repositoryCopy;

        public ExportAsDb(ExportDto exportDto)
        {
            if (exportDto == null) throw new ArgumentNullException("exportDto");

            _exportDto = exportDto;
        }

        public void Export()
        {
            // Ends up with exactly one entry, either "success" or one failure message, because any
            // exception from the steps below is caught.
            var errors = new List<string>();
            try
            {
                // Both keys must be present before anything is created; if either is missing, the
                // export stops and records a failure entry.
                if( !_exportDto.RequestParamaters.ContainsKey("DbFilename") ||
                    !_exportDto.RequestParamaters.ContainsKey("ExperimentId")) throw new InvalidOperationException("No DbFilename in Dto.");

                //create copy database
                _repositoryCopy = new DbRepository();
                var dbFilename = _exportDto.RequestParamaters["DbFilename"];
                _repositoryCopy.Initialize(DataStorage.Platform, dbFilename.ToString(), DataStorage.Serializer);

                if(_repositoryCopy.Db == null) throw new InvalidOperationException("No Copy of a database created.");

                DataStorage.CreateDbRepository(_repositoryCopy.Db);

                // The source connection comes from the first repository; if it is null, the export
                // stops here, before any rows are copied.
                _db = DataStorage.DbRepository[0].Db;
                if (_db == null) throw new InvalidOperationException("System database is null.");

                //start copying
                var ids = SaveMeasurementsAsSqlScriptAndReturnIds();
                var measurementIds = ids is IList<Guid> ? ids : new List<Guid>(ids);
                //Tags
                SaveTagsAsSqlScript(measurementIds);
                //Groups
                var groupIds = SaveGroupsAsSqlScriptAndReturnGroupIds(measurementIds);
                //Group Data
                SaveGroupDataAsSqlScript(groupIds);

                _repositoryCopy.Db.Close();
                // Reached only if every copy step and the close have completed without throwing.
                errors.Add("success");
            }
            catch(Exception exception)
            {
                errors.Add("ExportAsDb failed - " + exception.Message);
            }

            // Assigned through the indexer, so a repeated export replaces the earlier result
            // instead of throwing on a duplicate key.
            _exportDto.ResultForEachExportType["ExportAsDb"] = errors;
        }

        private IEnumerable<Guid> SaveMeasurementsAsSqlScriptAndReturnIds()
        {
            var idObject = _exportDto.RequestParamaters["ExperimentId"];
            // A value that is not a GUID makes this throw FormatException, which Export records as
            // a failure.
            var experimentId = new Guid(idObject.ToString());
            var measurementRows = new List<MeasurementTableRow>();
            // The experiment's measurements may sit in any shard, so shards 0 to ShardArraySize-1
            // are all queried and their results concatenated.
            for (var f = 0; f < DataStorage.ShardArraySize; f++)
            {
                var rows = DataStorage.MeasurementInfoOperations[f].Search("SELECT * FROM Measurement WHERE ExperimentId=?", experimentId.ToString());
                measurementRows.AddRange(rows);
            }

            var ids = new Queue<Guid>();
            foreach (var row in measurementRows)
            {
                _repositoryCopy.Db.Insert(row, typeof(MeasurementTableRow));
                ids.Enqueue(row.Id);
            }

            // Ids come back in insertion order: shard 0's rows first, then shard 1's, and so on.
            return new List<Guid>(ids);
        }

        private void SaveTagsAsSqlScript(IEnumerable<Guid> measurementIds)
        {
            foreach (var measurementId in measurementIds)
            {
                var tagRows = new List<TagsTableRow>();
                for (var f = 0; f < DataStorage.ShardArraySize; f++)
                {
                    var rows = DataStorage.TagInfoOperations[f].Search("SELECT * FROM Tags WHERE MeasurementId=?", measurementId.ToString());
                    tagRows.AddRange(rows);
                }

                foreach (var row in tagRows)
                {
                    _repositoryCopy.Db.Insert(row, typeof(TagsTableRow));
                }
            }
        }

        private IEnumerable<Guid> SaveGroupsAsSqlScriptAndReturnGroupIds(IEnumerable<Guid> measurementIds)
        {
            var ids = new Queue<Guid>();
            foreach (var measurementId in measurementIds)
            {
                var groupRows = new List<GroupsTableRow>();
                for (var f = 0; f < DataStorage.ShardArraySize; f++)
                {
                    var rows = DataStorage.GroupTableOperations2[f].Search("SELECT * FROM Groups WHERE MeasurementId=?", measurementId.ToString());
                    groupRows.AddRange(rows);
                }

                foreach (var row in groupRows)
                {
                    _repositoryCopy.Db.Insert(row, typeof(GroupsTableRow));
                    // One id is added per group row, so two groups that share a GroupDataId add it
                    // twice, and its group data is then queried and inserted twice.
                    ids.Enqueue(row.GroupDataId);
                }
            }

            return ids;
        }

        private void SaveGroupDataAsSqlScript(IEnumerable<Guid> groupsIds)
        {
            foreach (var groupId in groupsIds)
            {
                var groupDataRows = new List<GroupDataTableRow>();
                for (var f = 0; f < DataStorage.ShardArraySize; f++)
                {
                    // Matches GroupData's _id column against the values taken from each group's
                    // GroupDataId.
                    var rows = DataStorage.GroupDataTableOperations[f].Search("SELECT * FROM GroupData WHERE _id=?", groupId.ToString());
                    groupDataRows.AddRange(rows);
                }

                foreach (var row in groupDataRows)
                {
                    _repositoryCopy.Db.Insert(row, typeof(GroupDataTableRow));
                }
            }
        }
    }
}
