/*
 * Stores each job log's Log text as a file under the "joblog" folder, keyed by the log's Id, using
 * the cache-then-upload behaviour of FileStorage.
 */
using LiteDB;

namespace UniversalAutomation;

public class JobLogStorage : FileStorage<PowerShellUniversal.JobLog>
{
    public JobLogStorage(LiteRepository liteRepository) : base("joblog", liteRepository)
    {
    }

    protected override PowerShellUniversal.JobLog CreateItem(long id, string data)
    {
        return new PowerShellUniversal.JobLog
        {
            Id = id,
            Log = data
        };
    }

    protected override string GetData(PowerShellUniversal.JobLog item)
    {
        return item.Log;
    }
}
