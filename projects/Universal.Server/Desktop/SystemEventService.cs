using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Management.Automation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace PowerShellUniversal.Desktop.Server;

/// <summary>
/// Watches the system events of systemEvents.ps1: a WMI instance creation, deletion or
/// modification event in the event's namespace that matches its condition (e.g.
/// "TargetInstance ISA 'Win32_Process'") runs its script as a job, as the desktop hub runs hot
/// keys. WMI exists on Windows only; elsewhere nothing is watched.
/// </summary>
public class SystemEventService : ISystemEventService, IDisposable
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<SystemEventService> _logger;
    private readonly List<ManagementEventWatcher> _watchers = new();

    public SystemEventService(IServiceProvider serviceProvider, ILogger<SystemEventService> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    public void SetEvents(IEnumerable<SystemEvent> events)
    {
        lock (_watchers)
        {
            Dispose();
            if (!OperatingSystem.IsWindows())
            {
                _logger.LogDebug("System events are watched on Windows only; {Count} not watched.", events.Count());
                return;
            }

            foreach (var systemEvent in events)
            {
                var eventClass = systemEvent.Type switch
                {
                    SystemEventType.Create => "__InstanceCreationEvent",
                    SystemEventType.Delete => "__InstanceDeletionEvent",
                    _ => "__InstanceModificationEvent"
                };
                var watcher = new ManagementEventWatcher(new ManagementScope(systemEvent.Namespace ?? "root/cimv2"), new WqlEventQuery(eventClass, TimeSpan.FromSeconds(1), systemEvent.Condition));
                watcher.EventArrived += (_, _) => Invoke(systemEvent);
                try
                {
                    watcher.Start();
                    _watchers.Add(watcher);
                }
                catch (Exception ex)
                {
                    watcher.Dispose();
                    _logger.LogError(ex, "System event {Name} ({Condition}) cannot be watched.", systemEvent.Name, systemEvent.Condition);
                }
            }
        }
    }

    private void Invoke(SystemEvent systemEvent)
    {
        var context = new JobContext
        {
            Roles = new[] { "Administrator" },
            ScriptFullPath = systemEvent.Script,
            Environment = systemEvent.Environment,
            Credential = systemEvent.Credential,
            ParentJobId = -1,
            JobParameters = new List<JobParameter>
            {
                new JobParameter { Name = "SystemEvent", Value = PSSerializer.Serialize(systemEvent), Type = typeof(SystemEvent).Name }
            }
        };
        context.JobParameters.AddRange(systemEvent.Parameters.Select(m => new JobParameter { Name = m.Name, Value = m.Value, Type = m.Type }));
        _serviceProvider.GetRequiredService<IClient>().InvokeScript(context);
    }

    public void Dispose()
    {
        foreach (var watcher in _watchers)
        {
            watcher.Stop();
            watcher.Dispose();
        }

        _watchers.Clear();
    }
}
