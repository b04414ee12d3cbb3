/*
 * Declares the Entity Framework Core model snapshot that migration tooling compares against the
 * current model to work out schema changes for the SQLite context.
 */
using Microsoft.AspNetCore.DataProtection.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;


#nullable disable

namespace PowerShellUniversal.SQLite.Migrations;

using Microsoft.EntityFrameworkCore.Metadata.Internal;

partial class PsuDbContextModelSnapshot : ModelSnapshot
{
    /// <summary>
    /// Public and parameterless, so Entity Framework Core can create the snapshot by reflection.
    /// </summary>
    public PsuDbContextModelSnapshot()
    {
    }
}
