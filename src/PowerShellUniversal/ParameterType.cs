/*
 * Script parameter input types, ranging from plain values and dates to credentials, files,
 * selections, code and variables, plus Unknown.
 */
namespace PowerShellUniversal
{
    public enum ParameterType
    {
        String,
        Integer,
        Boolean,
        DateTime,
        Select,
        Credential,
        StringArray,
        File,
        SecureString,
        DateOnly,
        TimeOnly,
        Date,
        MultiSelect,
        Code,
        ScriptBlock,
        Variable,
        Unknown
    }
}
