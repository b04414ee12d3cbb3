/*
 * Describes a record with a required key of up to 64 characters and a required revision of up to
 * 32.
 */
using System.ComponentModel.DataAnnotations;

namespace PowerShellUniversal;

public class VariableSecretRevision : IModel
{
    public long Id { get; set; }

    [Required]
    [MaxLength(64)]
    public string Key { get; set; } = string.Empty;

    [Required]
    [MaxLength(32)]
    public string Revision { get; set; } = string.Empty;
}
