using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Debugging;
using Serilog.Events;

namespace PowerShellUniversal.Diagnostics
{
    public static class PowerShellSinkExtensions
    {
        /// <summary>
        /// Log target "PowerShell": runs the target's script block for every event that reaches it.
        /// </summary>
        public static LoggerConfiguration PowerShellSink(this LoggerSinkConfiguration loggerConfiguration, string scriptBlock,
            IFormatProvider formatProvider = null, LogEventLevel restrictedToMinimumLevel = LevelAlias.Minimum)
        {
            return loggerConfiguration.Sink(new PowerShellSink(scriptBlock, formatProvider), restrictedToMinimumLevel);
        }
    }

    /// <summary>
    /// Runs a script block per event in a runspace of its own. The script reads the event through
    /// $LogEvent (the Serilog event), $Message (rendered text), $Level and $Properties (name to value).
    /// Events are handled one at a time; a failing script is reported to Serilog's self log only.
    /// </summary>
    public sealed class PowerShellSink : ILogEventSink, IDisposable
    {
        private readonly string _scriptBlock;
        private readonly IFormatProvider _formatProvider;
        private readonly object _sync = new();
        private Runspace _runspace;

        public PowerShellSink(string scriptBlock, IFormatProvider formatProvider)
        {
            _scriptBlock = scriptBlock;
            _formatProvider = formatProvider;
        }

        public void Emit(LogEvent logEvent)
        {
            var properties = new Dictionary<string, object>();
            foreach (var property in logEvent.Properties)
            {
                properties[property.Key] = property.Value is ScalarValue scalar ? scalar.Value : property.Value.ToString();
            }

            lock (_sync)
            {
                try
                {
                    if (_runspace == null)
                    {
                        _runspace = RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault2());
                        _runspace.Open();
                    }

                    _runspace.SessionStateProxy.SetVariable("LogEvent", logEvent);
                    _runspace.SessionStateProxy.SetVariable("Message", logEvent.RenderMessage(_formatProvider));
                    _runspace.SessionStateProxy.SetVariable("Level", logEvent.Level.ToString());
                    _runspace.SessionStateProxy.SetVariable("Properties", properties);

                    using var ps = System.Management.Automation.PowerShell.Create();
                    ps.Runspace = _runspace;
                    ps.AddScript(_scriptBlock).Invoke();
                    foreach (var error in ps.Streams.Error)
                    {
                        SelfLog.WriteLine("PowerShell log target: {0}", error);
                    }
                }
                catch (Exception ex)
                {
                    SelfLog.WriteLine("PowerShell log target failed: {0}", ex.Message);
                }
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                _runspace?.Dispose();
                _runspace = null;
            }
        }
    }
}
