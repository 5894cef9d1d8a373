using System.Text.Json;
using Fenrania.Core.Storage;

namespace Fenrania.Core.Console;

/// <summary>The API tokens a server's own game hands out for its HTTP console, one per server id, kept in
/// <c>console-tokens.json</c> in the data folder so they survive a restart of the app.</summary>
public sealed class ConsoleTokenStore
{
    private readonly string _path;
    private readonly object _gate = new();

    public ConsoleTokenStore(string dataDir) => _path = Path.Combine(dataDir, "console-tokens.json");

    public bool Has(string id) => !string.IsNullOrEmpty(Read(id));

    public string? Read(string id)
    {
        lock (_gate) return Load().TryGetValue(id, out var token) ? token : null;
    }

    public void Set(string id, string token)
    {
        lock (_gate)
        {
            var all = Load();
            all[id] = token?.Trim() ?? "";
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(all));
        }
    }

    private Dictionary<string, string> Load() =>
        File.Exists(_path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path)) ?? new()
            : new();
}
