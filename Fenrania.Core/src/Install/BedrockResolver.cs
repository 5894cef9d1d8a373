/*
 * Looks up the latest Bedrock server download URL through a swappable source, reporting through an
 * optional status callback and returning null instead of throwing when the lookup fails.
 */
using Fenrania.Core.Update.Bedrock;

namespace Fenrania.Core.Install;

public class BedrockResolver
{
    private readonly IBedrockSource _source;

    /// <remarks>Defaults to Mojang's download page.</remarks>
    public BedrockResolver(IBedrockSource? source = null)
        => _source = source ?? new MojangBedrockSource();

    public async Task<string?> ResolveDownloadUrlAsync(Action<string>? status = null)
    {
        try
        {
            // Runs the synchronous lookup on the thread pool so the awaiting caller is not blocked
            // while it works.
            var latest = await Task.Run(_source.GetLatest);
            status?.Invoke($"Bedrock resolver: latest is {latest.Version}.");
            return latest.DownloadUrl;
        }
        catch (Exception ex)
        {
            status?.Invoke($"Bedrock resolver couldn't reach minecraft.net ({ex.Message}).");
            return null;
        }
    }
}
