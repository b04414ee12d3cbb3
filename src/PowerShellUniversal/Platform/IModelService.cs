/*
 * Generic CRUD contract for any IModel type. Create, update and delete take a
 * ModelOperationContext, while reads take an id or fetch all items.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading.Tasks;

namespace PowerShellUniversal.Platform;

[ServiceContract(Namespace = "PowerShellUniversal")]
public interface IModelService<T> where T : IModel
{
    Task<T> CreateAsync(ModelOperationContext<T> context);
    Task DeleteAsync(ModelOperationContext<T> context);
    Task<T> UpdateAsync(ModelOperationContext<T> context);
    Task<T> Get(LongRequest id);
    Task<IEnumerable<T>> GetAll();
}
