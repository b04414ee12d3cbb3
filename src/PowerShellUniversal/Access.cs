/*
 * String constants naming access levels: a wildcard "*" and read, write, view, create, update,
 * delete and execute, for comparing against as lowercase names.
 */
namespace PowerShellUniversal
{
    public static class Access
    {
        public const string All = "*";
        public const string Read = "read";
        public const string Write = "write";
        public const string View = "view";
        public const string Create = "create";
        public const string Update = "update";
        public const string Delete = "delete";
        public const string Execute = "execute";
    }
}
