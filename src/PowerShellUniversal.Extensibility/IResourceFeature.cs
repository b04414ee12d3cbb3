/*
 * Contract for a resource type: its model class, storage kind and metadata, plus provider-based
 * read, insert, update and delete, JSON deserialization and reducing a model to a field
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UniversalAutomation.Services;

namespace PowerShellUniversal.Extensibility;

public interface IResourceFeature : IFeature
{
    Type ClassType { get; }
    ResourceType Type { get; }
    ResourceProperties Properties { get; }
    IConfigurationScript GetScript(IServiceProvider serviceProvider);
    IEnumerable<IModel> Get(IServiceProvider serviceProvider);
    Task<IModel> InsertAsync(IServiceProvider serviceProvider, IModel resource);
    Task<IModel> UpdateAsync(IServiceProvider serviceProvider, IModel resource);
    Task DeleteAsync(IServiceProvider serviceProvider, IModel resource);

    IModel Deserialize(string json);
    Dictionary<string, object> Prune(IModel model);
}
