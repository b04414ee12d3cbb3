namespace PowerShellUniversal
{
    /// <summary>
    /// Variable name constants; changing a value changes the name readers must use.
    /// </summary>
    public class BuiltInVariables
    {
        /// <summary>
        /// Gets the name of the variable containing the database.
        /// </summary>
        public const string Database = "PSU_Database";

        public const string ScriptBaseFolder = "PSUScriptBaseFolder";
    }
}
