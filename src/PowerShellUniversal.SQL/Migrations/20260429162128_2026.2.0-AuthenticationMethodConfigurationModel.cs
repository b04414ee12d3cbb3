/*
 * Schema migration for Entity Framework Core that extends the AuthenticationMethods table with
 * four columns and removes them again on rollback. Up adds three nullable nvarchar(max) text
 * columns and one non-nullable bit column, and Down drops exactly those four, leaving the table's
 * columns as they were before.
 */
namespace PowerShellUniversal.SQL.Migrations
{
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Reflection;
    using global::System.Threading;
    using global::System.Threading.Tasks;
    using global::Microsoft.EntityFrameworkCore;
    using global::Microsoft.EntityFrameworkCore.Infrastructure;
    using global::Microsoft.EntityFrameworkCore.Metadata;
    using global::Microsoft.EntityFrameworkCore.Migrations;
    using global::Microsoft.EntityFrameworkCore.Storage;
    using global::Microsoft.Extensions.DependencyInjection;
    using global::PowerShellUniversal;
    
    /// <inheritdoc />
    public partial class AuthenticationMethodConfigurationModel : Migration {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder) {
            // Nullable, so rows already in the table simply get NULL and no default value is
            // needed.
            migrationBuilder.AddColumn<string>("Module", "AuthenticationMethods", "nvarchar(max)", nullable: true);
            
            // Being non-nullable, this column needs a default to fill existing rows, so each row
            // present before the upgrade reads false.
            migrationBuilder.AddColumn<bool>("ReadOnly", "AuthenticationMethods", "bit", nullable: false, defaultValue: false);
            
            migrationBuilder.AddColumn<string>("SourceModule", "AuthenticationMethods", "nvarchar(max)", nullable: true);
            
            migrationBuilder.AddColumn<string>("SourceModuleBase", "AuthenticationMethods", "nvarchar(max)", nullable: true);
        }
        
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder) {
            // Reverses Up column for column, and any values stored in these columns are lost on
            // downgrade.
            migrationBuilder.DropColumn("Module", "AuthenticationMethods");
            
            migrationBuilder.DropColumn("ReadOnly", "AuthenticationMethods");
            
            migrationBuilder.DropColumn("SourceModule", "AuthenticationMethods");
            
            migrationBuilder.DropColumn("SourceModuleBase", "AuthenticationMethods");
        }
    }
}
