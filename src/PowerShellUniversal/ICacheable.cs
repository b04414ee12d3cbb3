namespace PowerShellUniversal
{
    /// <summary>
    /// Represents functionality that holds a cache that can be cleared
    /// </summary>
    public interface ICacheable
    {
        /// <summary>
        /// Clears the held cache.
        /// </summary>
        void ClearCache();
    }
}
