/*
 * Declares an internal three-member enum for tagging SQL schema sources.
 */
namespace PowerShellUniversal.SQL;

internal enum SqlSchemaSource
{
    /// <summary>
    /// As the first member it is value 0, so default(SqlSchemaSource) is Configuration.
    /// </summary>
    Configuration,
    AccountDefault,
    Fallback
}
