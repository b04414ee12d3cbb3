/*
 * Declares the SQL plugin to the extensibility host and hands it two features, one for the
 * database and one for SQL.
 */
using System.Collections.Generic;
using PowerShellUniversal.Extensibility;

namespace PowerShellUniversal.SQL
{
    public class Plugin : IPlugin
    {
        public string Name => "SQL";

        public string Identifier { get; }

        public string Version => "1.0";

        public string Description => "SQL support for PowerShell Universal";

        /// <summary>
        /// Each read of this property creates new feature instances.
        /// </summary>
        public IEnumerable<IFeature> Features => new IFeature[] { new DatabaseFeature(), new SqlFeature() };
    }
}
