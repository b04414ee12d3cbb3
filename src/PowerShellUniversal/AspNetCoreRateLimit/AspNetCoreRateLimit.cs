namespace AspNetCoreRateLimit
{
    /// <summary>
    /// Minimal rate-limit options abstraction with a non-generic refresh operation.
    /// </summary>
    public interface IRateLimitOptions
    {
        /// <summary>
        /// Non-generic refresh, so callers can refresh options without knowing their type.
        /// </summary>
        void Refresh();
    }

    /// <summary>
    /// Minimal options-service abstraction: a generic options holder with
    /// a CurrentValue and a Refresh operation.
    /// </summary>
    public interface IRateLimitOptionsService<out T>
    {
        /// <summary>
        /// T is covariant (out), so a service for a derived options type can be used where one for
        /// its base type is expected.
        /// </summary>
        T CurrentValue { get; }

        void Refresh();
    }
}
