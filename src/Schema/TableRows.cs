/*
 * Defines the rows that SQLite maps onto the storage tables. Measurements are keyed by their own
 * id, and tags and groups point at a measurement by MeasurementId. Groups also point at a shared
 * group data blob by GroupDataId. Experiment setup data, experiment import ids and the schema
 * version have tables of their own, and most tables keep their Guid key in a column named _id.
 */
using System;
using SQLite;

namespace DataStorage.Schema
{
    [Table("Measurement")]
    public class MeasurementTableRow
    {
        [PrimaryKey, Column("_id")]
        public Guid Id { get; set; }
        public Guid ExperimentId { get; set; }
        public string ExperimentName { get; set; }
        /// <summary>
        /// Major type and type, as "Major^Type".
        /// </summary>
        public string AppType { get; set; }
        /// <summary>
        /// The tests fill this with the part of AppType after '^', or with the whole value when it
        /// has none, for example "dsDNA" for "Nucleic^dsDNA".
        /// </summary>
        public string AppTypeSearchable { get; set; }
        public string BenchSerialNumber { get; set; }
        /// <summary>
        /// 'Sample' or 'Standard'.
        /// </summary>
        public string MeasurementType { get; set; }
        /// <summary>
        /// Time of the measurement in ticks.
        /// </summary>
        public long DateTime { get; set; }
    }

    [Table("Tags")]
    public class TagsTableRow
    {
        [PrimaryKey, Column("_id")]
        public Guid Id { get; set; }
        public Guid MeasurementId { get; set; }
        public string Tags { get; set; }
    }

    [Table("Groups")]
    public class GroupsTableRow
    {
        /// <summary>
        /// Unlike the other Guid keys, this one keeps its property name as the column name.
        /// </summary>
        [PrimaryKey]
        public Guid GroupId { get; set; }
        public Guid MeasurementId { get; set; }
        public Guid GroupDataId { get; set; }
        public string GroupKey { get; set; }
        public string ItemSpecificData { get; set; }
    }

    [Table("GroupData")]
    public class GroupDataTableRow
    {
        [PrimaryKey, Column("_id")]
        public Guid Id { get; set; }
        public string BlobData { get; set; }
    }

    [Table("ExperimentSetup")]
    public class ExperimentSetupTableRow
    {
        [PrimaryKey, Column("_id")]
        public Guid Id { get; set; }
        public string SetupData { get; set; }
    }

    [Table("ExperimentImport")]
    public class ExperimentImportTableRow
    {
        [PrimaryKey, Column("_id")]
        public Guid Id { get; set; }
    }

    /// <summary>
    /// It has no Table attribute, so the table takes the class name VersionTable, which is the name
    /// the tests query.
    /// </summary>
    public class VersionTable
    {
        [PrimaryKey]
        public int VersionNum { get; set; }
    }
}
