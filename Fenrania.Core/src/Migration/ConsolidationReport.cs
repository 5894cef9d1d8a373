namespace Fenrania.Core.Migration;

/// <summary>The outcome of one <see cref="LibraryConsolidator.ImportFromDefaultLayout"/>: where the game went ("" when it did not move), and a warning when not all went well.</summary>
public record ConsolidationReport(string SourceFolder, string MovedTo, bool Success, string? Warning);
