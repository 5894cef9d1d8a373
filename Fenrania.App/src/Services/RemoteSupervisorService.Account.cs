using Fenrania.Core.Account;
using Fenrania.Core.App;

namespace Fenrania.App.Services;

public sealed partial class RemoteSupervisorService
{
    /// <summary>As Composition builds it: the account's gate rules remote starts, platform.json names the relay.</summary>
    public RemoteSupervisorService(AppController controller, HostingSupervisor supervisor, EventLog events,
        AccountService account, PlatformConfig pc, string appData)
        : this(controller, supervisor, events, account.Gate, pc.RelayUrl, appData) { }
}
