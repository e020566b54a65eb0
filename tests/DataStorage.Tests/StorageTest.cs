/*
 * Gives each test a fresh temporary folder and the static storage started in it with two shards
 * and a size enforcer that counts its calls. Dispose shuts the storage down and deletes the
 * folder. Helpers make an experiment id that hashes into a chosen shard and a filled measurement
 * row.
 */
using System;
using System.IO;
using DataStorage.Schema;
using SQLite.Net.Interop;
using SQLite.Net.Platform.Generic;
using Xunit;
using ZENVANIX.DataStorage_PCL;
using Storage = ZENVANIX.DataStorage_PCL.DataStorage;

// DataStorage is static: its tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataStorage.Tests
{
    /// <summary>
    /// Starts the storage as a host does, with two shards in a new temporary folder.
    /// </summary>
    public abstract class StorageTest : IDisposable
    {
        protected static readonly ISQLitePlatform Platform = new SQLitePlatformGeneric();
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "datastorage-tests-" + Guid.NewGuid().ToString("N"));
        protected readonly SizeEnforcer Enforcer = new SizeEnforcer();

        protected StorageTest()
        {
            Directory.CreateDirectory(Folder);
            Storage.CreateImportingTempDatabase(Platform, null, null);
            Storage.Initialize(Platform, Path.Combine(Folder, "main.db"), null, 2, Enforcer);
        }

        public void Dispose()
        {
            // Shutdown comes first so the shard connections are closed before their files are
            // deleted.
            Storage.Shutdown();
            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// An experiment id that HashGenerator puts in the given shard.
        /// </summary>
        protected static Guid ExperimentIn(int shard)
        {
            var hash = new HashGenerator(Storage.ShardArraySize);
            // Each try hashes a new random id, and 1000 misses in a row mean the hash did not
            // yield that shard, so the test cannot be set up.
            for (int tries = 0; tries < 1000; tries++)
            {
                var id = Guid.NewGuid();
                if (hash.CalculateHash(id.ToString()) == shard)
                    return id;
            }
            throw new InvalidOperationException("HashGenerator never picks shard " + shard);
        }

        protected static MeasurementTableRow Measurement(Guid experimentId, long ticks, string type = "Sample")
        {
            return new MeasurementTableRow
            {
                Id = Guid.NewGuid(), ExperimentId = experimentId, ExperimentName = "Alpha", AppType = "Nucleic^dsDNA",
                AppTypeSearchable = "dsDNA", BenchSerialNumber = "SN-1", MeasurementType = type, DateTime = ticks
            };
        }

        protected class SizeEnforcer : ISizeEnforce
        {
            /// <summary>
            /// Tests compare this count with the writes, updates and renames they made.
            /// </summary>
            public int Calls;

            public void EnforceSize()
            {
                Calls++;
            }
        }
    }
}
