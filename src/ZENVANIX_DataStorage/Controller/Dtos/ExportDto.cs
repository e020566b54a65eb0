using System.Collections.Generic;

namespace DataStorage.Controller.Dtos
{
    public class ExportDto
    {
        public Dictionary<string, object> RequestParamaters { get; set; } = new Dictionary<string, object>();
        public Dictionary<string, List<string>> ResultForEachExportType { get; set; } = new Dictionary<string, List<string>>();
    }
}
