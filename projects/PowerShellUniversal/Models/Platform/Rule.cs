namespace PowerShellUniversal.Protect
{
    /// <summary>
    /// A rule of a protect configuration, identified by Id.
    /// </summary>
    public class Rule
    {
        public string Id { get; set; }
    }
}
