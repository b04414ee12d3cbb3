namespace PowerShellUniversal.PostgreSQL.Migrations
{
    using Microsoft.EntityFrameworkCore.Migrations;

    /// <inheritdoc />
    public partial class AddDataItemSizeColumn : Migration
    {
    }
}
