/*
 * Copies accepted audio files into a directory under random names and keeps an index.json that
 * maps each saved name to its stored file, with a COM-visible lookup that turns a saved name into
 * a URL. The constructor loads the index once. ImportFile validates the source, copies it, and
 * rewrites the index through a temporary file before it updates the in-memory map, so a failed
 * index write deletes the copy and leaves both the file and the map unchanged.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Belratec.Windows;

[ComVisible(true)]
[ClassInterface(ClassInterfaceType.AutoDual)]
public sealed class WindowsAudioStore
{
    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".m4a", ".aac", ".wav", ".ogg", ".flac", ".webm"
    };

    private const long MaxBytes = 134217728L;
    private readonly string directory;
    private readonly string indexPath;
    private readonly Dictionary<string, string> files;

    public WindowsAudioStore(string directory)
    {
        this.directory = directory;
        Directory.CreateDirectory(directory);
        indexPath = Path.Combine(directory, "index.json");
        // A missing file or a file holding JSON null yields an empty map, while malformed JSON
        // makes the constructor throw.
        files = File.Exists(indexPath)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(indexPath))
              ?? new(StringComparer.Ordinal)
            : new(StringComparer.Ordinal);
    }

    public string GetUrl(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || !files.TryGetValue(name, out var fileName))
            return "";
        // Only an index entry that is a bare file name, and whose file still exists in the
        // directory, gets a URL; anything else returns an empty string, as an unknown name does.
        if (Path.GetFileName(fileName) != fileName ||
            !File.Exists(Path.Combine(directory, fileName)))
            return "";
        return "https://saved-audio.belratec.local/" + fileName;
    }

    internal string ImportFile(string sourcePath, string? savedName = null)
    {
        var source = new FileInfo(sourcePath);
        if (!source.Exists || source.Length <= 0 || source.Length > MaxBytes)
            throw new InvalidDataException("O áudio deve ter até 128 MB.");
        var extension = source.Extension.ToLowerInvariant();
        if (!Extensions.Contains(extension))
            throw new InvalidDataException("Formato de áudio não aceito.");
        // Importing under a name that is already indexed overwrites that entry and points it at
        // the new copy.
        var name = savedName ?? source.Name;
        if (string.IsNullOrWhiteSpace(name) || name.Length > 255)
            throw new InvalidDataException("Nome de áudio inválido.");
        var fileName = Guid.NewGuid().ToString("N") + extension;
        var destination = Path.Combine(directory, fileName);
        File.Copy(source.FullName, destination);
        try
        {
            // The new index is built on a copy, so the live map changes only after the temporary
            // file has replaced index.json.
            var next = new Dictionary<string, string>(files, StringComparer.Ordinal);
            next[name] = fileName;
            var temporary = indexPath + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(next));
            File.Move(temporary, indexPath, true);
            files[name] = fileName;
            return GetUrl(name);
        }
        catch
        {
            File.Delete(destination);
            throw;
        }
    }
}
