/*
 * Contract for turning a MeasurementTableRow into a string and building a header.
 */
using DataStorage.Schema;

namespace ZENVANIX.DataStorage_PCL
{
    public interface IBlobProcessor
    {
        string ProcessBlob(MeasurementTableRow measurementin);

        string GetHeader(bool containsOligo, int dyeCount);
    }
}
