/*
 * Form field kinds, implicitly String = 0 or Script = 1.
 */
namespace PowerShellUniversal.Models;

public enum PowerShellFormFieldType
{
    String,
    Script
}
