namespace Fenrania.Core.App;

using Fenrania.Core.Query;

public partial class AppController
{
    /// <summary>Players on a server now, for skip-if-players schedules: 0 when it is stopped, null when its count can't be read.</summary>
    internal async Task<int?> PlayersOnlineAsync(string id)
    {
        if (!IsServerRunning(id)) return 0;
        var entry = Get(id);
        // The server runs on this machine, so loopback reaches its query port.
        var result = await new PlayerCountResolver().ResolveAsync(entry, _catalog.Find(entry.AppId), "127.0.0.1", new UdpQuery(), _http);
        return result.Count?.Current;
    }
}
