/*
 * Three plain models: a stored configuration file with path, raw bytes and content hash; a
 * configuration error with message and resource type; and a move request with an overwrite flag.
 */
using System;

namespace PowerShellUniversal;

public class ConfigurationFile : IModel
{
    public long Id { get; set; }

    [System.ComponentModel.DataAnnotations.MaxLength(450)]
    public string Path { get; set; } = string.Empty;

    public byte[] Content { get; set; } = [];

    [System.ComponentModel.DataAnnotations.MaxLength(64)]
    public string? ContentHash { get; set; }
}

public class ConfigError: IModel
{
    public long Id { get; set; }
    public string? Message { get; set; }
    public Type? ResourceType {get;set;}
}

public class ConfigurationMoveRequest
{
    public string? SourcePath { get; set; }
    public string? DestinationPath { get; set; }
    public bool Overwrite { get; set; }
}
