/*
 * Runs the storage end to end in a fresh temporary folder: it starts the static storage on a
 * database there, writes two measurements of one experiment and a tag, prints the grouped
 * experiment rows, exports the experiment to a second database file, and shuts down. Initialize
 * has to run before any operations array is used.
 */
using System;
using System.IO;
using DataStorage.Controller.Dtos;
using DataStorage.Schema;
using SQLite.Net.Platform.Generic;
using ZENVANIX.DataStorage_PCL;
using Storage = ZENVANIX.DataStorage_PCL.DataStorage;

// The host's part: start the storage, write an experiment, list it, export it, stop.
var folder = Path.Combine(Path.GetTempPath(), "datastorage-example-" + Guid.NewGuid().ToString("N"));
Directory.CreateDirectory(folder);
Storage.Initialize(new SQLitePlatformGeneric(), Path.Combine(folder, "main.db"), null, 2, null);

var experimentId = Guid.NewGuid();
// Hashing the experiment id over ShardArraySize yields the shard index, which is then reused for
// every write and the read so they all address one shard.
int shard = new HashGenerator(Storage.ShardArraySize).CalculateHash(experimentId.ToString());
var first = new MeasurementTableRow
{
    Id = Guid.NewGuid(), ExperimentId = experimentId, ExperimentName = "Example", AppType = "Nucleic^dsDNA",
    AppTypeSearchable = "dsDNA", BenchSerialNumber = "SN-1", MeasurementType = "Sample", DateTime = DateTime.Now.Ticks
};
Storage.MeasurementInfoOperations[shard].Write(first);
Storage.MeasurementInfoOperations[shard].Write(new MeasurementTableRow
{
    Id = Guid.NewGuid(), ExperimentId = experimentId, ExperimentName = "Example", AppType = "Nucleic^dsDNA",
    AppTypeSearchable = "dsDNA", BenchSerialNumber = "SN-1", MeasurementType = "Sample", DateTime = DateTime.Now.Ticks + 1
});
// The tag is linked to the first measurement through its Id.
Storage.TagInfoOperations[shard].Write(new TagsTableRow { Id = Guid.NewGuid(), MeasurementId = first.Id, Tags = "red" });

foreach (var experiment in Storage.GroupTableOperations[shard].Read(10))
    Console.WriteLine($"{experiment.ExperimentName}: {experiment.ApplicationMajorType}/{experiment.ApplicationType}, " +
        $"{experiment.MeasurementCount} samples on {experiment.SerialNumber}, tags: {string.Join(", ", experiment.Tags)}");

var export = new ExportDto();
// The exporter reads its target file and experiment from string keys.
export.RequestParamaters["DbFilename"] = Path.Combine(folder, "export.db");
export.RequestParamaters["ExperimentId"] = experimentId;
new ExportAsDb(export).Export();
// ExportAsDb fills this result entry once Export returns.
Console.WriteLine("Export: " + string.Join(", ", export.ResultForEachExportType["ExportAsDb"]));

Storage.Shutdown();
