/*
 * A Hangfire filter base that holds one static scope factory, which all derived filters share.
 */
using Hangfire.Common;
using Microsoft.Extensions.DependencyInjection;

namespace PowerShellUniversal.Automation;

public class ServiceProviderHangfireFilter : JobFilterAttribute
{
    public static IServiceScopeFactory? ScopeFactory { get; set; }
}
