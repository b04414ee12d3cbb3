/*
 * Registers the SQLite plugin with the host. Each read of Features builds new instances of the
 * database feature and the web server feature.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using PowerShellUniversal.Extensibility;

namespace PowerShellUniversal.SQLite;

public class Plugin : IPlugin
{
    public string Name => "SQLite";
    public string Identifier { get; }
    public string Version => "1.0";
    public string Description => "SQLite support for PowerShell Universal";
    public IEnumerable<IFeature> Features
    {
        get
        {
            // A new array and new feature objects are created on every access, so callers never
            // share instances through this property.
            return new IFeature[]
            {
                new DatabaseFeature(),
                new SqlFeature()
            };
        }
    }
}
