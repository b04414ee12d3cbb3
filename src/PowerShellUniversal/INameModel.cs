namespace PowerShellUniversal
{
    /// <summary>
    /// A database model that has a name.
    /// </summary>
    public interface INameModel : IModel
    {
        /// <summary>
        /// Gets or sets the Name property
        /// </summary>
        string Name { get; set; }
    }
}
