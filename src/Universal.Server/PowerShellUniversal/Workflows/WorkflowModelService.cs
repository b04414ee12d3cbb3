/*
 * Provides create, read, update and delete for PSU workflow records, keeping each record's
 * definition in step with an Elsa workflow definition. Create and update first check that the
 * definition deserializes against a refreshed activity registry, then write to the database, then
 * publish to Elsa. Delete removes the database row and then the Elsa definition. Each Elsa step
 * resolves its services from its own short-lived DI scope. When the context asks for it, the
 * workflow set is written back to file after each change.
 */
using Elsa.Common.Models;
using Elsa.Workflows;
using Elsa.Workflows.Management;
using Elsa.Workflows.Management.Entities;
using Elsa.Workflows.Management.Mappers;
using Elsa.Workflows.Management.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Models.Workflows;
using PowerShellUniversal.Platform;
using PowerShellUniversal.Services;
using UniversalAutomation;
using System.Linq.Expressions;

namespace PowerShellUniversal.Workflows;

[Service(typeof(IModelService<Models.Workflows.Workflow>), ServiceLifetime.Transient, true)]
public class WorkflowModelService : IModelService<Models.Workflows.Workflow>
{
    private IDatabase _database;
    private IPowerShellSerializer _serializer;
    private IServiceProvider _serviceProvider;

    public WorkflowModelService(IDatabase database, IPowerShellSerializer serializer, IServiceProvider serviceProvider)
    {
        _database = database;
        _serializer = serializer;
        _serviceProvider = serviceProvider;
    }

    // Identidade única do workflow gerenciado no Elsa, derivada do Name.
    private static string GetElsaDefinitionId(Models.Workflows.Workflow item)
    {
        // A workflow named Backup maps to "psu-workflow-Backup". The execution service builds the
        // same string to start the published definition, so a different Name gives a different
        // Elsa id.
        return "psu-workflow-" + item.Name;
    }

    // Upsert da definição (mantém o DefinitionId fixo; publica nova versão).
    internal async Task UpsertAndPublishToElsaAsync(Models.Workflows.Workflow item, CancellationToken ct = default)
    {
        // A null or empty Definition publishes nothing and leaves any existing Elsa definition as
        // it is.
        if (string.IsNullOrEmpty(item.Definition))
        {
            return;
        }

        var definitionId = GetElsaDefinitionId(item);

        using var scope = _serviceProvider.CreateScope();
        var activityRegistry = scope.ServiceProvider.GetRequiredService<IActivityRegistry>();
        var activityProviders = scope.ServiceProvider.GetRequiredService<IEnumerable<IActivityProvider>>();
        var activitySerializer = scope.ServiceProvider.GetRequiredService<IActivitySerializer>();
        var variableDefinitionMapper = scope.ServiceProvider.GetRequiredService<VariableDefinitionMapper>();
        var publisher = scope.ServiceProvider.GetRequiredService<IWorkflowDefinitionPublisher>();

        // Atualiza o registro de atividades com os overrides do PSU antes de desserializar.
        await activityRegistry.RefreshDescriptorsWithPsuOverridesAsync(activityProviders, ct);

        // This runs after the refresh so that activity types using PSU overrides are known when
        // the JSON is read.
        var model = activitySerializer.Deserialize<WorkflowDefinitionModel>(item.Definition);

        // The latest draft for this id is reused if one exists. Otherwise a new definition is
        // created and given the fixed id, so later upserts and the execution service find it.
        var definition = await publisher.GetDraftAsync(definitionId, VersionOptions.Latest, ct);

        if (definition == null)
        {
            definition = await publisher.NewAsync(null, ct);
            definition.DefinitionId = definitionId;
        }

        // Only the root activity is stored as StringData, and the "Json" materializer name tells
        // Elsa how to read it back.
        definition.StringData = activitySerializer.Serialize(model.Root);
        definition.MaterializerName = "Json";
        definition.Name = item.Name;
        definition.Description = item.Description;
        // Null variable mappings are dropped, and missing inputs, outputs or outcomes become empty
        // lists rather than null.
        definition.Variables = variableDefinitionMapper.Map(model.Variables).Where(v => v != null).ToList()!;
        definition.Inputs = model.Inputs?.ToList() ?? new List<Elsa.Workflows.Models.InputDefinition>();
        definition.Outputs = model.Outputs?.ToList() ?? new List<Elsa.Workflows.Models.OutputDefinition>();
        definition.Outcomes = model.Outcomes?.ToList() ?? new List<string>();

        // Publishing makes this the version that the execution service starts through
        // VersionOptions.Published.
        await publisher.PublishAsync(definition, ct);
    }

    // Desserializa a definição contra o registro de atividades completo e lança em caso de falha,
    // falhando o CRUD em vez de deixar um item quebrado no banco.
    private async Task ValidateDefinitionAsync(Models.Workflows.Workflow item, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(item.Definition))
        {
            return;
        }

        using var scope = _serviceProvider.CreateScope();
        var activityRegistry = scope.ServiceProvider.GetRequiredService<IActivityRegistry>();
        var activityProviders = scope.ServiceProvider.GetRequiredService<IEnumerable<IActivityProvider>>();
        var activitySerializer = scope.ServiceProvider.GetRequiredService<IActivitySerializer>();
        await activityRegistry.RefreshDescriptorsWithPsuOverridesAsync(activityProviders, ct);

        // Any deserialization error is rethrown with the workflow name, and the original exception
        // is kept as the inner exception.
        try
        {
            activitySerializer.Deserialize<WorkflowDefinitionModel>(item.Definition);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"The definition of workflow '{item.Name}' cannot be read: {ex.Message}", ex);
        }
    }

    internal async Task DeleteFromElsaAsync(Models.Workflows.Workflow item, CancellationToken ct = default)
    {
        // A workflow with no definition was never published by the upsert, so there is nothing to
        // remove in Elsa.
        if (string.IsNullOrEmpty(item.Definition))
        {
            return;
        }

        var definitionId = GetElsaDefinitionId(item);

        using var scope = _serviceProvider.CreateScope();
        var manager = scope.ServiceProvider.GetRequiredService<IWorkflowDefinitionManager>();

        await manager.DeleteByDefinitionIdAsync(definitionId, ct);
    }

    [Permission("automation.workflows", "create")]
    public async Task<Models.Workflows.Workflow> CreateAsync(ModelOperationContext<Models.Workflows.Workflow> context)
    {
        var item = context.Item;

        // Names must be unique because the Elsa id is derived from the name, and this check runs
        // before validation and insert.
        if (_database.Any<Models.Workflows.Workflow>(m => m.Name == item.Name))
        {
            throw new Exception("Workflow already exists.");
        }

        // Validation happens before the insert, so an unreadable definition throws and no row is
        // written.
        await ValidateDefinitionAsync(item);

        item = await _database.InsertAsync(item);

        // The item returned by the insert is what gets published. If publishing throws, the
        // database row already exists.
        await UpsertAndPublishToElsaAsync(item);

        if (context.Serialize)
        {
            await _serializer.SerializeToFileAsync<Models.Workflows.Workflow, string>((m) => m.Name);
        }

        return item;
    }

    [Permission("automation.workflows", "delete")]
    public async Task DeleteAsync(ModelOperationContext<Models.Workflows.Workflow> context)
    {
        var item = context.Item;

        // The row is deleted before the Elsa definition. If the Elsa delete throws, the database
        // row is already gone.
        await _database.DeleteAsync(item);

        await DeleteFromElsaAsync(item);

        if (context.Serialize)
        {
            await _serializer.SerializeToFileAsync<Models.Workflows.Workflow, string>((m) => m.Name);
        }
    }

    [Permission("automation.workflows", "update")]
    public async Task<Models.Workflows.Workflow> UpdateAsync(ModelOperationContext<Models.Workflows.Workflow> context)
    {
        var item = context.Item;

        await ValidateDefinitionAsync(item);

        // Persiste as mudanças na lista de parâmetros: remove os que saíram da lista, mantém/atualiza os demais.
        var keepIds = item.WorkflowParameters?.Where(p => p.Id != 0).Select(p => p.Id).ToList()
                      ?? new List<long>();
        // Parameters with Id 0 are new and never kept here. For example, with stored ids 3, 4 and
        // 5 and an item carrying 3, 5 and a new one, row 4 is deleted. A null parameter list
        // deletes every stored parameter of this workflow.
        _database.WorkflowParameters.DeleteRange(q => q.Where(p => p.WorkflowId == item.Id && !keepIds.Contains(p.Id)));

        await _database.UpdateAsync(item);

        // The publish runs after the database update, so a failure here leaves the database
        // already changed.
        await UpsertAndPublishToElsaAsync(item);

        if (context.Serialize)
        {
            await _serializer.SerializeToFileAsync<Models.Workflows.Workflow, string>((m) => m.Name);
        }

        return item;
    }

    [Permission("automation.workflows", "read")]
    public async Task<Models.Workflows.Workflow?> Get(LongRequest id)
    {
        // This reads only the database. Elsa is not consulted.
        return await _database.GetTable<Models.Workflows.Workflow>().GetAsync(id);
    }

    [Permission("automation.workflows", "read")]
    public async Task<IEnumerable<Models.Workflows.Workflow>> GetAll()
    {
        return await _database.GetTable<Models.Workflows.Workflow>().GetAsync();
    }
}
