/*
 * Declares an Entity Framework Core migration for the SQLite store, with only an empty
 * constructor.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.SQLite.Migrations {

    public partial class AuthenticationMethodConfigurationModel : Migration {

        public AuthenticationMethodConfigurationModel() {
        }
    }
}
