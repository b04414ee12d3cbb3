namespace PowerShellUniversal
{
    /// <summary>Defines an item in the database.</summary>
    public interface IModel
    {
        /// <summary>
        ///     Gets or sets the id property
        /// </summary>
        long Id { get; set; }
    }
}
