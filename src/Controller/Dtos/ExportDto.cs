/*
 * Carries an export's named request parameters in and, for each export type name, its list of
 * result messages out.
 */
using System.Collections.Generic;

namespace DataStorage.Controller.Dtos
{
    public class ExportDto
    {
        public Dictionary<string, object> RequestParamaters { get; } = new Dictionary<string, object>();
        public Dictionary<string, List<string>> ResultForEachExportType { get; } = new Dictionary<string, List<string>>();
    }
}
