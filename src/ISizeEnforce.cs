namespace ZENVANIX.DataStorage_PCL
{
    /// <summary>
    /// Interface for enforcing particular sizes
    /// </summary>
    public interface ISizeEnforce
    {
        /// <summary>
        /// Enforces an object that has specific size requirements.
        /// </summary>
        void EnforceSize();
    }
}
