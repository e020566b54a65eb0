/*
 * Holds one stored method: its group id, method type, details text and serialized parameters; the
 * kinetics subclass adds no members.
 */
using System;

namespace ZENVANIX.DataStorage_PCL
{
    public class CustomMethodDetails
    {
        public Guid GroupId { get; set; }
        public string MethodType { get; set; }
        public string MethodDetails { get; set; }
        public string SerializedParametersInfo { get; set; }
    }

    public class KineticsMethodDetails : CustomMethodDetails
    {
    }
}
