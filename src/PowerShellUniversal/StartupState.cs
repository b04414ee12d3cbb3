namespace PowerShellUniversal
{
    /// <summary>
    /// Immutable snapshot of the status, its message and the database flag, read together. A
    /// default instance reads as Loading.
    /// </summary>
    public readonly struct StartupStateSnapshot
    {
        public StartupStateSnapshot(StartupStateStatus status, string message, bool databaseInitialized)
        {
            Status = status;
            Message = message;
            DatabaseInitialized = databaseInitialized;
        }

        public StartupStateStatus Status { get; }
        public string Message { get; }
        public bool DatabaseInitialized { get; }
    }
}
