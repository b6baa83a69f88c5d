/*
 * Stores JPEG and PNG images in one directory, each named by the SHA-256 hex digest of its bytes,
 * and hands back private photo URLs that ReadPlannerJroImage later turns into base64 JSON.
 * StorePlannerJroImage accepts base64 from a caller, and ImportFile reads a file from disk and
 * re-encodes it as JPEG when it is over the size or dimension limits. Both paths pass their bytes
 * through ValidateImage and then Store. The read path hashes the file again, so its content must
 * still match its name. The COM-facing methods report every failure as {"ok":false} instead of
 * throwing.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Belratec.Windows;

[ComVisible(true)]
[ClassInterface(ClassInterfaceType.AutoDual)]
public sealed class WindowsImageStore
{
    /// <summary>
    /// Captures the 64-character lowercase digest and the extension, and accepts nothing else, so
    /// only a bare digest file name ever reaches Path.Combine.
    /// </summary>
    private static readonly Regex PrivateUri = new(
        @"^https://photos\.belratec\.local/([a-f0-9]{64})\.(jpg|png)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private const int MaxImageBytes = 2 * 1024 * 1024;
    private const int MaxSourceBytes = 20 * 1024 * 1024;
    private const int MaxDimension = 1600;
    private readonly string directory;

    public WindowsImageStore(string directory)
    {
        this.directory = directory;
        Directory.CreateDirectory(directory);
    }

    public string ReadPlannerJroImage(string? uri)
    {
        try
        {
            var match = PrivateUri.Match(uri ?? "");
            if (!match.Success) return "{\"ok\":false}";
            var fileName = match.Groups[1].Value + "." + match.Groups[2].Value;
            var path = Path.Combine(directory, fileName);
            var info = new FileInfo(path);
            if (!info.Exists || info.Length > MaxImageBytes) return "{\"ok\":false}";
            var bytes = File.ReadAllBytes(path);
            // The contents are hashed again, so a file changed after it was stored no longer
            // matches its name and is refused.
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), match.Groups[1].Value, StringComparison.Ordinal)) return "{\"ok\":false}";
            return JsonSerializer.Serialize(new { ok = true, mime = match.Groups[2].Value == "png" ? "image/png" : "image/jpeg", base64 = Convert.ToBase64String(bytes) });
        }
        catch { return "{\"ok\":false}"; }
    }

    public string StorePlannerJroImage(string? mime, string? base64)
    {
        try
        {
            // 2,796,204 is 4 × ceil(2,097,152 / 3), the longest base64 text that can decode to
            // MaxImageBytes, so oversized input is rejected before it is decoded.
            if (base64 is null || base64.Length > 2_796_204) return "{\"ok\":false}";
            var bytes = Convert.FromBase64String(base64);
            if (bytes.Length > MaxImageBytes || !ValidateImage(bytes, mime)) return "{\"ok\":false}";
            return JsonSerializer.Serialize(new { ok = true, url = Store(bytes, mime) });
        }
        catch { return "{\"ok\":false}"; }
    }

    internal (string url, string name) ImportFile(string path)
    {
        var source = new FileInfo(path);
        if (!source.Exists || source.Length > MaxSourceBytes)
            throw new InvalidDataException("Imagem muito grande.");
        var originalBytes = File.ReadAllBytes(path);
        using var stream = new MemoryStream(originalBytes);
        var frame = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        if (frame.PixelWidth < 1 || frame.PixelHeight < 1)
            throw new InvalidDataException("Imagem inválida.");
        // Any extension other than .png is treated as JPEG; ValidateImage then checks the
        // signature, so a mislabelled file fails here and falls through to re-encoding.
        var mime = Path.GetExtension(path).ToLowerInvariant() == ".png" ? "image/png" : "image/jpeg";
        if (originalBytes.Length <= MaxImageBytes && frame.PixelWidth <= MaxDimension && frame.PixelHeight <= MaxDimension &&
            ValidateImage(originalBytes, mime))
            return (Store(originalBytes, mime), source.Name);
        // Tries longest sides of 1600, 1400, 1200, 1000 and 800, each at JPEG quality 85, 70 and
        // 55, and returns the first result that fits. For example, a 4000×3000 photo is first
        // scaled by 0.4 to 1600×1200.
        for (var max = MaxDimension; max >= 800; max -= 200)
        {
            // The scale is capped at 1.0, so an image that is already small is only recompressed
            // and never enlarged.
            var scale = Math.Min(1.0, max / (double)Math.Max(frame.PixelWidth, frame.PixelHeight));
            var scaled = scale < 1.0
                ? new TransformedBitmap(frame, new ScaleTransform(scale, scale))
                : (BitmapSource)frame;
            foreach (var quality in new[] { 85, 70, 55 })
            {
                var encoder = new JpegBitmapEncoder { QualityLevel = quality };
                encoder.Frames.Add(BitmapFrame.Create(scaled));
                using var encoded = new MemoryStream();
                encoder.Save(encoded);
                var bytes = encoded.ToArray();
                if (bytes.Length <= MaxImageBytes && ValidateImage(bytes, "image/jpeg"))
                    return (Store(bytes, "image/jpeg"), source.Name);
            }
        }
        throw new InvalidDataException("Não foi possível reduzir a imagem aos limites do JRO.");
    }

    private string Store(byte[] bytes, string? mime)
    {
        var digest = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        var extension = mime == "image/png" ? "png" : "jpg";
        var name = digest + "." + extension;
        var path = Path.Combine(directory, name);
        // Identical bytes hash to the same name, so an existing file is kept and the same URL is
        // returned.
        if (!File.Exists(path)) File.WriteAllBytes(path, bytes);
        return "https://photos.belratec.local/" + name;
    }

    private static bool ValidateImage(byte[] bytes, string? mime)
    {
        // Rejects a MIME string other than JPEG or PNG, a missing PNG signature or JPEG
        // start-of-image marker, and anything WPF cannot decode or whose sides fall outside 1 to
        // MaxDimension.
        if (mime is not ("image/jpeg" or "image/png")) return false;
        if (bytes.Length < 8 || bytes.Length > MaxImageBytes) return false;
        if (mime == "image/png" && !bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })) return false;
        if (mime == "image/jpeg" && (bytes[0] != 0xFF || bytes[1] != 0xD8)) return false;
        try
        {
            using var stream = new MemoryStream(bytes);
            var frame = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            return frame.PixelWidth is > 0 and <= MaxDimension && frame.PixelHeight is > 0 and <= MaxDimension;
        }
        catch { return false; }
    }
}
