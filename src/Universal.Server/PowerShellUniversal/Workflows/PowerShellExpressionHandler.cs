/*
 * Evaluates a workflow expression as a PowerShell script, in a new runspace created for each call.
 * Workflow output, workflow state and previous-activity state are set as script variables. The
 * script runs synchronously in ConstrainedLanguage mode, and the first result is unwrapped and
 * returned.
 */
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Elsa.Expressions.Contracts;
using Elsa.Expressions.Models;
using Elsa.Extensions;

namespace PowerShellUniversal.Workflows;

public class PowerShellExpressionHandler : IExpressionHandler
{
    public ValueTask<object?> EvaluateAsync(Expression expression, Type returnType, ExpressionExecutionContext context,
        ExpressionEvaluatorOptions options)
    {
        var value = expression?.Value?.ToString();

        // A null, empty or whitespace expression returns null before any runspace is created.
        if (string.IsNullOrWhiteSpace(value))
            return ValueTask.FromResult((object?)null);

        var output = context.GetWorkflowExecutionContext().GetOutputState();
        var workflowState = context.GetWorkflowExecutionContext().GetWorkflowState();
        var previousActivityState = context.GetWorkflowExecutionContext().GetPreviousActivityState();

        using var powerShell = PowerShell.Create();
        using var runspace = RunspaceFactory.CreateRunspace();
        
        powerShell.Runspace = runspace;
        runspace.Open();
        runspace.SessionStateProxy.SetVariable("Output", output);
        // $Output and $PSUItem are both set to the same output state object.
        runspace.SessionStateProxy.SetVariable("PSUItem", output);
        runspace.SessionStateProxy.SetVariable("Workflow", workflowState);
        runspace.SessionStateProxy.SetVariable("PreviousActivity", previousActivityState);
        // The mode is set after the variables are defined and before the script is added, so the
        // script itself runs constrained.
        runspace.SessionStateProxy.LanguageMode = PSLanguageMode.ConstrainedLanguage;

        // defer to standard powershell evaluation to handle the expression
        powerShell.AddScript(value);

        // Only the first pipeline object is returned, unwrapped from its PSObject. If there is no
        // output, the result is null.
        return new ValueTask<object?>(powerShell.Invoke().FirstOrDefault()?.BaseObject);
    }
}
