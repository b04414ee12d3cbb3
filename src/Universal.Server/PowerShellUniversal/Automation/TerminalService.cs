/*
 * Exposes terminal start, stop and command execution to authorized callers that hold execute
 * permission on automation terminals. Every method first resolves the caller's identity and throws
 * UnauthorizedAccessException when there is none. Starting passes that identity to the terminal
 * manager. Stopping and executing reload the instance from the database by Id and require its
 * stored owner to match the caller before delegating to the manager.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;

namespace PowerShellUniversal.Automation
{
    [Authorize]
    [Service(typeof(ITerminalService), ServiceLifetime.Transient, true)]
    public class TerminalService : ITerminalService
    {
        private readonly ITerminalManager _manager;
        private readonly UniversalAutomation.IIdentityService _identityService;
        private readonly IDatabase _database;

        public TerminalService(ITerminalManager manager, UniversalAutomation.IIdentityService identityService, IDatabase database)
        {
            _manager = manager;
            _identityService = identityService;
            _database = database;
        }

        [Permission("automation.terminals", "execute")]
        public async ValueTask<TerminalInstance> StartTerminalInstanceAsync(Terminal terminal)
        {
            var identity = await _identityService.GetIdentityAsync()
                ?? throw new UnauthorizedAccessException("Unable to determine user identity.");
            return await _manager.StartAsync(terminal, identity);
        }

        [Permission("automation.terminals", "execute")]
        public async ValueTask StopTerminalInstanceAsync(TerminalInstance instance)
        {
            var identity = await _identityService.GetIdentityAsync()
                ?? throw new UnauthorizedAccessException("Unable to determine user identity.");
            // The instance is re-read by Id with its Identity included, rather than trusting the
            // one passed in, so the ownership check uses the stored owner. An unknown Id throws
            // InvalidOperationException.
            var dbInstance = _database.GetTable<TerminalInstance>().Include(m => m.Identity).FirstOrDefault(m => m.Id == instance.Id)
                ?? throw new InvalidOperationException("Terminal instance not found.");

            if (dbInstance.Identity?.Id != identity.Id)
                throw new UnauthorizedAccessException("User does not have permission to stop this terminal instance.");

            _manager.Stop(dbInstance);
        }

        [Permission("automation.terminals", "execute")]
        public async ValueTask<StringRequest> ExecuteCommandAsync(TerminalCommand command)
        {
            var identity = await _identityService.GetIdentityAsync()
                ?? throw new UnauthorizedAccessException("Unable to determine user identity.");
            // The same ownership rule as stopping applies: only the owner recorded in the database
            // may run commands on the instance.
            var instance = _database.GetTable<TerminalInstance>().Include(m => m.Identity).FirstOrDefault(m => m.Id == command.Terminal.Id)
                ?? throw new InvalidOperationException("Terminal instance not found.");

            if (instance.Identity?.Id != identity.Id)
                throw new UnauthorizedAccessException("User does not have permission to execute commands on this terminal instance.");

            return (StringRequest)await _manager.ExecuteCommandAsync(instance, command.Command);
        }
    }
}
