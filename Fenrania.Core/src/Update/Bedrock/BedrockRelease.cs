namespace Fenrania.Core.Update.Bedrock;

/// <summary>One published Bedrock dedicated-server build and where its zip is downloaded from.</summary>
public sealed record BedrockRelease(string Version, string DownloadUrl);

/// <summary>Where Bedrock releases come from: the latest one, and the download of a release's zip to a file.</summary>
public interface IBedrockSource
{
    BedrockRelease GetLatest();
    void Download(BedrockRelease release, string destZipPath);
}
