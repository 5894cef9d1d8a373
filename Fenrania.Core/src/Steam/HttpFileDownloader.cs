/*
 * Downloads a URL's body synchronously into a file, creating the target folder first.
 */
using System.IO;
using System.Net.Http;

namespace Fenrania.Core.Steam
{
    public class HttpFileDownloader : IFileDownloader
    {
        public void DownloadTo(string url, string destFile)
        {
            // destFile must include a directory part. File.Create overwrites any existing file.
            Directory.CreateDirectory(Path.GetDirectoryName(destFile)!);
            using HttpClient http = new HttpClient();
            using Stream src = http.GetStreamAsync(url).GetAwaiter().GetResult();
            using FileStream dst = File.Create(destFile);
            src.CopyTo(dst);
        }
    }
}
