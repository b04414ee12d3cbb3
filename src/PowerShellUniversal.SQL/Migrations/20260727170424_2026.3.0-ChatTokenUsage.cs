namespace PowerShellUniversal.SQL.Migrations
{
    using Microsoft.EntityFrameworkCore.Migrations;

    /// <inheritdoc />
    public partial class ChatTokenUsage : Migration
    {

    }
}
