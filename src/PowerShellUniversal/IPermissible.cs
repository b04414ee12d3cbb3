namespace PowerShellUniversal
{
    /// <summary>
    /// A resource that has a read permission.
    /// </summary>
    public interface IPermissible
    {
        /// <summary>
        /// Gets the name of the resource.
        /// </summary>
        string Resource { get; }
        
        /// <summary>
        /// Gets the name of the read permission for this resource
        /// </summary>
        string ReadPermission { get; }
    }
}
