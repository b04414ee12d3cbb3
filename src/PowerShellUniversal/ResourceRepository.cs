/*
 * A named repository URL with a trust flag and a numeric Id.
 */
namespace PowerShellUniversal
{
    public class ResourceRepository : IModel
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public bool Trusted { get; set; }
        public long Id { get; set; }
    }
}
