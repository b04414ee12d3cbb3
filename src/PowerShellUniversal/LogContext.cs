/*
 * Pushes named properties onto Serilog's ambient log context so events written while the returned
 * handle is live carry a Scope, Feature or Resource value. Dispose the handle, usually through
 * using, to remove the property again; the constants are the shared feature and scope values.
 */
using Serilog.Context;
using System;

namespace PowerShellUniversal
{
    public static class LogContext
    {
        public const string ConfigurationFeature = "Configuration";
        public const string AppFeature = "App";
        public const string ApiFeature = "Api";
        public const string AutomationFeature = "Automation";
        public const string SecurityFeature = "Security";
        public const string ModuleDiscovery = "ModuleDiscovery";
        public const string MiddlewareFeature = "Middleware";

        public const string UserScopeStr = "User";
        public const string SystemScopeStr = "System";

        /// <summary>
        /// When pushes of the same property nest, the innermost value applies until its handle is
        /// disposed.
        /// </summary>
        public static IDisposable UserScope()
        {
            return Serilog.Context.LogContext.PushProperty("Scope", UserScopeStr);
        }

        public static IDisposable SystemScope()
        {
            return Serilog.Context.LogContext.PushProperty("Scope", SystemScopeStr);
        }

        public static IDisposable Feature(string name)
        {
            return Serilog.Context.LogContext.PushProperty("Feature", name);
        }

        public static IDisposable Resource(string name)
        {
            return Serilog.Context.LogContext.PushProperty("Resource", name);
        }
    }
}
