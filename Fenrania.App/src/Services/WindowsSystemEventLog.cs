using System.Diagnostics.Eventing.Reader;
using Fenrania.Core.Lifecycle;

namespace Fenrania.App.Services;

/// <summary>Reads boot, shutdown and crash records from the Windows System event log.</summary>
public sealed class WindowsSystemEventLog : IHostEventLog
{
    // The ids HostSignalMap gives a meaning to; the rest of the System log is skipped by the query itself.
    private const string Ids = "EventID=41 or EventID=6008 or EventID=1074 or EventID=6006 or EventID=6005 or EventID=12";

    public IReadOnlyList<HostLogEntry> Query(DateTime sinceUtc)
    {
        var since = sinceUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
        var query = new EventLogQuery("System", PathType.LogName,
            $"*[System[({Ids}) and TimeCreated[@SystemTime>='{since}']]]");
        var entries = new List<HostLogEntry>();
        using var reader = new EventLogReader(query);
        for (var record = reader.ReadEvent(); record is not null; record = reader.ReadEvent())
        {
            using (record)
            {
                if (record.TimeCreated is { } at && HostSignalMap.From(record.Id, record.ProviderName) is { } signal)
                    entries.Add(new HostLogEntry(at.ToUniversalTime(), signal));
            }
        }
        return entries;
    }
}
