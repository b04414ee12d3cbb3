using System;
using System.Linq;
using System.Management.Automation;
using PowerShellUniversal.Extensibility.Persistence;
using PowerShellUniversal.Extensibility.Persistence.Extensions;
using System.Collections.Generic;
using System.Threading.Tasks;
using PowerShellUniversal.Models.Workflows;
using Elsa.Workflows.Runtime;
using Microsoft.EntityFrameworkCore;

namespace PowerShellUniversal.Workflows;

/// <summary>
/// Execução programática: roda um workflow Elsa via WorkflowStarter.
/// </summary>
public class WorkflowExecutionService : PowerShellUniversal.Automation.IExecutionService, IDisposable
{
    private IDatabase _database;
    private IWorkflowStarter _workflowStarter;
    private WorkflowDesignerService _workflowDesignerService;
    private Elsa.Workflows.IActivityRegistry _activityRegistry;
    private IEnumerable<Elsa.Workflows.IActivityProvider> _activityProviders;
    private Elsa.Workflows.Management.IWorkflowDefinitionCacheManager? _workflowDefinitionCacheManager;

    public WorkflowExecutionService(IDatabase database, IWorkflowStarter workflowStarter, WorkflowDesignerService workflowDesignerService, Elsa.Workflows.IActivityRegistry activityRegistry, IEnumerable<Elsa.Workflows.IActivityProvider> activityProviders, Elsa.Workflows.Management.IWorkflowDefinitionCacheManager? workflowDefinitionCacheManager = null) {
        _database = database;
        _workflowStarter = workflowStarter;
        _workflowDesignerService = workflowDesignerService;
        _activityRegistry = activityRegistry;
        _activityProviders = activityProviders;
        _workflowDefinitionCacheManager = workflowDefinitionCacheManager;
    }

    public void Dispose()
    {
    }
    public PowerShellUniversal.Automation.ExecutionServiceType ExecutionServiceType => PowerShellUniversal.Automation.ExecutionServiceType.Workflow;

    /// <summary>
    /// Cancellation does nothing; a started workflow instance keeps running.
    /// </summary>
    public Task CancelJobAsync()
    {
        return Task.CompletedTask;
    }

    public async Task<ExecuteScriptResponse> ExecuteScript(Job job, ExecutionEnvironment environment, ExecuteScriptRequest request, IJobAgent executionCallback)
    {
        // 1. Localiza o workflow gerenciado pelo PSU
        var workflowName = job.ScriptFullPath;
        // The workflow is found by the job's ScriptFullPath matching the workflow Name.
        var workflow = await _database.GetTable<Workflow>().FirstOrDefaultAsync(m => m.Name == workflowName);

        if (workflow == null)
        {
            throw new Exception("Workflow " + workflowName + " not found.");
        }

        // Must equal the id built by WorkflowModelService.GetElsaDefinitionId, or the published
        // definition will not be found; for a workflow named "Backup" it is "psu-workflow-Backup".
        var definitionId = "psu-workflow-" + workflow.Name;

        // 2. Garante que o registro de atividades está atualizado
        await PsuActivityRegistryExtensions.RefreshDescriptorsWithPsuOverridesAsync(_activityRegistry, _activityProviders);
        // Script activity descriptors must be registered before the published definition is
        // started, so that its activities resolve.
        await _workflowDesignerService.EnsureScriptDescriptorsAsync();

        // 2.5 Invalida o cache de definição do Elsa para este workflow, para que o runtime
        //     use a definição publicada mais recente.
        if (_workflowDefinitionCacheManager != null) {
            // Without eviction the runtime could start a cached older version of a definition that
            // was republished after an update.
            await _workflowDefinitionCacheManager.EvictWorkflowDefinitionAsync(definitionId, default);
        }

        // 3. Monta o input com os parâmetros padrão do workflow e sobrescreve com os fornecidos na execução.
        var workflowParams = new Dictionary<string, object>();
        if (workflow?.WorkflowParameters != null)
        {
            foreach (var param in workflow.WorkflowParameters)
            {
                // Blank names are skipped, and for a duplicate name the first default wins.
                if (!string.IsNullOrWhiteSpace(param.Name) && !workflowParams.ContainsKey(param.Name))
                {
                    workflowParams[param.Name] = param.DefaultValue;
                }
            }
        }
        var parameters = await _database.GetTable<Job>().GetJobParameters(job.Id);
        if (parameters != null)
        {
            // O Value é deserializado via PSSerializer. Parâmetros sem correspondência
            // no workflow ou sem Value são ignorados.
            foreach (var p in parameters.Where(p => !string.IsNullOrEmpty(p.Name) && p.Value != null))
            {
                // Job parameters whose name is not declared on the workflow are dropped, so a run
                // can only override declared parameters.
                if (workflowParams.ContainsKey(p.Name)) {
                    try {
                        var restored = PSSerializer.Deserialize(p.Value);
                        // The deserialized value replaces the raw value; a null result falls back
                        // to the serialized text in p.Value.
                        workflowParams[p.Name] = restored ?? p.Value;
                    } catch {
                        // A value that PSSerializer cannot read is passed through unchanged
                        // instead of failing the run.
                        workflowParams[p.Name] = p.Value;
                    }
                }
            }
        }
        // The workflow reads its parameters under the "$Workflow" key; ParentJobId links child
        // jobs back to this job.
        var input = new Dictionary<string, object>
        {
            { "ParentJobId", job.Id },
            { "$Workflow", workflowParams }
        };

        // 4. Inicia o workflow (definição publicada).
        //    CorrelationId = job.Id para permitir rastreio.
        var startResponse = await _workflowStarter.StartWorkflowAsync(new StartWorkflowRequest
        {
            WorkflowDefinitionHandle = Elsa.Workflows.Models.WorkflowDefinitionHandle.ByDefinitionId(definitionId, Elsa.Common.Models.VersionOptions.Published),
            Input = input,
            CorrelationId = job.Id.ToString()
        });

        // Falha real do workflow (SubStatus=Faulted): devolve Success=false em vez de retornar um
        // "sucesso" vazio que o chamador não consegue distinguir de uma execução bem-sucedida.
        if (startResponse.SubStatus == Elsa.Workflows.WorkflowSubStatus.Faulted) {
            // Only Faulted is reported as failure; any other sub-status, including a suspended
            // run, returns Success=true.
            return new ExecuteScriptResponse {
                Success = false,
                Error = $"Workflow '{workflowName}' faulted (instance: {startResponse.WorkflowInstanceId})."
            };
        }

        return new ExecuteScriptResponse {
            Success = true
        };
    }
}
