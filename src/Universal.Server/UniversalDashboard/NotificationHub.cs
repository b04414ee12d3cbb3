/*
 * Tracks SignalR connections. NotificationHub records each admin console connection as a
 * UserSession row on connect and stamps its disconnect time on close, matching rows by connection
 * id. TerminalHub binds one connection to one terminal instance. Connect stores the terminal id in
 * the per-connection Context.Items, and Disconnect, Invoke and OnDisconnectedAsync read it back to
 * find the instance for the terminal manager. Disconnect and Invoke index and cast that item
 * directly, so a successful Connect must come first.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using PowerShellUniversal;
using Microsoft.AspNetCore.Authorization;
using System.Security.Claims;
using UniversalAutomation;

namespace UniversalDashboard
{
    [Authorize]
    public class NotificationHub : Hub
    {
        private readonly ILogger _logger;

        private readonly IDatabase _database;
        private readonly INodeNameService _nodeNameService;

        public NotificationHub(ILogger<NotificationHub> logger, IDatabase database, INodeNameService nodeNameService)
        {
            _logger = logger;
            _database = database;
            _nodeNameService = nodeNameService;
        }

        public override async Task OnConnectedAsync()
        {
            // A user without a name is recorded as "Anonymous"; the computer name comes from the
            // node name service.
            _database.UserSessions.Insert(new PowerShellUniversal.UserSession
            {
                ConnectedTime = DateTime.UtcNow,
                ConnectionId = Context.ConnectionId,
                Source = "Admin Console",
                UserAgent = Context.GetHttpContext().Request.Headers["User-Agent"].ToString(),
                UserName = Context.User.Identity.Name ?? "Anonymous",
                ComputerName = _nodeNameService.GetNodeName(),
                IpAddress = Context.GetHttpContext().Connection.RemoteIpAddress.ToString()
            });

            await Task.FromResult(0);
        }

        public override async Task OnDisconnectedAsync(Exception exception)
        {
            await Task.CompletedTask;
            // The session is matched by connection id; without a matching row, nothing is updated.
            var session = _database.UserSessions.Where(m => m.ConnectionId == Context.ConnectionId).FirstOrDefault();

            if (session != null)
            {
                session.DisconnectedTime = DateTime.UtcNow;
                _database.UserSessions.Update(session);
            }
        }
    }

    [Authorize]
    public class TerminalHub : Hub
    {
        private readonly  IDatabase _database;
        private readonly ILogger _logger;
        private readonly ITerminalManager _terminalManager;

        private readonly IIdentityService _identityService;


        public TerminalHub(IDatabase database, ILogger<TerminalHub> logger, ITerminalManager terminalManager, IIdentityService identityService)
        {
            _database = database;
            _logger = logger;
            _terminalManager = terminalManager;
            _identityService = identityService;
        }

        public async Task<string> Connect(long id)
        {
            // Identity is loaded eagerly because the owner check below compares its Id.
            var instance = _database.TerminalInstances.Include(m => m.Identity).Where(m => m.Id == id).FirstOrDefault();

            if (instance == null)
            {
                return "Not Found!";
            }

            instance.Status = TerminalStatus.Connected;
            _database.Update(instance);
            var identity = await _identityService.GetIdentityAsync();

            // Only the identity that owns the terminal instance may attach to it; other callers
            // get "Not Authorized!" and no terminal id is stored.
            if (instance.Identity.Id != identity.Id)
            {
                return "Not Authorized!";
            }

            Context.Items.Add("terminalId", instance.Id);

            return "success";
        }

        public void Disconnect()
        {
            var terminalId = (long)Context.Items["terminalId"];
            var instance = _database.TerminalInstances.Where(m => m.Id == terminalId).FirstOrDefault();

           // An explicit Disconnect stops the terminal, while a dropped connection only idles it
           // in OnDisconnectedAsync.
           _terminalManager.Stop(instance);
        }

        public override async Task OnDisconnectedAsync(Exception exception)
        {
            await Task.CompletedTask;

            // Nothing is idled if Connect never succeeded on this connection, because the key is
            // then missing.
            if (!Context.Items.TryGetValue("terminalId", out var terminalIdValue))
            {
                return;
            }

            var terminalId = (long)terminalIdValue;
            var instance = _database.TerminalInstances.Where(m => m.Id == terminalId).FirstOrDefault();

            _terminalManager.Idle(instance);
        }

        public async Task<string> Invoke(string command)
        {
            var terminalId = (long)Context.Items["terminalId"];
            var instance = _database.TerminalInstances.Where(m => m.Id == terminalId).FirstOrDefault();
            // The command is run on the connection's bound instance, and the manager's string
            // result goes back to the caller.
            return await _terminalManager.ExecuteCommandAsync(instance, command);
        }
    }
}
