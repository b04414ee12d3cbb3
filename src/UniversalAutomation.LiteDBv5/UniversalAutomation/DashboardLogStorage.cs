/*
 * Binds two text record types to file storage. Pipeline output goes under the "pipelineoutput"
 * folder and dashboard logs under "dashboardlog", with each item's Id as the file name and its
 * Data or Log string as the file contents.
 */
using LiteDB;

namespace UniversalAutomation;

public class JobPipelineOutputStorage : FileStorage<PowerShellUniversal.JobPipelineOutput>
{
    public JobPipelineOutputStorage(LiteRepository liteRepository) : base("pipelineoutput", liteRepository)
    {
    }

    /// <summary>
    /// Rebuilds an item from its id and the text that FileStorage.Get reads back from the stored
    /// file.
    /// </summary>
    protected override PowerShellUniversal.JobPipelineOutput CreateItem(long id, string data)
    {
        return new PowerShellUniversal.JobPipelineOutput
        {
            Id = id,
            Data = data
        };
    }

    /// <summary>
    /// Supplies the text that FileStorage.Flush uploads for this item.
    /// </summary>
    protected override string GetData(PowerShellUniversal.JobPipelineOutput item)
    {
        return item.Data;
    }
}

public class DashboardLogStorage : FileStorage<PowerShellUniversal.DashboardLog>
{
    public DashboardLogStorage(LiteRepository liteRepository) : base("dashboardlog", liteRepository)
    {
    }

    /// <summary>
    /// The log text becomes the Log property, mirroring GetData below.
    /// </summary>
    protected override PowerShellUniversal.DashboardLog CreateItem(long id, string data)
    {
        return new PowerShellUniversal.DashboardLog
        {
            Id = id,
            Log = data
        };
    }

    protected override string GetData(PowerShellUniversal.DashboardLog item)
    {
        return item.Log;
    }
}
