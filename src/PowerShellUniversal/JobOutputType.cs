/*
 * Kinds of job output stream, from information through progress to output.
 */
namespace PowerShellUniversal
{
    public enum JobOutputType
    {
        Information,
        Verbose,
        Debug,
        Warning,
        Error,
        Progress,
        Output
    }
}
