#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    public partial class AddNotebooks
    {
    }
}
