using Serilog.Events;
using Serilog;

namespace PowerShellUniversal.Services
{
    public static class LoggerConfigurationExtensions
    {
        /// <summary>
        /// Adds one exclusion filter per prefix, so an event is dropped if any prefix matches.
        /// Matching is by prefix: a SourceContext of "Quartz.Core.QuartzScheduler" is excluded
        /// because it starts with "Quartz". Events without a string SourceContext are kept.
        /// </summary>
        public static LoggerConfiguration Exclude(this LoggerConfiguration loggerConfiguration)
        {
            // https://github.com/dotnet/aspnetcore/issues/33922
            var excludedContexts = new[] {
                "Microsoft.AspNetCore.Components",
                "Microsoft.AspNetCore.SignalR.Internal",
                "Microsoft.Extensions.Localization",
                "Microsoft.AspNetCore.Authorization.DefaultAuthorizationService",
                "Quartz"
            };

            foreach (var sourceContext in excludedContexts)
            {
                loggerConfiguration = loggerConfiguration.Filter.ByExcluding(Serilog.Filters.Matching.WithProperty<string>("SourceContext", p => p.StartsWith(sourceContext)));
            }

            return loggerConfiguration;
        }
    }
}
