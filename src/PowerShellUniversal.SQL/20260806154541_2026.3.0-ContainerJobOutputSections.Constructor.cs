/*
 * Gives this Entity Framework Core migration an empty public parameterless constructor.
 */
using Microsoft.EntityFrameworkCore.Migrations;

public partial class ContainerJobOutputSections : Migration
{
    /// <summary>
    /// Only the implicit base Migration constructor runs here.
    /// </summary>
    public ContainerJobOutputSections()
    {
    }
}
