/*
 * Exercises the audio, video and image stores against a fresh temporary folder for each test
 * instance. The constructor creates the folder and Dispose deletes it recursively, so each test
 * starts empty and leaves nothing behind. The tests check the URL forms under the virtual hosts,
 * persistence across a new store instance, the rules for chunked video uploads, and image reads
 * checked against a digest.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Belratec.Windows;
using Xunit;

namespace Belratec.Windows.Tests;

public sealed class StoreTests : IDisposable
{
    /// <summary>
    /// A GUID in the name keeps separate test instances from sharing a folder.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "belratec-" + Guid.NewGuid().ToString("N"));

    public StoreTests() => Directory.CreateDirectory(folder);

    public void Dispose() => Directory.Delete(folder, recursive: true);

    /// <summary>
    /// Source files for imports are written straight into the test folder, outside the store's own
    /// subfolder.
    /// </summary>
    private string MakeFile(string fileName, byte[] bytes)
    {
        var path = Path.Combine(folder, fileName);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public void AudioImportIsFoundByItsSavedNameAfterARestart()
    {
        var storeFolder = Path.Combine(folder, "audio");
        var store = new WindowsAudioStore(storeFolder);
        var url = store.ImportFile(MakeFile("take.mp3", new byte[] { 1, 2, 3 }), "Escala de dó");

        Assert.StartsWith("https://saved-audio.belratec.local/", url);
        Assert.Equal(url, store.GetUrl("Escala de dó"));
        // The last URL segment is the name of the stored file inside the store folder.
        Assert.True(File.Exists(Path.Combine(storeFolder, url.Split('/')[^1])));
        // A new store over the same folder models a restart and must still find the name saved by
        // the first one.
        Assert.Equal(url, new WindowsAudioStore(storeFolder).GetUrl("Escala de dó"));
    }

    [Fact]
    public void AudioRefusesOtherFormatsAndUnknownNames()
    {
        var store = new WindowsAudioStore(Path.Combine(folder, "audio"));
        // A .txt file is refused with InvalidDataException, and the failed import registers no
        // name, so the lookup yields no URL.
        Assert.Throws<InvalidDataException>(() => store.ImportFile(MakeFile("notes.txt", new byte[] { 1 }), "Notas"));
        Assert.Equal("", store.GetUrl("Notas"));
    }

    [Fact]
    public void VideoUploadedInChunksIsListedRenamedServedAndDeleted()
    {
        var store = new WindowsVideoStore(Path.Combine(folder, "videos"));
        // A total of 5 bytes is declared up front; the chunks at offsets 0 and 3 supply 3 and then
        // 2 bytes, filling it exactly.
        var token = store.BeginVideo("Aula 1", "video/mp4", 5);
        Assert.True(store.AppendVideo(token, 0, Convert.ToBase64String(new byte[] { 1, 2, 3 })));
        Assert.True(store.AppendVideo(token, 3, Convert.ToBase64String(new byte[] { 4, 5 })));
        var id = JsonDocument.Parse(store.FinishVideo(token, 1500)).RootElement.GetProperty("Id").GetString()!;

        var listed = JsonDocument.Parse(store.ListVideos()).RootElement;
        Assert.Equal("Aula 1", listed[0].GetProperty("Name").GetString());
        Assert.Equal(5, listed[0].GetProperty("Size").GetInt64());
        Assert.True(store.RenameVideo(id, "Aula 2"));
        Assert.Equal("Aula 2", JsonDocument.Parse(store.ListVideos()).RootElement[0].GetProperty("Name").GetString());
        // The URL and GetPath both resolve by id, and the file holds the appended bytes in order.
        Assert.Equal($"https://videos.belratec.local/{id}.mp4", store.GetUrl(id));
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, File.ReadAllBytes(store.GetPath(id)!));
        Assert.True(store.DeleteVideo(id));
        Assert.Equal("[]", store.ListVideos());
        Assert.Equal("", store.GetUrl(id));
    }

    [Fact]
    public void VideoRefusesOutOfOrderChunksASecondUploadOtherTypesAndShortFiles()
    {
        var store = new WindowsVideoStore(Path.Combine(folder, "videos"));
        // video/avi is refused with an empty token; webm is accepted, and while that upload is
        // open a second BeginVideo is refused.
        Assert.Equal("", store.BeginVideo("Aula", "video/avi", 5));
        var token = store.BeginVideo("Aula", "video/webm", 5);
        Assert.Equal("", store.BeginVideo("Outra", "video/mp4", 5));
        // Offset 1 is rejected because nothing has been written yet, so the next chunk must start
        // at the current length, 0.
        Assert.False(store.AppendVideo(token, 1, Convert.ToBase64String(new byte[] { 1 })));
        Assert.True(store.AppendVideo(token, 0, Convert.ToBase64String(new byte[] { 1, 2 })));
        // Only 2 of the 5 declared bytes arrived, so finishing fails and nothing is listed.
        Assert.Equal("", store.FinishVideo(token, 0));
        Assert.Equal("[]", store.ListVideos());
    }

    [Fact]
    public void ImageIsReadOnlyWhenItsBytesMatchTheDigestInItsUrl()
    {
        var storeFolder = Path.Combine(folder, "photos");
        var store = new WindowsImageStore(storeFolder);
        var bytes = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 7 };
        var digest = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        // The file is named by the lowercase hex SHA-256 of its content, the same form as the
        // digest in the URL.
        var path = Path.Combine(storeFolder, digest + ".png");
        File.WriteAllBytes(path, bytes);

        var read = JsonDocument.Parse(store.ReadPlannerJroImage($"https://photos.belratec.local/{digest}.png")).RootElement;
        Assert.True(read.GetProperty("ok").GetBoolean());
        Assert.Equal("image/png", read.GetProperty("mime").GetString());
        Assert.Equal(bytes, Convert.FromBase64String(read.GetProperty("base64").GetString()!));

        // A URL on another host is refused even though the file exists.
        Assert.Equal("{\"ok\":false}", store.ReadPlannerJroImage($"https://photos.example/{digest}.png"));
        // Overwriting the content breaks the match with the digest, so the same URL now fails.
        File.WriteAllBytes(path, Encoding.ASCII.GetBytes("tampered"));
        Assert.Equal("{\"ok\":false}", store.ReadPlannerJroImage($"https://photos.belratec.local/{digest}.png"));
    }
}
