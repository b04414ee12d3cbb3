namespace PowerShellUniversal
{
    public interface IConfigurationFileDatabase : ICacheable
    {
        /// <summary>
        /// Tables are only for IModel types. ClearCache comes from ICacheable.
        /// </summary>
        ITable<T> GetTable<T>() where T : IModel;

        /// <summary>
        /// True when the type's table is one of this database's.
        /// </summary>
        bool Contains(System.Type type);
    }
}
