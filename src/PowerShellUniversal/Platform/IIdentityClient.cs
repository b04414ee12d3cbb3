/*
 * Identity client contract with create, update and delete, plus lookup by name (StringRequest) or
 * by id (LongRequest). Every member returns a ValueTask.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading.Tasks;

namespace PowerShellUniversal.Platform;

[ServiceContract]
public interface IIdentityClient
{
    ValueTask<Identity> CreateAsync(Identity identity);
    ValueTask UpdateAsync(Identity identity);
    ValueTask DeleteAsync(Identity identity);
    ValueTask<Identity> GetAsync(StringRequest name);
    ValueTask<IEnumerable<Identity>> GetAllAsync();
    ValueTask<Identity> GetByIdAsync(LongRequest id);
}
