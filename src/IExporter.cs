/*
 * Contract for a type that runs an export through one parameterless call.
 */
namespace ZENVANIX.DataStorage_PCL
{
    public interface IExporter
    {
        void Export();
    }
}
