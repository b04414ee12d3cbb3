#pragma warning disable 1591

namespace PowerShellUniversal.SQL.Migrations
{
    public partial class Version520Migration
    {
        public Version520Migration()
        {
        }
    }
}
#pragma warning restore 1591
