/*
 * Turns each call of the client interface into an HTTP request against a REST API under a fixed
 * base URL, mostly at api/v1 and, for computer groups, at api/v2. Most methods go through the
 * small private Get, Post, Put and Delete helpers at the bottom. Each helper appends path
 * segments, passes the app token and default-credentials flag to MaybeWithOAuthBearerToken, and
 * reads the JSON reply. Routes with a sub-resource after an id are built inline instead. Single
 * results are wrapped in Response<T>, and lists are returned as sequences. SendWebSocketEvent does
 * not use HTTP: it needs a SignalR connection already stored in ConnectEventHubCommand's shared
 * connection table.
 */
using Flurl;
using Flurl.Http;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Threading.Tasks;
using UniversalAutomation;
using NullValueHandling = Flurl.NullValueHandling;

namespace PowerShellUniversal
{
    public partial class InternalHttpClient : PowerShellUniversal.IClient
    {
        /// <summary>
        /// Base URL kept as a plain string. AppendPathSegments on a string builds a new Url each
        /// time, so every request starts from this unchanged value and concurrent calls share no
        /// URL state.
        /// </summary>
        private readonly string _url;
        /// <summary>
        /// Passed, together with _useDefaultCredentials, to MaybeWithOAuthBearerToken on every
        /// request. The pair is fixed per instance, so using other credentials means creating
        /// another client.
        /// </summary>
        private readonly string _appToken;
        private readonly bool _useDefaultCredentials;

        /// <summary>
        /// Stores the three values as given, without checks. The fields are readonly, so they stay
        /// the same for the life of the instance.
        /// </summary>
        public InternalHttpClient(string url, string appToken, bool useDefaultCredentials)
        {
            _url = url;
            _appToken = appToken;
            _useDefaultCredentials = useDefaultCredentials;
        }

        /// <summary>
        /// The Response holds what the server sends back, deserialized as DashboardComponent, not
        /// the object passed in.
        /// </summary>
        public async ValueTask<Response<DashboardComponent>> AddDashboardComponent(DashboardComponent dashboardComponent) => new Response<DashboardComponent>(await Post<DashboardComponent>("DashboardComponent", dashboardComponent));

        public async ValueTask<Response<DashboardFramework>> AddDashboardFramework(DashboardFramework item) => new Response<DashboardFramework>(await Post<DashboardFramework>("DashboardFramework", item));

        /// <summary>
        /// Get&lt;T&gt;(controller, object id) appends the id as one more segment, so an id of 7
        /// requests api/v1/AppToken/7 under the base URL.
        /// </summary>
        public async ValueTask<Response<AppToken>> GetAppToken(LongRequest id) => new Response<AppToken>(await Get<AppToken>("AppToken", id.Value));

        /// <summary>
        /// The list form of Get&lt;T&gt; deserializes a JSON array from api/v1/AppToken into
        /// IEnumerable&lt;AppToken&gt;.
        /// </summary>
        public async ValueTask<IEnumerable<AppToken>> GetAppTokens() => await Get<AppToken>("AppToken");

        /// <summary>
        /// None of the private helpers can put a sub-resource after an id. Routes shaped
        /// controller/id/child, like identity/{id}/apptoken here, are therefore built inline here
        /// and in the similar methods below.
        /// </summary>
        public async ValueTask<IEnumerable<AppToken>> GetAppTokensByIdentity(Identity identity) => await _url.AppendPathSegments("api", "v1", "identity", identity.Id.ToString(), "apptoken").MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).GetAsync().ReceiveJson<IEnumerable<AppToken>>();

        public async ValueTask<Response<CacheItem>> GetCacheItem(StringRequest id) => new Response<CacheItem>(await Get<CacheItem>("cache", id.Value));

        public async ValueTask<IEnumerable<Computer>> GetComputers() => await Get<Computer>("computer");

        public async ValueTask<Response<Computer>> GetComputer(LongRequest id) => new Response<Computer>(await Get<Computer>("computer", id.Value));

        public async ValueTask<IEnumerable<Dashboard>> GetDashboards() => await Get<Dashboard>("dashboard");

        public async ValueTask<Response<Dashboard>> GetDashboard(LongRequest id) => new Response<Dashboard>(await Get<Dashboard>("dashboard", id.Value));

        public async ValueTask<IEnumerable<DashboardFramework>> GetDashboardFrameworks() =>await Get<DashboardFramework>("dashboardframework");

        public async ValueTask<Response<Endpoint>> GetEndpoint(LongRequest id) => new Response<Endpoint>(await Get<Endpoint>("endpoint", id.Value));

        public async ValueTask<IEnumerable<Endpoint>> GetEndpoints() => await Get<Endpoint>("endpoint");

        public async ValueTask<IEnumerable<Endpoint>> GetEndpointsByUrl(StringRequest url) => await _url.AppendPathSegments("api", "v1", "endpoint", url.Value).MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).GetAsync().ReceiveJson<IEnumerable<Endpoint>>();

        public async ValueTask<Response<ExecutionEnvironment>> GetEnvironment(LongRequest id) => new Response<ExecutionEnvironment>(await Get<ExecutionEnvironment>("environment", id.Value));

        public async ValueTask<IEnumerable<ExecutionEnvironment>> GetEnvironments() => await Get<ExecutionEnvironment>("environment");

        public async ValueTask<Response<Folder>> GetFolderById(LongRequest id) => new Response<Folder>(await Get<Folder>("folder", id.Value));

        /// <summary>
        /// Looks a folder up by its path text under folder/path/{path}, rather than by id as
        /// GetFolderById does.
        /// </summary>
        public async ValueTask<Response<Folder>> GetFolderByName(StringRequest path) => new Response<Folder>(await _url.AppendPathSegments("api", "v1", "folder", "path", path.Value).MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).GetAsync().ReceiveJson<Folder>());

        public async ValueTask<IEnumerable<Folder>> GetChildFolders(LongRequest id) => await _url.AppendPathSegments("api", "v1", "folder", id.Value, "children").MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).GetAsync().ReceiveJson<IEnumerable<Folder>>();

        public async ValueTask<IEnumerable<Folder>> GetFolders() => await Get<Folder>("folder");

        public async ValueTask<IEnumerable<GitStatus>> GetGitStatus() => await Get<GitStatus>("gitstatus");
        
        public async ValueTask<Response<Identity>> GetIdentity(LongRequest id) => new Response<Identity>(await Get<Identity>("identity", id.Value));

        /// <summary>
        /// Uses the same route shape as GetIdentity, with the name text in place of the number. For
        /// example, identity/admin instead of identity/3.
        /// </summary>
        public async ValueTask<Response<Identity>> GetIdentityByName(StringRequest name) => new Response<Identity>(await Get<Identity>("identity", name.Value));

        public async ValueTask<IEnumerable<Identity>> GetIdentities() => await Get<Identity>("identity");

        public async ValueTask<Response<Role>> GetRole(StringRequest name) => new Response<Role>(await Get<Role>("role", name.Value));

        public async ValueTask<Response<Role>> GetRole(LongRequest id) => new Response<Role>(await Get<Role>("role", id.Value));

        public async ValueTask<IEnumerable<Role>> GetRoles() => await Get<Role>("role");

        public async ValueTask<Response<Schedule>> GetSchedule(LongRequest id) => new Response<Schedule>(await Get<Schedule>("schedule", id.Value));

        /// <summary>
        /// ToList forces the deserialized sequence into a List, because this member's return type
        /// is List rather than IEnumerable.
        /// </summary>
        public async ValueTask<List<Schedule>> GetSchedules() => (await Get<Schedule>("schedule")).ToList();

        public async ValueTask<IEnumerable<Schedule>> GetSchedulesByIdentity(Identity identity) => await _url.AppendPathSegments("api", "v1", "identity", identity.Id, "schedule").MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).GetAsync().ReceiveJson<IEnumerable<Schedule>>();

        public async ValueTask<IEnumerable<Schedule>> GetSchedulesByScript(Script script) => await _url.AppendPathSegments("api", "v1", "script", script.Id, "schedule").MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).GetAsync().ReceiveJson<IEnumerable<Schedule>>();

        public async ValueTask<Response<Script>> GetScript(LongRequest id) => new Response<Script>(await Get<Script>("script", id.Value));

        public async ValueTask<Response<Script>> GetScriptByName(StringRequest name) => new Response<Script>(await Get<Script>("script", name.Value));

        public async ValueTask<IEnumerable<Script>> GetScripts() => await Get<Script>("script");

        public async ValueTask<IEnumerable<Script>> GetScriptsByFolder(Folder folder) => await _url.AppendPathSegments("api", "v1", "folder", folder.Id, "script").MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).GetAsync().ReceiveJson<IEnumerable<Script>>();

        public async ValueTask<IEnumerable<Script>> GetScriptsByIdentity(Identity identity) => await _url.AppendPathSegments("api", "v1", "identity", identity.Id, "script").MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).GetAsync().ReceiveJson<IEnumerable<Script>>();

        public async ValueTask<IEnumerable<ScriptParameter>> GetScriptParameters(Script script) => await _url.AppendPathSegments("api", "v1", "script", script.Id, "parameter").MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).GetAsync().ReceiveJson<IEnumerable<ScriptParameter>>();

        public async ValueTask<IEnumerable<Tag>> GetScriptTags(Script script) => await _url.AppendPathSegments("api", "v1", "script", script.Id, "tag").MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).GetAsync().ReceiveJson<IEnumerable<Tag>>();

        /// <summary>
        /// The settings route replies with a JSON array, and only its first element is returned. An
        /// empty array makes First throw InvalidOperationException.
        /// </summary>
        public async ValueTask<Response<Settings>> GetSettings() => new Response<Settings>((await _url.AppendPathSegments("api", "v1", "settings").MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).GetAsync().ReceiveJson<Settings[]>()).First());

        public async ValueTask<Response<Stats>> GetStats() => new Response<Stats>(await _url.AppendPathSegments("api", "v1", "stats").MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).GetAsync().ReceiveJson<Stats>());

        public async ValueTask<Response<Tag>> GetTag(LongRequest id) => new Response<Tag>(await Get<Tag>("tag", id.Value));

        public async ValueTask<Response<Tag>> GetTag(StringRequest name) => new Response<Tag>(await Get<Tag>("tag", name.Value));

        public async ValueTask<IEnumerable<Tag>> GetTags() => await Get<Tag>("tag");

        public async ValueTask<Response<Terminal>> GetTerminal(LongRequest id) => new Response<Terminal>(await Get<Terminal>("terminal", id.Value));

        public async ValueTask<IEnumerable<Terminal>> GetTerminals() => await Get<Terminal>("terminal");

        public async ValueTask<IEnumerable<TerminalInstance>> GetTerminalInstance(Terminal terminal) => await _url.AppendPathSegments("api", "v1", "terminal", terminal.Id, "instance").MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).GetAsync().ReceiveJson<IEnumerable<TerminalInstance>>();

        public async ValueTask<IEnumerable<TerminalInstance>> GetTerminalInstances() => await _url.AppendPathSegments("api", "v1", "terminal", "instance").MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).GetAsync().ReceiveJson<IEnumerable<TerminalInstance>>();

        public async ValueTask<Response<Trigger>> GetTriggerById(LongRequest id) => new Response<Trigger>(await Get<Trigger>("trigger", id.Value));
        
        public async ValueTask<Response<Trigger>> GetTriggerByName(StringRequest name) => new Response<Trigger>(await Get<Trigger>("trigger", name.Value));

        public async ValueTask<IEnumerable<Trigger>> GetTriggers() => await Get<Trigger>("trigger");

        public async ValueTask<Response<Variable>> GetVariable(LongRequest id) => new Response<Variable>(await Get<Variable>("variable", id.Value));
        
        public async ValueTask<Response<Variable>> GetVariableByName(StringRequest name) => new Response<Variable>(await Get<Variable>("variable", name.Value));

        public async ValueTask<IEnumerable<Variable>> GetVariables() => await Get<Variable>("variable");
        
        /// <summary>
        /// This overload grants by identity with a GET carrying the identity id in the path. The
        /// AppToken overload below POSTs the token object to apptoken/grant instead.
        /// </summary>
        public async ValueTask<Response<AppToken>> GrantAppToken(Identity identity) => new Response<AppToken>(await _url.AppendPathSegments("api", "v1", "apptoken", identity.Id, "grant").MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).GetAsync().ReceiveJson<AppToken>());

        public async ValueTask<Response<AppToken>> GrantAppToken(AppToken appToken) => new Response<AppToken>(await _url.AppendPathSegments("api", "v1", "apptoken", "grant").MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).PostJsonAsync(appToken).ReceiveJson<AppToken>());

        /// <summary>
        /// Starts a script by POSTing the whole job context to script/{ScriptId}. The reply is
        /// either a job number or a run GUID, and the matching field of the result is filled in.
        /// </summary>
        public async ValueTask<InvokeScriptResponse> InvokeScript(JobContext jobContext)
        {
            // The reply is read as raw text, not as typed JSON, because its shape is only known
            // after trying to parse it.
            var response = await _url.AppendPathSegments("api", "v1", "script", jobContext.ScriptId).MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).PostJsonAsync(jobContext).ReceiveString();

            try
            {
                // A bare JSON number such as 42 parses as a long, giving JobId 42 and leaving
                // RunId unset.
                var jobId = JsonConvert.DeserializeObject<long>(response);

                return new InvokeScriptResponse()
                {
                    ResultType = ResponseType.Success,
                    JobId = jobId,
                };
            }
            catch
            {
                // Reached when the text is not a long, for example a quoted GUID. If it is not a
                // GUID either, this throws out of the catch block and the caller sees that
                // exception.
                var runId = JsonConvert.DeserializeObject<Guid>(response);

                return new InvokeScriptResponse()
                {
                    ResultType = ResponseType.Success,
                    RunId = runId,
                };
            }
        }

        /// <summary>
        /// Only the command text is posted, and the terminal id goes in the path
        /// terminal/instance/{id}. The raw response text is returned wrapped in a StringRequest.
        /// </summary>
        public async ValueTask<StringRequest> InvokeTerminalCommand(TerminalCommand terminalCommand)
        {
            return new StringRequest(await _url.AppendPathSegments("api", "v1", "terminal", "instance", terminalCommand.Terminal.Id).MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).PostJsonAsync(terminalCommand.Command).ReceiveString()
            );
        }

        public async ValueTask<Response<License>> SetLicense(License license) => new Response<License>(await Post<License>("license", license));

        public async ValueTask<IEnumerable<License>> GetLicenses() => await Get<License>("license");

        public async ValueTask<Response<AuthenticationMethod>> NewAuthenticationMethod(AuthenticationMethod authenticationMethod) => new Response<AuthenticationMethod>(await Post<AuthenticationMethod>("settings/authentication", authenticationMethod));

        public async ValueTask<Response<Dashboard>> NewDashboard(Dashboard dashboard) => new Response<Dashboard>(await Post<Dashboard>("dashboard", dashboard));

        public async ValueTask<Response<Endpoint>> NewEndpoint(Endpoint endpoint) => new Response<Endpoint>(await Post<Endpoint>("endpoint", endpoint));

        public async ValueTask<Response<ExecutionEnvironment>> NewEnvironment(ExecutionEnvironment environment) => new Response<ExecutionEnvironment>(await Post<ExecutionEnvironment>("environment", environment));

        public async ValueTask<Response<Folder>> NewFolder(Folder folder) => new Response<Folder>(await Post<Folder>("folder", folder));

        public async ValueTask<Response<HotKey>> NewHotKey(HotKey hotKey) => new Response<HotKey>(await Post<HotKey>("hotkey", hotKey));

        public async ValueTask<Response<Identity>> NewIdentity(Identity identity) => new Response<Identity>(await Post<Identity>("identity", identity));

        public async ValueTask<Response<LoginPage>> NewLoginPage(LoginPage loginPage) => new Response<LoginPage>(await Post<LoginPage>("loginPage", loginPage));

        public async ValueTask<Response<PublishedFolder>> NewPublishedFolder(PublishedFolder publishedFolder) => new Response<PublishedFolder>(await Post<PublishedFolder>("publishedFolder", publishedFolder));

        public async ValueTask<Response<RateLimitRule>> NewRateLimit(RateLimitRule rateLimit) => new Response<RateLimitRule>(await Post<RateLimitRule>("rateLimit", rateLimit));

        public async ValueTask<Response<Role>> NewRole(Role role) => new Response<Role>(await Post<Role>("role", role));

        public async ValueTask<Response<Schedule>> NewSchedule(Schedule schedule) => new Response<Schedule>(await Post<Schedule>("schedule", schedule));

        public async ValueTask<Response<Script>> NewScript(Script script) => new Response<Script>(await Post<Script>("script", script));

        public async ValueTask<Response<Tag>> NewTag(Tag tag) => new Response<Tag>(await Post<Tag>("tag", tag));

        public async ValueTask<Response<Terminal>> NewTerminal(Terminal terminal) => new Response<Terminal>(await Post<Terminal>("terminal", terminal));

        public async ValueTask<Response<Trigger>> NewTrigger(Trigger trigger) => new Response<Trigger>(await Post<Trigger>("trigger", trigger));
        
        public async ValueTask<Response<Variable>> NewVariable(Variable variable) => new Response<Variable>(await Post<Variable>("variable", variable));

        /// <summary>
        /// Delete(controller, id) sends DELETE to api/v1/apptoken/{id}. No response body is read;
        /// an HTTP error surfaces as a Flurl exception.
        /// </summary>
        public async ValueTask Remove(AppToken appToken) => await Delete("apptoken", appToken.Id);

        public async ValueTask Remove(Endpoint endpoint) => await Delete("endpoint", endpoint.Id);

        public async ValueTask Remove(ExecutionEnvironment item) => await Delete("environment", item.Id);

        public async ValueTask Remove(Identity item) => await Delete("identity", item.Id);

        public async ValueTask RemoveSchedule(Schedule item) => await Delete("schedule", item.Id);
        
        public async ValueTask RemoveScript(Script item) => await Delete("script", item.Id);

        public async ValueTask Remove(Trigger item) => await Delete("trigger", item.Id);

        /// <summary>
        /// The anonymous object's property name becomes the query key, so the DELETE goes to
        /// variable/{id} with a removeSecret query parameter set from the flag.
        /// </summary>
        public async ValueTask RemoveVariable(Variable item, bool removeSecret) => await Delete("variable", item.Id, new { removeSecret });

        /// <summary>
        /// Picks the Put overload that puts the id in the path. The whole item is the body, and the
        /// reply is deserialized back into the same type.
        /// </summary>
        public async ValueTask<Response<Computer>> UpdateComputer(Computer item) => new Response<Computer>(await Put("computer", item.Id, item));

        public async ValueTask<Response<ExecutionEnvironment>> UpdateEnvironment(ExecutionEnvironment item) => new Response<ExecutionEnvironment>(await Put("environment", item.Id, item));

        /// <summary>
        /// Uses the Put overload with no id segment, so the request goes to api/v1/identity and the
        /// id travels only inside the body.
        /// </summary>
        public async ValueTask<Response<Identity>> UpdateIdentity(Identity item) => new Response<Identity>(await Put("identity", item));

        public async ValueTask<Response<JobFeedback>> UpdateJobFeedback(JobFeedback item) => new Response<JobFeedback>(await Put("jobFeedback", item.Id, item));
        
        /// <summary>
        /// Like UpdateIdentity, this sends the script to the bare script route, with no id in the
        /// path.
        /// </summary>
        public async ValueTask<Response<Script>> UpdateScript(Script item) => new Response<Script>(await Put("script", item));

        /// <summary>
        /// Like GetSettings, the PUT reply is an array, and only its first element is kept; an
        /// empty array makes First throw.
        /// </summary>
        public async ValueTask<Response<Settings>> UpdateSettings(Settings item) => new Response<Settings>((await _url.AppendPathSegments("api", "v1", "settings").MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).PutJsonAsync(item).ReceiveJson<Settings[]>()).First());

        public async ValueTask<Response<Tag>> UpdateTag(Tag item) => new Response<Tag>(await Put("tag", item.Id, item));

        public async ValueTask<Response<Trigger>> UpdateTrigger(Trigger item) => new Response<Trigger>(await Put("trigger", item.Id, item));
        
        public async ValueTask<Response<Variable>> UpdateVariable(Variable item) => new Response<Variable>(await Put("variable", item.Id, item));

        /// <summary>
        /// StartDashboard and StopDashboard share the dashboard/{id}/status resource. A PUT with an
        /// empty object here, and a DELETE in StopDashboard. Neither reads a response body.
        /// </summary>
        public async ValueTask StartDashboard(Dashboard item) => await _url.AppendPathSegments("api", "v1", "dashboard", item.Id, "status").MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).PutJsonAsync(new object());

        /// <summary>
        /// POSTs the terminal definition to terminal/instance and returns the instance the server
        /// describes in its reply.
        /// </summary>
        public async ValueTask<Response<TerminalInstance>> StartTerminalInstance(Terminal item) => new Response<TerminalInstance>(await _url.AppendPathSegments("api", "v1", "terminal", "instance").MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).PostJsonAsync(item).ReceiveJson<TerminalInstance>());

        public async ValueTask StopDashboard(Dashboard item) => await _url.AppendPathSegments("api", "v1", "dashboard", item.Id, "status").MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).DeleteAsync();

        public async ValueTask StopJob(Job item) => await Delete("job", item.Id);

        public async ValueTask StopTerminalInstance(TerminalInstance item) => await _url.AppendPathSegments("api", "v1", "terminal", "instance", item.Id).MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).DeleteAsync();

        /// <summary>
        /// Chooses between two requests. A non-empty File syncs only that file, and any other value
        /// syncs the whole configuration with an optional reset flag.
        /// </summary>
        public async ValueTask SyncConfiguration(SyncRequest request)
        {
            if (request.File.IsNotNullOrEmpty())
            {
                // The file name becomes the last path segment of configuration/{file}, sent as a
                // PUT with a "{}" payload.
                await _url.AppendPathSegments("api", "v1", "configuration", request.File).MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).PutJsonAsync("{}");
            }
            else
            {
                // With NullValueHandling.Remove, the reset query parameter is left out entirely
                // when request.Reset is null, instead of being sent empty.
                await _url.AppendPathSegments("api", "v1", "configuration").SetQueryParam("reset", request.Reset, NullValueHandling.Remove).MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).PostJsonAsync("{}");
            }
        }
        /// <summary>
        /// The Post helper still deserializes the server reply, but this method discards it and
        /// returns nothing.
        /// </summary>
        public async ValueTask SetCacheItem(CacheItem cacheItem) => await Post<CacheItem>("cache", cacheItem);

        public ValueTask SetModules(Modules modules) => throw new NotImplementedException();

        /// <summary>
        /// A bool is never null, so the broadcast query parameter is always present on the
        /// component/{id}/sync PUT.
        /// </summary>
        public async ValueTask SyncComponent(StringRequest id, bool broadcast) => await _url.AppendPathSegments("api", "v1", "component", id.Value, "sync").SetQueryParam("broadcast", broadcast, NullValueHandling.Remove).MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).PutJsonAsync("{}");

        /// <summary>
        /// Shared POST helper: appends api/v1/{controller}, sends the item as JSON and deserializes
        /// the reply as the same type T.
        /// </summary>
        private async Task<T> Post<T>(string controller, T item) => await _url.AppendPathSegments("api", "v1", controller).MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).PostJsonAsync(item).ReceiveJson<T>();
        
        /// <summary>
        /// Adds one fixed segment after the controller, as in Post("Dashboard", "Page", page),
        /// which targets api/v1/Dashboard/Page.
        /// </summary>
        private async Task<T> Post<T>(string controller, string path, T item) => await _url.AppendPathSegments("api", "v1", controller, path).MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).PostJsonAsync(item).ReceiveJson<T>();

        /// <summary>
        /// A string second argument, such as "secret" in UpdateSecretVariable, binds to this
        /// overload rather than to the long-id one, giving api/v1/variable/secret.
        /// </summary>
        private async Task<T> Put<T>(string controller, string path, T item) => await _url.AppendPathSegments("api", "v1", controller, path).MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).PutJsonAsync(item).ReceiveJson<T>();
        
        /// <summary>
        /// The id is appended as its own segment, so updating tag 12 sends PUT api/v1/tag/12 with
        /// the tag as body.
        /// </summary>
        private async Task<T> Put<T>(string controller, long id, T item) => await _url.AppendPathSegments("api", "v1", controller, id).MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).PutJsonAsync(item).ReceiveJson<T>();
        
        /// <summary>
        /// No id in the path; the server receives the item at the bare controller route.
        /// </summary>
        private async Task<T> Put<T>(string controller, T item) => await _url.AppendPathSegments("api", "v1", controller).MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).PutJsonAsync(item).ReceiveJson<T>();

        /// <summary>
        /// All list reads without a sub-path end here, reading the reply as a JSON array of T.
        /// </summary>
        private async Task<IEnumerable<T>> Get<T>(string controller) => await _url.AppendPathSegments("api", "v1", controller).MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).GetAsync().ReceiveJson<IEnumerable<T>>();

        /// <summary>
        /// List read under controller/path, for example Endpoint/Doc or eventhub/connections.
        /// </summary>
        private async Task<IEnumerable<T>> GetAll<T>(string controller, string path) => await _url.AppendPathSegments("api", "v1", controller, path).MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).GetAsync().ReceiveJson<IEnumerable<T>>();

        /// <summary>
        /// Returns the reply body as raw text, with no JSON parsing; GetServerInformation uses it
        /// for version strings.
        /// </summary>
        private async Task<string> Get(string controller) => await _url.AppendPathSegments("api", "v1", controller).MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).GetAsync().ReceiveString();

        /// <summary>
        /// The id is typed object, so both LongRequest and StringRequest values pass through this
        /// single overload and are appended as text.
        /// </summary>
        private async Task<T> Get<T>(string controller, object id) => await _url.AppendPathSegments("api", "v1", controller, id).MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).GetAsync().ReceiveJson<T>();

        /// <summary>
        /// Builds controller/path/id in that order, so documentation id 3 is read from
        /// api/v1/Endpoint/Doc/3.
        /// </summary>
        private async Task<T> Get<T>(string controller, string path, object id) => await _url.AppendPathSegments("api", "v1", controller, path, id).MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).GetAsync().ReceiveJson<T>();

        /// <summary>
        /// Plain DELETE of controller/{id}; the response body is ignored.
        /// </summary>
        private async Task Delete(string controller, long id) => await _url.AppendPathSegments("api", "v1", controller, id).MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).DeleteAsync();

        /// <summary>
        /// DELETE of controller/path/{id}, used for endpoint documentation.
        /// </summary>
        private async Task Delete(string controller, string path, long id) => await _url.AppendPathSegments("api", "v1", controller, path, id).MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).DeleteAsync();

        /// <summary>
        /// Each property of queryParams becomes a query parameter after the id segment, and
        /// null-valued ones are dropped.
        /// </summary>
        private async Task Delete(string controller, long id, object queryParams) => await _url.AppendPathSegments("api", "v1", controller, id).SetQueryParams(queryParams, NullValueHandling.Remove).MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).DeleteAsync();

        public ValueTask<InvokeScriptResponse> RetryJob(Job job)
        {
            throw new NotImplementedException();
        }

        public Task StartAsync()
        {
            throw new NotImplementedException();
        }

        public Task StopAsync()
        {
            throw new NotImplementedException();
        }

        public ValueTask<PSUBreakpoint> BreakpointHitAsync(PSUBreakpoint breakpoint)
        {
            throw new NotImplementedException();
        }

        public ValueTask UpdateBreakpointAync(PSUBreakpoint breakpoint)
        {
            throw new NotImplementedException();
        }

        public ValueTask<Response<SecretResponse>> GetSecret(SecretRequest request)
        {
            throw new NotImplementedException();
        }

        public ValueTask SetAgentInformation(AgentInformation agentInformation)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The view model's ToQueryParameters output becomes query parameters, with nulls removed.
        /// The JSON reply is deserialized straight into a new view model, not into the one passed
        /// in.
        /// </summary>
        public async ValueTask<UniversalAutomation.ViewModels.JobPagedViewModel> GetJobs(UniversalAutomation.ViewModels.JobPagedViewModel viewModel) => await _url.AppendPathSegments("api", "v1", "job").MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).SetQueryParams(viewModel.ToQueryParameters(), NullValueHandling.Remove).GetJsonAsync<UniversalAutomation.ViewModels.JobPagedViewModel>();

        /// <summary>
        /// Same paging scheme as GetJobs, scoped to identity/{viewModel.Identity}/job.
        /// </summary>
        public async ValueTask<UniversalAutomation.ViewModels.JobPagedViewModel> GetJobsByIdentity(UniversalAutomation.ViewModels.JobPagedViewModel viewModel) => await _url.AppendPathSegments("api", "v1", "identity", viewModel.Identity, "job").MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).SetQueryParams(viewModel.ToQueryParameters(), NullValueHandling.Remove).GetJsonAsync<UniversalAutomation.ViewModels.JobPagedViewModel>();

        /// <summary>
        /// Same paging scheme, scoped to script/{viewModel.Script}/job.
        /// </summary>
        public async ValueTask<UniversalAutomation.ViewModels.JobPagedViewModel> GetJobsByScript(UniversalAutomation.ViewModels.JobPagedViewModel viewModel) => await _url.AppendPathSegments("api", "v1", "script", viewModel.Script, "job").MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).SetQueryParams(viewModel.ToQueryParameters(), NullValueHandling.Remove).GetJsonAsync<UniversalAutomation.ViewModels.JobPagedViewModel>();

        public ValueTask Log(AgentLogMessage message)
        {
            throw new NotImplementedException();
        }

        public async ValueTask<Response<SystemEvent>> NewSystemEvent(SystemEvent systemEvent) => new Response<SystemEvent>(await Post<SystemEvent>("systemEvent", systemEvent));

        public async ValueTask<Response<FileAssociation>> NewFileAssociation(FileAssociation fileAssociation) => new Response<FileAssociation>(await Post<FileAssociation>("FileAssociation", fileAssociation));

        /// <summary>
        /// Makes two requests in sequence, version and then version/build. Both raw text replies go
        /// into the result; if either request fails, no result is built.
        /// </summary>
        public async ValueTask<Response<ServerInformation>> GetServerInformation() => new Response<ServerInformation>(new ServerInformation() { Version = await Get("version"), BuildVersion = await Get("version/build") });

        public async ValueTask RemoveDashboard(Dashboard item) => await Delete("dashboard", item.Id);

        /// <summary>
        /// "variable/secret" is passed as the controller, so the list is read from
        /// api/v1/variable/secret.
        /// </summary>
        public async ValueTask<Response<IEnumerable<Variable>>> ImportSecrets() => new Response<IEnumerable<Variable>>(await Get<Variable>("variable/secret"));

        public async ValueTask<Response<Translation>> NewTranslation(Translation translation)
        {
            // Type inference picks Post<Translation>(controller, item), and the parameter is
            // overwritten with the server's copy before wrapping.
            translation = await Post("translation", translation);
            return new Response<Translation>(translation);
        }

        public ValueTask<Response<string>> GetTranslation(TranslationRequest request)
        {
            throw new NotImplementedException();
        }

        public ValueTask ClearCachedClaims()
        {
            throw new NotImplementedException();
        }

        public ValueTask<Response<PSUFile>> GetFile(StringRequest fileId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Pages are posted to Dashboard/Page through the two-segment Post overload.
        /// </summary>
        public async ValueTask<Response<DashboardPage>> NewDashboardPage(DashboardPage dashboardPage) => new Response<DashboardPage>(await Post<DashboardPage>("Dashboard", "Page", dashboardPage));

        public ValueTask<Response<ExecutionEnvironment>> GetEnvironmentByName(StringRequest name)
        {
            throw new NotImplementedException();
        }

        public ValueTask<Response<EnvironmentConfig>> GetEnvironmentConfig(ExecutionEnvironment environment)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Endpoint documentation lives under Endpoint/Doc for create, read by id, delete and list
        /// alike.
        /// </summary>
        public async ValueTask<Response<EndpointDocumentation>> NewEndpointDocumentation(EndpointDocumentation endpointDocumentation) => new Response<EndpointDocumentation>(await Post<EndpointDocumentation>("Endpoint", "Doc", endpointDocumentation));

        public async ValueTask<Response<EndpointDocumentation>> GetEndpointDocumentationById(LongRequest id) => new Response<EndpointDocumentation>(await Get<EndpointDocumentation>("Endpoint", "Doc", id.Value));

        public async ValueTask RemoveEndpointDocumentation(EndpointDocumentation endpoint) => await Delete("Endpoint", "Doc", endpoint.Id);

        public async ValueTask<IEnumerable<EndpointDocumentation>> GetEndpointDocumentation() => await GetAll<EndpointDocumentation>("Endpoint", "Doc");

        /// <summary>
        /// Reads one job and turns a 404 reply into ObjectNotFoundException. Any other HTTP failure
        /// propagates unchanged.
        /// </summary>
        public async ValueTask<Response<Job>> GetJob(JobIdRequest id)
        {
            try
            {
                // Whatever GetId returns is appended as the last segment of job/{id}.
                return new Response<Job>(await Get<Job>("job", id.GetId()));
            }
            catch (FlurlHttpException exc)
            {
                // Flurl throws FlurlHttpException for non-success status codes, so the status is
                // checked here to single out NotFound.
                if (exc.Call.Response.StatusCode == (int)System.Net.HttpStatusCode.NotFound)
                {
                    throw new ObjectNotFoundException();
                }

                // A bare throw rethrows the original exception with its stack trace intact.
                throw;
            }
        }

        public async ValueTask<IEnumerable<JobFeedback>> GetJobFeedback(JobIdRequest jobId) => await _url.AppendPathSegments("api", "v1", "job", jobId.GetId(), "feedback").MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).GetAsync().ReceiveJson<IEnumerable<JobFeedback>>();

        /// <summary>
        /// Adds format=json as a query parameter, the false meaning the value is not already
        /// encoded, so that the log can be read with ReceiveJson.
        /// </summary>
        public async ValueTask<Response<JobLog>> GetJobLog(JobIdRequest jobId) => new Response<JobLog>(await _url.AppendPathSegments("api", "v1", "job", jobId.GetId(), "log").SetQueryParam("format", "json", false, NullValueHandling.Remove).MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).GetAsync().ReceiveJson<JobLog>());

        public async ValueTask<IEnumerable<JobParameter>> GetJobParameter(JobIdRequest jobId) => await _url.AppendPathSegments("api", "v1", "job", jobId.GetId(), "parameter").MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).GetAsync().ReceiveJson<IEnumerable<JobParameter>>();

        public async ValueTask<IEnumerable<JobPipelineOutput>> GetJobPipelineOutput(JobIdRequest jobId) => await _url.AppendPathSegments("api", "v1", "job", jobId.GetId(), "pipelineoutput").MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).GetAsync().ReceiveJson<IEnumerable<JobPipelineOutput>>();

        public async ValueTask RemoveLicense(License license) => await Delete("License", license.Id);

        public ValueTask<Response<Module>> ImportModule(Module module)
        {
            throw new NotImplementedException();
        }
        
        /// <summary>
        /// The configuration file watcher is one resource, configuration/filewatcher: DELETE
        /// suspends it here and PUT in ResumeFileWatcher resumes it.
        /// </summary>
        public async ValueTask SuspendFileWatcher() => await _url.AppendPathSegments("api", "v1", "configuration", "filewatcher").MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).DeleteAsync();

        public async ValueTask ResumeFileWatcher() => await _url.AppendPathSegments("api", "v1", "configuration", "filewatcher").MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).PutJsonAsync("{}");

        public async ValueTask RemoveSystemEvent(SystemEvent item) => await Delete("systemEvent", item.Id);

        public async ValueTask<Response<IEnumerable<SystemEvent>>> GetSystemEvents() => new Response<IEnumerable<SystemEvent>>(await Get<SystemEvent>("systemEvent"));

        /// <summary>
        /// The string "secret" selects the controller/path Put overload, so this sends a PUT to
        /// variable/secret with no id segment.
        /// </summary>
        public async ValueTask<Response<Variable>> UpdateSecretVariable(Variable item) => new Response<Variable>(await Put("variable", "secret", item));

        /// <summary>
        /// Sends an event over a SignalR connection made earlier by ConnectEventHubCommand and
        /// keyed by hub name. It returns an explanatory message instead of throwing when no
        /// connection matches.
        /// </summary>
        public async ValueTask<Response<string>> SendWebSocketEvent(WebsocketEvent websocketEvent)
        {
            await Task.CompletedTask;

            // Keys are compared ignoring case, and the stored key itself is returned. Indexing
            // with it below therefore works whatever comparer the dictionary uses.
            var connectionKey = ConnectEventHubCommand._connections.Keys.FirstOrDefault(m => m.EqualsIgnoreCase(websocketEvent.Group));

            if (connectionKey == null)
            {
                // A missing connection is reported as a normal Response carrying this text, not as
                // an exception.
                return new Response<string>("No connection found. Use Connect-PSUEventHub to connect to an event hub.");
            }

            var connection = ConnectEventHubCommand._connections[connectionKey];

            // With no target connection id, the event goes only to the group; with one, the server
            // is called and its answer is awaited.
            if (websocketEvent.ConnectionId.IsNullOrEmpty())
            {
                // SendAsync returns once the message is sent and does not wait for the server
                // method's result, so an empty string is returned.
                await connection.SendAsync("send", websocketEvent.Group, websocketEvent.Data);
                return new Response<string>(string.Empty);
            }
            else
            {
                // InvokeAsync waits for the hub method "invoke" to complete and returns its string
                // result to the caller.
                var result = await connection.InvokeAsync<string>("invoke", websocketEvent.ConnectionId, websocketEvent.Group, websocketEvent.Data);
                return new Response<string>(result);
            }
        }

        /// <summary>
        /// Reads the connection list from api/v1/eventhub/connections through the two-segment
        /// GetAll helper.
        /// </summary>
        public async ValueTask<IEnumerable<EventHubConnection>> GetEventHubConnection() => await GetAll<EventHubConnection>("eventhub","connections");

        public async ValueTask RemoveRole(Role item) => await Delete("role", item.Id);

        public async ValueTask RemoveTag(Tag item) => await Delete("tag", item.Id);

        public ValueTask RemoveCacheItem(StringRequest id)
        {
            throw new NotImplementedException();
        }

        public ValueTask<Response<string>> ResourceRequest(ResourceRequest resourceRequest)
        {
            throw new NotImplementedException();
        }

        public async ValueTask<IEnumerable<PublishedFolder>> GetPublishedFolders() => await Get<PublishedFolder>("publishedFolder");

        /// <summary>
        /// Paged jobs for one schedule come from job/schedule/{ScheduleId}, a different shape from
        /// the identity and script variants.
        /// </summary>
        public async ValueTask<UniversalAutomation.ViewModels.JobPagedViewModel> GetJobsBySchedule(UniversalAutomation.ViewModels.JobPagedViewModel viewModel) => await _url.AppendPathSegments("api", "v1", "job", "schedule", viewModel.ScheduleId).MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).SetQueryParams(viewModel.ToQueryParameters(), NullValueHandling.Remove).GetJsonAsync<UniversalAutomation.ViewModels.JobPagedViewModel>();

        /// <summary>
        /// Computer groups use the api/v2/platform/computer-group route, built inline because every
        /// helper hard-codes api/v1.
        /// </summary>
        public async ValueTask<IEnumerable<ComputerGroup>> GetComputerGroups() => await _url.AppendPathSegments("api", "v2", "platform", "computer-group").MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).GetAsync().ReceiveJson<IEnumerable<ComputerGroup>>();

        public async ValueTask<Response<ComputerGroup>> GetComputerGroup(LongRequest id) => new Response<ComputerGroup>(await _url.AppendPathSegments("api", "v2", "platform", "computer-group", id.Value).MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).GetAsync().ReceiveJson<ComputerGroup>());

        public async ValueTask<Response<ComputerGroup>> NewComputerGroup(ComputerGroup computerGroup) => new Response<ComputerGroup>(await _url.AppendPathSegments("api", "v2", "platform", "computer-group").MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).PostJsonAsync(computerGroup).ReceiveJson<ComputerGroup>());
        
        public async ValueTask RemoveComputerGroup(ComputerGroup item) => await _url.AppendPathSegments("api", "v2", "platform", "computer-group", item.Id).MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).DeleteAsync();

        /// <summary>
        /// The group is PUT to the collection route with no id in the path, unlike
        /// RemoveComputerGroup, which appends item.Id.
        /// </summary>
        public async ValueTask<Response<ComputerGroup>> UpdateComputerGroup(ComputerGroup item) => new Response<ComputerGroup>(await _url.AppendPathSegments("api", "v2", "platform", "computer-group").MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).PutJsonAsync(item).ReceiveJson<ComputerGroup>());

        /// <summary>
        /// The id is turned into a string before being appended, giving endpoint/{id} with the
        /// endpoint as body.
        /// </summary>
        public async ValueTask<Response<Endpoint>> UpdateEndpoint(Endpoint item) => new Response<Endpoint>(await _url.AppendPathSegments("api", "v1", "endpoint", item.Id.ToString()).MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).PutJsonAsync(item).ReceiveJson<Endpoint>());

        public ValueTask ClearCache()
        {
            throw new NotImplementedException();
        }

        public ValueTask SendNotification(Notification notification)
        {
            throw new NotImplementedException();
        }

        public ValueTask<IEnumerable<DashboardPage>> GetDashboardPages()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Logging targets are created at logging/target through the two-segment Post overload.
        /// </summary>
        public async ValueTask<Response<LoggingTarget>> NewLoggingTarget(LoggingTarget loggingTarget) => new Response<LoggingTarget>(await Post<LoggingTarget>("logging", "target", loggingTarget));

        /// <summary>
        /// The schedule id is appended to the path through the long-id Put overload, and the
        /// server's reply is returned.
        /// </summary>
        public async ValueTask<Response<Schedule>> UpdateSchedule(Schedule schedule) => new Response<Schedule>(await Put("schedule", schedule.Id, schedule));
    }
}
