/*
 * Service contract for computer records: get one by id or get all, then insert, update and delete
 * computers, and read or remove a computer tag. Ids travel wrapped in LongRequest rather than as
 * bare longs.
 */
using ProtoBuf;
using ProtoBuf.Grpc;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading.Tasks;

namespace PowerShellUniversal
{
    [ServiceContract]
    public interface IComputerClient
    {
        ValueTask<Computer> GetAsync(LongRequest id);
        ValueTask<IEnumerable<Computer>> GetAllAsync();
        ValueTask<ComputerTag> GetTagAsync(LongRequest id);
        ValueTask RemoveTagAsync(ComputerTag tag);
        ValueTask UpdateAsync(Computer computer);
        ValueTask DeleteAsync(LongRequest id);
        ValueTask<Computer> InsertAsync(Computer computer);
    }
}
