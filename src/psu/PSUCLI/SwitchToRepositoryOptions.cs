/*
 * Values bound from the switch-to-repository command line.
 */
using System.CommandLine;

namespace PSUCLI;

public class SwitchToRepositoryOptions: ICommandOptions
{
    public string AppSettings { get; set; }

    public string BackupPath { get; set; }

    public bool Force { get; set; }
}
