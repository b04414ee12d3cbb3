namespace PowerShellUniversal
{
    /// <summary>
    /// A database model that has a description.
    /// </summary>
    public interface IDescriptionModel : IModel
    {
        /// <summary>
        /// Gets or sets the description property
        /// </summary>
        string Description { get; set; }
    }
}
