/*
 * Marks a model-service wrapper so callers can reach the wrapped service through InnerService.
 */
namespace PowerShellUniversal.Automation.Middleware;

internal interface IModelServiceDecorator
{
    object InnerService { get; }
}
