namespace PowerShellUniversal
{
    /// <summary>
    /// Transport through which cmdlets fetch a single object of the requested type.
    /// </summary>
    public interface ICmdletTransport
    {
        T GetSingle<T>();
    }
}
