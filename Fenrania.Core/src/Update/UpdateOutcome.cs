namespace Fenrania.Core.Update;

/// <summary>How an install, update or verify ended; <see cref="NewVersion"/> is the build now installed, when known.</summary>
public sealed record UpdateOutcome(bool Succeeded, string Message, string? NewVersion);
