/*
 * Pushes hotkey changes and page requests to every connected desktop client over SignalR, and
 * turns client reports of an opened file, a protocol link or a pressed hotkey into script jobs. A
 * client that connects receives all stored hotkeys one at a time, through the same "hotkeyAdded"
 * message used for later additions. Each of the three handlers looks up a matching database record
 * and builds a JobContext from that record's script, environment and credential. It adds the
 * record and the caller's input serialized with PSSerializer, appends the record's own parameters,
 * and passes the context to InvokeScript.
 */
using Microsoft.AspNetCore.SignalR;

namespace PowerShellUniversal;

/// <summary>
/// These extensions let server code that holds only an IHubContext broadcast to all clients. The
/// message names must match the ones the desktop client listens for.
/// </summary>
public static class DesktopHubExtensions
{
    public static async Task HotkeyAdded(this IHubContext<DesktopHub> hub, HotKey hotkey)
    {
        await hub.Clients.All.SendAsync("hotkeyAdded", hotkey);
    }

    public static async Task ClearHotkeys(this IHubContext<DesktopHub> hub)
    {
        await hub.Clients.All.SendAsync("clearHotkeys");
    }

    public static async Task HotkeyRemoved(this IHubContext<DesktopHub> hub, HotKey hotkey)
    {
        await hub.Clients.All.SendAsync("hotkeyRemoved", hotkey);
    }
    public static async Task ShowPage(this IHubContext<DesktopHub> hub, string url)
    {
        await hub.Clients.All.SendAsync("showPage", url);
    }
}

public class DesktopHub : Hub
{
    private readonly IDatabase _database;
    private readonly IClient _universalClient;

    public DesktopHub(IDatabase database, IClient universalClient)
    {
        _database = database;
        _universalClient = universalClient;
    }

    /// <summary>
    /// Sends the existing hotkeys only to the caller, so a newly joined client catches up without
    /// other clients receiving duplicates.
    /// </summary>
    public override async Task OnConnectedAsync()
    {
        foreach (var hotKey in _database.HotKeys.Get())
        {
            await Clients.Caller.SendAsync("hotkeyAdded", hotKey);
        }
    }

    /// <summary>
    /// Matching is by file extension, ignoring case: for "C:\docs\Report.CSV", FileInfo gives
    /// ".CSV", which matches an association stored as ".csv". Only the first match is used, and
    /// with no match nothing runs.
    /// </summary>
    public void FileAssociation(string file)
    {
        var info = new FileInfo(file);
        var assoc = _database.FileAssociations.Where(m => m.Extension.Equals(info.Extension, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
        if(assoc == null)
        {
            return;
        }

        // The two built-in parameters, "FileAssociation" and "File", come first, and the
        // association's own parameters are appended after them. The appended values are copied as
        // stored rather than passed through PSSerializer.
        var context = new JobContext
        {
            Roles = new[] { "Administrator"},
                ScriptFullPath = assoc.Script,
                Environment = assoc.Environment,
                Credential = assoc.Credential,
                ParentJobId = -1,
                JobParameters = new List<JobParameter> {
                new JobParameter {
                    Name = "FileAssociation", Value = System.Management.Automation.PSSerializer.Serialize(assoc), Type = typeof(FileAssociation).Name
                        } ,
                        new JobParameter {
                    Name = "File", Value = System.Management.Automation.PSSerializer.Serialize(file), Type = typeof(string).Name
                        }
                }
        };

        foreach (var p in assoc.Parameters)
        {
            context.JobParameters.Add(new JobParameter
            {
                Name = p.Name,
                    Value = p.Value,
                    Type = p.Type
            });
        }

        _universalClient.InvokeScript(context);
    }

    /// <summary>
    /// The protocol name is compared ignoring case. The argument is passed on unparsed as
    /// "ProtocolUri", and with no matching handler the method returns without running anything.
    /// </summary>
    public void ProtocolHandler(string protocol, string protocolArg)
    {
        var assoc = _database.ProtocolHandlers.Where(m => m.Protocol.Equals(protocol, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
        if (assoc == null)
        {
            return;
        }

        var context = new JobContext
        {
            Roles = new[] { "Administrator"},
                ScriptFullPath = assoc.Script,
                Environment = assoc.Environment,
                Credential = assoc.Credential,
                ParentJobId = -1,
                JobParameters = new List<JobParameter> {
                new JobParameter {
                    Name = "ProtocolHandler", Value = System.Management.Automation.PSSerializer.Serialize(assoc), Type = typeof(ProtocolHandler).Name
                        } ,
                        new JobParameter {
                    Name = "ProtocolUri", Value = System.Management.Automation.PSSerializer.Serialize(protocolArg), Type = typeof(string).Name
                        }
                }
        };

        foreach (var p in assoc.Parameters)
        {
            context.JobParameters.Add(new JobParameter
            {
                Name = p.Name,
                    Value = p.Value,
                    Type = p.Type
            });
        }

        _universalClient.InvokeScript(context);
    }



    /// <summary>
    /// Looks up the hotkey by id and runs its script with the serialized hotkey as the only
    /// built-in parameter, followed by the hotkey's own parameters.
    /// </summary>
    public void HotKeyInvoked(long id)
    {
        var hotKey = _database.HotKeys.Get(id);
        var context = new JobContext
        {
            Roles = new[] { "Administrator"},
                ScriptFullPath = hotKey.Script,
                Environment = hotKey.Environment,
                Credential = hotKey.Credential,
                ParentJobId = -1,
                JobParameters = new List<JobParameter> {
                new JobParameter {
                    Name = "HotKey", Value = System.Management.Automation.PSSerializer.Serialize(hotKey), Type = typeof(HotKey).Name
                        }
                }
        };

        foreach (var p in hotKey.Parameters)
        {
            context.JobParameters.Add(new JobParameter
            {
                Name = p.Name,
                    Value = p.Value,
                    Type = p.Type
            });
        }

        _universalClient.InvokeScript(context);
    }
}
