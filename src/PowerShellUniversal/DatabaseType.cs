/*
 * Two database formats, LiteDB (0) and LiteDBv5 (1); LiteDB is the default.
 */
namespace PowerShellUniversal
{
    public enum DatabaseType
    {
        LiteDB,
        LiteDBv5,
    }
}
