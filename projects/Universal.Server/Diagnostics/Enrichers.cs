using System;
using PowerShellUniversal;
using Serilog.Core;
using Serilog.Events;

namespace PowerShellUniversal.Diagnostics
{
    /// <summary>
    /// Stamps each event with the name of the node that wrote it ("NodeName", the LogEntry column
    /// the database targets fill).
    /// </summary>
    public class NodeNameEnricher : ILogEventEnricher
    {
        private readonly INodeNameService _nodeNameService;

        public NodeNameEnricher(INodeNameService nodeNameService)
        {
            _nodeNameService = nodeNameService;
        }

        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("NodeName", _nodeNameService.GetNodeName()));
        }
    }

    /// <summary>
    /// Gives each event its own identifier ("EntryId", the LogEntry column the database targets fill).
    /// </summary>
    public class GuidEnricher : ILogEventEnricher
    {
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("EntryId", Guid.NewGuid().ToString()));
        }
    }
}
