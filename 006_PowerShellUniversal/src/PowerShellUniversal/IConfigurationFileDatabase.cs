namespace PowerShellUniversal
{
    public interface IConfigurationFileDatabase : ICacheable
    {
        /// <summary>
        /// Tables are only for IModel types. ClearCache comes from ICacheable.
        /// </summary>
        ITable<T> GetTable<T>() where T : IModel;
    }
}
