/*
 * Ways to handle large job output: warn, truncate, compress or ignore.
 */
namespace PowerShellUniversal;

public enum LargeJobOutputBehavior
{
    Warn,
    Truncate,
    Compress,
    Ignore
}
