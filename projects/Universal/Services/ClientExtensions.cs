using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PowerShellUniversal
{
    /// <summary>
    /// The server calls the RemoteCommand cmdlets make through RemoteCommand.Client beyond the
    /// agent-side IClient. The HTTP client (InternalHttpClient) serves them all; inside a PSU
    /// runspace the integrated client serves the public-client ones over its gRPC channel.
    /// </summary>
    public static class ClientExtensions
    {
        private static InternalHttpClient Http(IClient client) => client as InternalHttpClient
            ?? throw new NotSupportedException("This command needs a server address. Specify -ComputerName or use Connect-PSUServer.");

        private static IPublicClient Public(IClient client) => (client as IClientServiceProvider)?.GetService<IPublicClient>();

        public static ValueTask<Response<Script>> GetScriptByName(this IClient client, StringRequest name) => Public(client)?.GetScriptByName(name) ?? Http(client).GetScriptByName(name);

        public static ValueTask<IEnumerable<ScriptParameter>> GetScriptParameters(this IClient client, Script script) => Public(client)?.GetScriptParameters(script) ?? Http(client).GetScriptParameters(script);

        public static ValueTask<Response<Variable>> GetVariableByName(this IClient client, StringRequest name) => Public(client)?.GetVariableByName(name) ?? Http(client).GetVariableByName(name);

        public static ValueTask<IEnumerable<Tag>> GetScriptTags(this IClient client, Script script) => Http(client).GetScriptTags(script);

        public static ValueTask<Response<Schedule>> GetSchedule(this IClient client, LongRequest id) => Http(client).GetSchedule(id);

        public static ValueTask<Response<Schedule>> UpdateSchedule(this IClient client, Schedule schedule) => Http(client).UpdateSchedule(schedule);

        public static ValueTask<Response<HotKey>> NewHotKey(this IClient client, HotKey hotKey) => Http(client).NewHotKey(hotKey);

        public static ValueTask<Response<FileAssociation>> NewFileAssociation(this IClient client, FileAssociation fileAssociation) => Http(client).NewFileAssociation(fileAssociation);

        public static ValueTask<Response<SystemEvent>> NewSystemEvent(this IClient client, SystemEvent systemEvent) => Http(client).NewSystemEvent(systemEvent);

        public static ValueTask<Response<IEnumerable<SystemEvent>>> GetSystemEvents(this IClient client) => Http(client).GetSystemEvents();

        public static ValueTask RemoveSystemEvent(this IClient client, SystemEvent systemEvent) => Http(client).RemoveSystemEvent(systemEvent);

        public static ValueTask<Response<LoginPage>> NewLoginPage(this IClient client, LoginPage loginPage) => Http(client).NewLoginPage(loginPage);

        public static ValueTask<Response<Module>> ImportModule(this IClient client, Module module) => Http(client).ImportModule(module);

        public static ValueTask<IEnumerable<DashboardFramework>> GetDashboardFrameworks(this IClient client) => Http(client).GetDashboardFrameworks();

        public static ValueTask<Response<DashboardFramework>> AddDashboardFramework(this IClient client, DashboardFramework item) => Http(client).AddDashboardFramework(item);

        public static ValueTask<Response<DashboardComponent>> AddDashboardComponent(this IClient client, DashboardComponent item) => Http(client).AddDashboardComponent(item);
    }
}
