/*
 * Fetches a small JSON update manifest over HTTP and decides whether a newer build is offered.
 * CheckAsync caps the manifest at 8 KiB, first by the declared Content-Length and then while
 * streaming, and hands the bytes to Parse. Parse returns an update only when the manifest version
 * is above the compiled-in current version. It throws if the download link is not an absolute
 * HTTPS path ending in .exe on the fixed update host. Network, status and size problems reach the
 * caller as exceptions.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
namespace Belratec.Windows;
internal static class WindowsUpdateService
{
    internal const string FeedUrl="https://updates.example/downloads/app/windows/latest.json";
    internal static readonly Version CurrentVersion=new(2,1,6);
    private const int MaxManifestBytes=8*1024;
    internal sealed record AvailableUpdate(Version Version,Uri DownloadUrl);
    internal static async Task<AvailableUpdate?> CheckAsync()
    {
        using var client=new HttpClient{Timeout=TimeSpan.FromSeconds(8)};
        using var response=await client.GetAsync(FeedUrl,HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        // A missing Content-Length makes this lifted comparison false, so the streaming loop below
        // is the check that always applies.
        if(response.Content.Headers.ContentLength>MaxManifestBytes)throw new InvalidDataException("Arquivo de versao muito grande.");
        await using var stream=await response.Content.ReadAsStreamAsync();
        using var memory=new MemoryStream();
        var buffer=new byte[2048];int read;
        // With the 8192-byte cap, four full 2048-byte reads reach exactly 8192; any further byte
        // throws.
        while((read=await stream.ReadAsync(buffer))>0){if(memory.Length+read>MaxManifestBytes)throw new InvalidDataException("Arquivo de versao muito grande.");memory.Write(buffer,0,read);}
        return Parse(memory.ToArray());
    }
    internal static AvailableUpdate? Parse(byte[] json)
    {
        var data=json.AsSpan();
        // Drops a leading UTF-8 byte order mark before the bytes reach the JSON parser.
        if(data.StartsWith(new byte[]{0xEF,0xBB,0xBF}))data=data[3..];
        using var document=JsonDocument.Parse(data.ToArray());
        var root=document.RootElement;
        // A missing, unparseable or not-newer version means no update rather than an error. For
        // example, "2.1.6" returns null and "2.1.7" returns an update.
        if(!root.TryGetProperty("version",out var versionElement)||!Version.TryParse(versionElement.GetString(),out var version)||version<=CurrentVersion)return null;
        // Once the version is newer, a bad link is treated as an error, not as no update.
        if(!root.TryGetProperty("downloadUrl",out var downloadElement)||!Uri.TryCreate(downloadElement.GetString(),UriKind.Absolute,out var downloadUrl)||downloadUrl.Scheme!=Uri.UriSchemeHttps||!downloadUrl.Host.Equals("updates.example",StringComparison.OrdinalIgnoreCase)||!downloadUrl.AbsolutePath.EndsWith(".exe",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Endereco da atualizacao invalido.");
        return new AvailableUpdate(version,downloadUrl);
    }
}
