/*
 * Tests the per-shard table operations that the static storage exposes. It covers opening shard
 * files with their tables, version row and indexes, and then writing, reading, searching,
 * updating, deleting, counting and dropping rows of every table. GroupTableOperations writes
 * measurement rows and reads them back as ExperimentDetails, one per experiment, while
 * GroupTableOperations2 works on Groups rows. Each test starts from the empty two-shard storage
 * that StorageTest sets up.
 */
using System;
using System.IO;
using System.Linq;
using DataStorage.Schema;
using Xunit;
using ZENVANIX.DataStorage_PCL;
using Storage = ZENVANIX.DataStorage_PCL.DataStorage;

namespace DataStorage.Tests
{
    public class TableTests : StorageTest
    {
        [Fact]
        public void InitializeOpensAShardFileWithItsTablesAndOneVersionRowEach()
        {
            // Shard zero uses the given path, and shard one uses the same name with 1 before the
            // extension.
            Assert.True(File.Exists(Path.Combine(Folder, "main.db")));
            Assert.True(File.Exists(Path.Combine(Folder, "main1.db")));

            Storage.Shutdown();
            // After Shutdown every repository's Db is expected to be null; Initialize then reopens
            // the same files with no size enforcer.
            Assert.All(Storage.DbRepository, repository => Assert.Null(repository.Db));
            Storage.Initialize(Platform, Path.Combine(Folder, "main.db"), null, 2, null);

            Assert.Equal(2, Storage.GroupTableOperations2.Length);
            for (int shard = 0; shard < 2; shard++)
            {
                // Reopening is expected to leave exactly one version row per shard, not add
                // another.
                Assert.Equal(Storage.DATABASE_VERSION, Assert.Single(Storage.VersionTableOperations[shard].Read()).VersionNum);
                // Three indexes are expected per shard; the filter on sql IS NOT NULL leaves out
                // the indexes SQLite makes by itself for primary keys.
                Assert.Equal(3, Storage.MeasurementInfoOperations[shard].GetCount(
                    "SELECT COUNT(*) FROM sqlite_master WHERE type='index' AND sql IS NOT NULL"));
            }
        }

        [Fact]
        public void MeasurementsAreWrittenReadSearchedUpdatedAndDeleted()
        {
            var measurements = Storage.MeasurementInfoOperations[0];
            var experimentId = Guid.NewGuid();
            var older = Measurement(experimentId, 100);
            var newer = Measurement(experimentId, 200);
            measurements.Write(older);
            measurements.Write(newer);

            // Read is expected to return the newest row first by DateTime, and Read(1) only the
            // newest.
            Assert.Equal(new[] { newer.Id, older.Id }, measurements.Read().Select(row => row.Id));
            Assert.Equal(newer.Id, Assert.Single(measurements.Read(1)).Id);

            older.MeasurementType = "Standard";
            measurements.Update(older);
            Assert.Equal(older.Id, Assert.Single(measurements.Search(row => row.MeasurementType == "Standard")).Id);

            // The experiment id is passed as a string, and every row of that experiment is
            // expected to take the new name.
            measurements.UpdateExperimentName(experimentId.ToString(), "Renamed");
            Assert.All(measurements.Search("SELECT * FROM Measurement WHERE ExperimentId=?", experimentId.ToString()),
                row => Assert.Equal("Renamed", row.ExperimentName));
            // Four matches the two writes, the update and the rename.
            Assert.Equal(4, Enforcer.Calls);

            measurements.Delete(newer);
            Assert.Equal(1, measurements.GetCount("SELECT COUNT(*) FROM Measurement"));
            measurements.Drop();
            // Drop removes the table itself, so its name is gone from sqlite_master.
            Assert.Equal(0, measurements.GetCount("SELECT COUNT(*) FROM sqlite_master WHERE name='Measurement'"));
        }

        [Fact]
        public void SqlThatBreaksARuleOfTheOperationsIsRefused()
        {
            // GetCount is expected to refuse a query that selects rows instead of a count, and the
            // experiment Search to refuse this plain SELECT.
            Assert.Throws<ArgumentException>(() => Storage.MeasurementInfoOperations[0].GetCount("SELECT * FROM Measurement"));
            Assert.Throws<InvalidOperationException>(() => Storage.GroupTableOperations[0].Search("SELECT * FROM Measurement"));
        }

        [Fact]
        public void TagsAreWrittenSearchedUpdatedDeletedAndReadInATimeRange()
        {
            var tags = Storage.TagInfoOperations[0];
            var early = Measurement(Guid.NewGuid(), 100);
            var late = Measurement(early.ExperimentId, 300);
            Storage.MeasurementInfoOperations[0].Write(early);
            Storage.MeasurementInfoOperations[0].Write(late);
            var red = new TagsTableRow { Id = Guid.NewGuid(), MeasurementId = early.Id, Tags = "red" };
            var blue = new TagsTableRow { Id = Guid.NewGuid(), MeasurementId = late.Id, Tags = "blue" };
            tags.Write(red);
            // Blank tags are counted by Read but are expected to be left out of ReadTagsInRange.
            tags.Write(new TagsTableRow { Id = Guid.NewGuid(), MeasurementId = early.Id, Tags = " " });
            tags.Write(new TagsTableRow { Id = Guid.NewGuid(), MeasurementId = early.Id, Tags = "" });
            tags.Write(blue);

            Assert.Equal(4, tags.Read().Count);
            // A range of -1 to 0 is expected to return tags of all times; 200 to 400 gives only
            // the tag of the measurement at 300.
            Assert.Equal(new[] { "blue", "red" }, tags.ReadTagsInRange(-1, 0).OrderBy(tag => tag));
            Assert.Equal(new[] { "blue" }, tags.ReadTagsInRange(200, 400));

            blue.Tags = "green";
            tags.Update(blue);
            Assert.Equal("green", Assert.Single(tags.Search(row => row.MeasurementId == late.Id)).Tags);
            tags.Delete(red);
            Assert.Empty(tags.Search("SELECT * FROM Tags WHERE Tags=?", "red"));
            // After red is deleted, three rows remain: green and the two blank tags.
            Assert.Equal(3, tags.GetCount("SELECT COUNT(*) FROM Tags"));
        }

        [Fact]
        public void ReadListsEachExperimentOfTheShardWithItsDetails()
        {
            var measurements = Storage.MeasurementInfoOperations[0];
            var first = Measurement(Guid.NewGuid(), 100);
            var second = Measurement(first.ExperimentId, 200);
            measurements.Write(first);
            measurements.Write(second);
            measurements.Write(Measurement(Guid.NewGuid(), 300));
            foreach (var (measurement, tag) in new[] { (first, "red"), (second, "blue"), (second, "red"), (second, " ") })
                Storage.TagInfoOperations[0].Write(new TagsTableRow { Id = Guid.NewGuid(), MeasurementId = measurement.Id, Tags = tag });

            // One ExperimentDetails is expected per experiment, and the experiment whose
            // measurement is at 300 comes first.
            var experiments = Storage.GroupTableOperations[0].Read();

            Assert.Equal(2, experiments.Count);
            var experiment = experiments[1];
            // AppType "Nucleic^dsDNA" is expected to split into major type Nucleic and type dsDNA,
            // and both measurements are counted.
            Assert.Equal((first.ExperimentId, "Alpha", "Nucleic", "dsDNA", 2), (experiment.ExperimentId, experiment.ExperimentName,
                experiment.ApplicationMajorType, experiment.ApplicationType, experiment.MeasurementCount));
            Assert.Equal((100, 200), (experiment.FirstMeasurementTime.Ticks, experiment.LastMeasurementTime.Ticks));
            // Red sits on both measurements but is expected only once, and the blank tag not at
            // all.
            Assert.Equal(new[] { "blue", "red" }, experiment.Tags.OrderBy(tag => tag));
        }

        [Fact]
        public void ExperimentsAreListedWithLimitAndSearchedWithMissingDetailsFilled()
        {
            var groups = Storage.GroupTableOperations[0];
            var first = Measurement(Guid.NewGuid(), 100);
            groups.Write(first);
            groups.Write(Measurement(first.ExperimentId, 200));
            // This Standard measurement at 50 is expected to be left out of the counts and times
            // that Read reports.
            groups.Write(Measurement(first.ExperimentId, 50, "Standard"));
            var unnamed = Measurement(Guid.NewGuid(), 300);
            unnamed.ExperimentName = null;
            unnamed.BenchSerialNumber = null;
            unnamed.AppType = "Custom";
            groups.Write(unnamed);
            Storage.TagInfoOperations[0].Write(new TagsTableRow { Id = Guid.NewGuid(), MeasurementId = first.Id, Tags = "red" });

            // Read(1) is expected to return only the experiment with the newest measurement.
            var listed = Assert.Single(groups.Read(1));
            Assert.Equal(unnamed.ExperimentId, listed.ExperimentId);
            var experiment = groups.Read(10).Single(detail => detail.ExperimentId == first.ExperimentId);
            Assert.Equal(("Alpha", "Nucleic", "dsDNA", "SN-1", 2), (experiment.ExperimentName,
                experiment.ApplicationMajorType, experiment.ApplicationType, experiment.SerialNumber, experiment.MeasurementCount));
            Assert.Equal((100, 200), (experiment.FirstMeasurementTime.Ticks, experiment.LastMeasurementTime.Ticks));
            Assert.Equal(new[] { "red" }, experiment.Tags);

            // Search runs the caller's SQL, and here the Standard row at 50 does count as the
            // first measurement.
            var found = groups.Search("SELECT * FROM Measurement GROUP BY ExperimentId ORDER BY DateTime");
            Assert.Equal(50, found[0].FirstMeasurementTime.Ticks);
            // A missing name is expected to be built from AppTypeSearchable, an underscore and the
            // time formatted "g"; a missing serial becomes "Unknown", and an AppType without '^'
            // gives no major type and the whole value as type.
            Assert.Equal("dsDNA_" + new DateTime(300).ToString("g"), found[1].ExperimentName);
            Assert.Equal(("Unknown", null, "Custom"), (found[1].SerialNumber, found[1].ApplicationMajorType, found[1].ApplicationType));

            unnamed.MeasurementType = "Standard";
            groups.Update(unnamed);
            groups.Delete(first);
            // After the update and the delete, only the Sample measurement at 200 remains.
            Assert.Equal(1, groups.GetCount("SELECT COUNT(*) FROM Measurement WHERE MeasurementType='Sample'"));
        }

        [Fact]
        public void ApplicationTypesAreSplitFromTheirConcatenation()
        {
            var measurements = Storage.MeasurementInfoOperations[0];
            foreach (var appType in new[] { "Nucleic^dsDNA", "Nucleic^RNA", "Protein^A280", "Custom", "Nucleic^dsDNA" })
            {
                var row = Measurement(Guid.NewGuid(), 100);
                row.AppType = appType;
                row.AppTypeSearchable = appType.Split('^').Last();
                measurements.Write(row);
            }
            var groups = Storage.GroupTableOperations[0];

            // The '|'-joined values are expected split, with repeats dropped in first-seen order;
            // a value without '^' gives itself as type and "Unknown" as major type.
            Assert.Equal(new[] { "dsDNA", "RNA", "A280", "Custom" }, groups.GetAppTypes("SELECT group_concat(AppType,'|') FROM Measurement"));
            Assert.Equal(new[] { "Nucleic", "Protein", "Unknown" }, groups.GetAppMajorTypes("SELECT group_concat(AppType,'|') FROM Measurement"));
            Assert.Equal(new[] { "dsDNA", "RNA", "A280", "Custom" },
                groups.GetSearchableAppTypes("SELECT group_concat(AppTypeSearchable,'|') FROM Measurement"));
        }

        [Fact]
        public void StoredMethodsAreReadWithTheirGroupData()
        {
            // The prefix of each key is expected to decide which method getter lists the group.
            foreach (var key in new[] { "CUSTOMMETHOD_A", "CHEMOMETRICMETHOD_B", "KINETICS_C" })
            {
                var data = new GroupDataTableRow { Id = Guid.NewGuid(), BlobData = "blob of " + key };
                Storage.GroupDataTableOperations[0].Write(data);
                Storage.GroupTableOperations2[0].Write(new GroupsTableRow
                    { GroupId = Guid.NewGuid(), GroupDataId = data.Id, GroupKey = key, ItemSpecificData = "details of " + key });
                // A method whose GroupData row is missing is listed without it.
                Storage.GroupTableOperations2[0].Write(new GroupsTableRow { GroupId = Guid.NewGuid(), GroupDataId = Guid.NewGuid(), GroupKey = key + "_NODATA" });
            }
            var groups = Storage.GroupTableOperations[0];

            var custom = groups.GetCustomMethods().OrderBy(method => method.MethodType).ToList();
            // MethodType is expected from GroupKey, MethodDetails from ItemSpecificData, and the
            // serialized parameters from the blob of the linked GroupData row.
            Assert.Equal(("CUSTOMMETHOD_A", "details of CUSTOMMETHOD_A", "blob of CUSTOMMETHOD_A"),
                (custom[0].MethodType, custom[0].MethodDetails, custom[0].SerializedParametersInfo));
            Assert.Equal(("CUSTOMMETHOD_A_NODATA", null), (custom[1].MethodType, custom[1].SerializedParametersInfo));
            Assert.Equal(new[] { "blob of CHEMOMETRICMETHOD_B", null },
                groups.GetChemometricMethods().OrderBy(method => method.MethodType).Select(method => method.SerializedParametersInfo));
            Assert.Equal(new[] { "blob of KINETICS_C", null },
                groups.GetKineticsMethods().OrderBy(method => method.MethodType).Select(method => method.SerializedParametersInfo));
        }

        [Fact]
        public void GroupsAreWrittenSearchedUpdatedDeletedAndJoinedAsDyesAndProteins()
        {
            var groups = Storage.GroupTableOperations2[0];
            var dyeData = new GroupDataTableRow { Id = Guid.NewGuid(), BlobData = "FAM" };
            var proteinData = new GroupDataTableRow { Id = Guid.NewGuid(), BlobData = "BSA" };
            Storage.GroupDataTableOperations[0].Write(dyeData);
            Storage.GroupDataTableOperations[0].Write(proteinData);
            var dye = new GroupsTableRow { GroupId = Guid.NewGuid(), GroupDataId = dyeData.Id, GroupKey = "DYE_1" };
            var protein = new GroupsTableRow { GroupId = Guid.NewGuid(), GroupDataId = proteinData.Id, GroupKey = "PROTEIN_1" };
            groups.Write(dye);
            groups.Write(protein);

            // GetDyes and GetProteins are expected to pick groups by their DYE_ and PROTEIN_ keys
            // and return them joined with their blob.
            var joinedDye = (GroupJoined)Assert.Single(groups.GetDyes());
            Assert.Equal((dyeData.Id, "DYE_1", "FAM"), (joinedDye.GroupDataId, joinedDye.GroupKey, joinedDye.BlobData));
            Assert.Equal("BSA", ((GroupJoined)Assert.Single(groups.GetProteins())).BlobData);

            Assert.Equal(2, groups.Read().Count);
            // Read(1) is expected to cap the list at one group.
            Assert.Single(groups.Read(1));
            dye.ItemSpecificData = "changed";
            groups.Update(dye);
            Assert.Equal(dye.GroupId, Assert.Single(groups.Search(row => row.ItemSpecificData == "changed")).GroupId);
            groups.Delete(dye);
            Assert.Equal(protein.GroupId, Assert.Single(groups.Search("SELECT * FROM Groups")).GroupId);
            Assert.Equal(1, groups.GetCount("SELECT COUNT(*) FROM Groups"));
        }

        [Fact]
        public void GroupDataIsWrittenSearchedUpdatedAndDeleted()
        {
            var groupData = Storage.GroupDataTableOperations[0];
            var row = new GroupDataTableRow { Id = Guid.NewGuid(), BlobData = "old" };
            groupData.Write(row);
            row.BlobData = "new";
            groupData.Update(row);

            Assert.Equal("new", Assert.Single(groupData.Read()).BlobData);
            Assert.Equal(row.Id, Assert.Single(groupData.Search(data => data.BlobData == "new")).Id);
            Assert.Single(groupData.Search("SELECT * FROM GroupData WHERE _id=?", row.Id.ToString()));
            groupData.Delete(row);
            Assert.Equal(0, groupData.GetCount("SELECT COUNT(*) FROM GroupData"));
            // Two calls match the write and the update, so Delete is expected not to call the
            // enforcer.
            Assert.Equal(2, Enforcer.Calls);
        }

        [Fact]
        public void ExperimentSetupAndVersionRowsAreWrittenSearchedUpdatedAndDeleted()
        {
            var setups = Storage.ExperimentSetupTableOperations[0];
            // Drop then CreateNew leaves an empty, recreated table.
            setups.Drop();
            setups.CreateNew();
            var setup = new ExperimentSetupTableRow { Id = Guid.NewGuid(), SetupData = "old" };
            setups.Write(setup);
            setup.SetupData = "new";
            setups.Update(setup);
            Assert.Equal("new", Assert.Single(setups.Read()).SetupData);
            Assert.Single(setups.Search(row => row.SetupData == "new"));
            setups.Delete(setup);
            Assert.Empty(setups.Search("SELECT * FROM ExperimentSetup"));
            Assert.Equal(0, setups.GetCount("SELECT COUNT(*) FROM ExperimentSetup"));

            var versions = Storage.VersionTableOperations[0];
            versions.Write(new VersionTable { VersionNum = 2 });
            Assert.Single(versions.Search(row => row.VersionNum == 2));
            // Delete is expected to match rows by the VersionNum key, so only the row written here
            // remains.
            versions.Delete(new VersionTable { VersionNum = 1 });
            Assert.Equal(2, Assert.Single(versions.Search("SELECT * FROM VersionTable")).VersionNum);
            Assert.Equal(1, versions.GetCount("SELECT COUNT(*) FROM VersionTable"));
        }
    }
}
