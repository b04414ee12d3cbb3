using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    public partial class _202630OneTimeSchedules
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "OneTimeScheduleParameter");

            migrationBuilder.DropTable(
                name: "OneTimeSchedules");
        }
    }
}
