/*
 * Declares the command-line options that CommandLine's Parser fills in. The LiteDB file and SQL
 * connection string are required. The switches control dropping the target database, skipping
 * schema creation and continuing after a row fails.
 */
using CommandLine;

namespace DataMigration
{
    public class Options
    {
        [Option('l', "litedb", Required = true, HelpText = "LiteDB database file.")]
        public string LiteDBFile { get; set; }

        [Option('s', "sql", Required = true, HelpText = "SQL connection string.")]
        public string SqlConnectionString { get; set; }

        [Option('c', "clean", Required = false, HelpText = "Delete the existing database before beginning the migration.")]
        public bool Clean { get; set; }

        [Option("noschema", Required = false, HelpText = "Assumes that the schema has already been installed and only moves data.")]
        public bool NoSchema { get; set; }


        [Option("ContinueOnError", Required = false, HelpText = "Continues processing data even if there was an error. ")]
        public bool ContinueOnError { get; set; }

        /// <summary>
        /// The "SQL" default is set both by the attribute's Default and by the property
        /// initializer.
        /// </summary>
        [Option('d', "direction", Required = false, HelpText = "The direction to migrate the date. Defaults to SQL. Valid values are SQL or LiteDB.", Default = "SQL")]
        public string Direction { get; set; } = "SQL";
    }
}
