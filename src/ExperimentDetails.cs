/*
 * Summarizes one experiment from its measurement rows: id, name, application major type and type,
 * bench serial number, measurement count, first and last measurement times, and its tags.
 */
using System;
using System.Collections.Generic;

namespace ZENVANIX.DataStorage_PCL
{
    public class ExperimentDetails
    {
        public Guid ExperimentId { get; set; }
        public string ExperimentName { get; set; }
        public string ApplicationType { get; set; }
        public string ApplicationMajorType { get; set; }
        public string SerialNumber { get; set; }
        public int MeasurementCount { get; set; }
        public DateTime FirstMeasurementTime { get; set; }
        public DateTime LastMeasurementTime { get; set; }
        public List<string> Tags { get; set; }
    }
}
