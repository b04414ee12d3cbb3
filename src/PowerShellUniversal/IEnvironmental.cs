namespace PowerShellUniversal
{
    /// <summary>
    /// A resource that is tied to an execution environment by name.
    /// </summary>
    public interface IEnvironmental
    {
        /// <summary>
        /// Gets or sets the environment for this resource
        /// </summary>
         string Environment { get; set; }
    }
}
