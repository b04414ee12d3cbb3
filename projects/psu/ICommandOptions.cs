namespace System.CommandLine;

/// <summary>
/// Marks the options class of a command: Command&lt;TOptions, THandler&gt; fills its writable
/// properties from the parsed options of the same name.
/// </summary>
public interface ICommandOptions
{
}
