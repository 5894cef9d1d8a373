using Fenrania.Core.Migration;
using Fenrania.Core.Models;

namespace Fenrania.Core.App;

/// <summary>What <see cref="AppController.Consolidate"/> did: the move's report, and the entry registered when a folder was moved in.</summary>
public record ImportResult(ConsolidationReport Report, ServerEntry? Registered);
