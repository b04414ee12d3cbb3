/*
 * Records, for a Type name, the two flags FileSystem and Database along with the record's Id.
 */
namespace PowerShellUniversal
{
    public class PersistenceSetting : IModel
    {
        public long Id { get; set; }
        public string Type { get; set; }
        public bool FileSystem { get; set; }
        public bool Database { get; set; }
    }
}
