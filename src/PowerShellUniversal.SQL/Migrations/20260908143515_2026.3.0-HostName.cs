namespace PowerShellUniversal.SQL.Migrations
{
    public partial class HostNameMigration
    {
    }
}
