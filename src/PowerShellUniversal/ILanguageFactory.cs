/*
 * Maps an execution environment to the language feature that serves it.
 */
namespace PowerShellUniversal
{
    public interface ILanguageFactory
    {
        ILanguageFeature GetLanguageFeature(ExecutionEnvironment environment);
    }
}
