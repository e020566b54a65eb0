/*
 * Tests the storage's SQL script path. RunScript is tried on shard zero, and imports through a
 * temporary database are expected to route each experiment to the shard its id hashes to.
 * ShardImporter migrates a combined database, and ExportAsDb writes one experiment into a new
 * database file. Scripts are INSERT statements, one per line, and results are checked through each
 * shard's table operations.
 */
using System;
using System.IO;
using System.Linq;
using Applied.DataStorage;
using DataStorage.Controller.Dtos;
using DataStorage.Schema;
using Xunit;
using ZENVANIX.DataStorage_PCL;
using Storage = ZENVANIX.DataStorage_PCL.DataStorage;

namespace DataStorage.Tests
{
    public class ScriptTests : StorageTest
    {
        /// <summary>
        /// SQL lines that insert a measurement of the experiment with a tag, a group and its group data.
        /// </summary>
        private static string ExperimentScript(Guid experimentId, Guid measurementId, Guid groupDataId)
        {
            // The first line ends in \r\n and the others in \n, so every script mixes both line
            // endings; the Groups row reaches the GroupData row through groupDataId.
            return $"INSERT INTO Measurement (_id, ExperimentId, MeasurementType, DateTime) VALUES ('{measurementId}', '{experimentId}', 'Sample', 100)\r\n" +
                   $"INSERT INTO Tags (_id, MeasurementId, Tags) VALUES ('{Guid.NewGuid()}', '{measurementId}', 'red')\n" +
                   $"INSERT INTO Groups (GroupId, MeasurementId, GroupDataId, GroupKey) VALUES ('{Guid.NewGuid()}', '{measurementId}', '{groupDataId}', 'RESULT')\n" +
                   $"INSERT INTO GroupData (_id, BlobData) VALUES ('{groupDataId}', 'blob')\n";
        }

        private static string UntiedGroupScript(string groupKey, Guid groupDataId)
        {
            // An empty MeasurementId leaves the group tied to no measurement; the import and
            // migration tests expect such groups in shard zero.
            return $"INSERT INTO Groups (GroupId, MeasurementId, GroupDataId, GroupKey) VALUES ('{Guid.NewGuid()}', '{Guid.Empty}', '{groupDataId}', '{groupKey}')\n" +
                   $"INSERT INTO GroupData (_id, BlobData) VALUES ('{groupDataId}', 'blob')\n";
        }

        private static void AssertExperimentIn(int shard, Guid experimentId, Guid groupDataId)
        {
            // Expects exactly one measurement of the experiment in that shard, and exactly one tag
            // and one group tied to that measurement, plus the group data row by id.
            var measurement = Assert.Single(Storage.MeasurementInfoOperations[shard].Search(row => row.ExperimentId == experimentId));
            Assert.Single(Storage.TagInfoOperations[shard].Search(row => row.MeasurementId == measurement.Id));
            Assert.Single(Storage.GroupTableOperations2[shard].Search(row => row.MeasurementId == measurement.Id));
            Assert.Single(Storage.GroupDataTableOperations[shard].Search(row => row.Id == groupDataId));
        }

        [Fact]
        public void RunScriptRunsEveryLineOnShardZeroOrKeepsNothingWhenALineFails()
        {
            // A comment line and a whitespace-only line come before the inserts, and RunScript is
            // expected to accept both.
            Assert.True(Storage.RunScript("-- one measurement with its tag, group and group data\n  \n" + ExperimentScript(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid())));
            // One query sums the row counts of the four tables; 4 matches one row per insert.
            Assert.Equal(4, Storage.VersionTableOperations[0].GetCount(
                "SELECT (SELECT COUNT(*) FROM Measurement) + (SELECT COUNT(*) FROM Tags) + (SELECT COUNT(*) FROM Groups) + (SELECT COUNT(*) FROM GroupData)"));

            // The first line is valid and the second names a table that does not exist; the test
            // expects false and none of the script's rows kept.
            Assert.False(Storage.RunScript("INSERT INTO GroupData (_id, BlobData) VALUES ('x', 'kept?')\nINSERT INTO Nowhere VALUES (1)"));
            Assert.Empty(Storage.GroupDataTableOperations[0].Search(row => row.BlobData == "kept?"));
        }

        [Fact]
        public void ImportPutsEachExperimentIntoItsShard()
        {
            Guid first = ExperimentIn(0), second = ExperimentIn(1), firstData = Guid.NewGuid(), secondData = Guid.NewGuid(), dyeData = Guid.NewGuid();
            // Once an import database path is set, each experiment's rows are expected in the
            // shard its id hashes to, and the untied DYE_1 group in shard zero.
            Storage.CreateImportingTempDatabase(Platform, Path.Combine(Folder, "import.db"), null);

            Assert.True(Storage.RunScript(ExperimentScript(first, Guid.NewGuid(), firstData) + ExperimentScript(second, Guid.NewGuid(), secondData) +
                UntiedGroupScript("DYE_1", dyeData)));

            AssertExperimentIn(0, first, firstData);
            AssertExperimentIn(1, second, secondData);
            Assert.Empty(Storage.MeasurementInfoOperations[1].Search(row => row.ExperimentId == first));
            Assert.Single(Storage.GroupTableOperations2[0].Search(row => row.GroupKey == "DYE_1"));
            Assert.Single(Storage.GroupDataTableOperations[0].Search(row => row.Id == dyeData));
        }

        [Fact]
        public void ImportWithoutExperimentsPutsEveryGroupIntoShardZeroAfterClearingTheTemporaryDatabase()
        {
            var groupDataId = Guid.NewGuid();
            Storage.CreateImportingTempDatabase(Platform, Path.Combine(Folder, "import.db"), null);
            // The first import puts its experiment in shard 1; the second script holds only an
            // untied group, which is expected to be the only group in shard zero.
            Assert.True(Storage.RunScript(ExperimentScript(ExperimentIn(1), Guid.NewGuid(), Guid.NewGuid())));

            Assert.True(Storage.RunScript(UntiedGroupScript("ANYTHING", groupDataId)));

            Assert.Equal("ANYTHING", Assert.Single(Storage.GroupTableOperations2[0].Read()).GroupKey);
            Assert.Single(Storage.GroupDataTableOperations[0].Search(row => row.Id == groupDataId));
        }

        [Fact]
        public void MigrationMovesExperimentsToTheirShardsAndTheRestToShardZero()
        {
            Guid first = ExperimentIn(0), second = ExperimentIn(1), firstData = Guid.NewGuid(), secondData = Guid.NewGuid();
            // The combined database is opened on a file of its own and handed to the storage
            // before it is filled with two experiments, two untied groups and one setup row.
            var combined = new DbRepository();
            combined.Initialize(Platform, Path.Combine(Folder, "combined.db"), null);
            Storage.CreateDbRepository(combined.Db);
            Assert.True(combined.RunScript(ExperimentScript(first, Guid.NewGuid(), firstData) + ExperimentScript(second, Guid.NewGuid(), secondData) +
                UntiedGroupScript("KINETICS_1", Guid.NewGuid()) + UntiedGroupScript("UNUSED", Guid.NewGuid()) +
                $"INSERT INTO ExperimentSetup (_id, SetupData) VALUES ('{Guid.NewGuid()}', 'setup')"));

            // The importer is given two shards; the test expects two experiments counted,
            // OnProcessed raised once for each, and migration to return true.
            var importer = new ShardImporter(combined, Platform, 2);
            int processed = 0;
            importer.OnProcessed += () => processed++;
            Assert.Equal(2, importer.GetNumberOfExperiments());
            Assert.True(importer.MigrateDataToNewShards());
            combined.Shutdown();

            Assert.Equal(2, processed);
            AssertExperimentIn(0, first, firstData);
            AssertExperimentIn(1, second, secondData);
            // Shard zero is expected to hold the first experiment's RESULT group and KINETICS_1
            // but not UNUSED; its two GroupData rows are those of these two groups.
            Assert.Equal(new[] { "KINETICS_1", "RESULT" }, Storage.GroupTableOperations2[0].Read().Select(row => row.GroupKey).OrderBy(key => key));
            Assert.Equal(2, Storage.GroupDataTableOperations[0].Read().Count);
            // The setup row is expected in shard zero only.
            Assert.Equal("setup", Assert.Single(Storage.ExperimentSetupTableOperations[0].Read()).SetupData);
            Assert.Empty(Storage.ExperimentSetupTableOperations[1].Read());
        }

        [Fact]
        public void ExportWritesTheExperimentFromEveryShardIntoANewDatabase()
        {
            Guid experimentId = ExperimentIn(1), groupDataId = Guid.NewGuid();
            Storage.DbRepository[1].RunScript(ExperimentScript(experimentId, Guid.NewGuid(), groupDataId));
            // Shard zero gets an unrelated experiment, which the export is expected to leave out.
            Storage.DbRepository[0].RunScript(ExperimentScript(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid()));
            var dto = new ExportDto();
            dto.RequestParamaters["DbFilename"] = Path.Combine(Folder, "export.db");
            dto.RequestParamaters["ExperimentId"] = experimentId;

            new ExportAsDb(dto).Export();

            Assert.Equal(new[] { "success" }, dto.ResultForEachExportType["ExportAsDb"]);
            var exported = new DbRepository();
            exported.Initialize(Platform, Path.Combine(Folder, "export.db"), null);
            // The new file is expected to hold the requested experiment's measurement, tag, group
            // and group data, and no other rows.
            Assert.Equal(experimentId, Assert.Single(new MeasurementTableOps(exported.Db).Read()).ExperimentId);
            Assert.Single(new TagTableOps(exported.Db).Read());
            Assert.Single(new GroupTableOps2(exported.Db, Platform).Read());
            Assert.Equal(groupDataId, Assert.Single(new GroupDataTableOps(exported.Db, Platform).Read()).Id);
            exported.Shutdown();
        }

        [Fact]
        public void ExportWithoutAnExperimentIdReportsTheFailure()
        {
            var dto = new ExportDto();
            dto.RequestParamaters["DbFilename"] = Path.Combine(Folder, "export.db");

            new ExportAsDb(dto).Export();

            // Only DbFilename is set, and the test expects exactly this message as the single
            // result.
            Assert.Equal(new[] { "ExportAsDb failed - No DbFilename in Dto." }, dto.ResultForEachExportType["ExportAsDb"]);
        }
    }
}
