/*
 * Receives a backup file from a COM caller in base64 chunks, writes it to a temporary file, and
 * then asks the user where to save it. A session calls BeginScoreBackup, then AppendScoreBackup
 * with consecutive offsets, and ends with FinishScoreBackup or AbortScoreBackup. Every call after
 * Begin must carry the token Begin returned, and only one session can be open at a time. Finish
 * clears the session at once and passes the temporary file to a save dialog on the window's
 * dispatcher, which reports saved, cancelled or error through the completed callback.
 */
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Win32;

namespace Belratec.Windows;

[ComVisible(true)]
[ClassInterface(ClassInterfaceType.AutoDual)]
public sealed class WindowsScoreBackupSave
{
    private const long MaxBytes = 1073741824L;
    private const int MaxChunk = 196608;
    private readonly string directory;
    private readonly Window owner;
    private readonly Action<string, string> completed;
    private string? token;
    private string? path;
    private string? name;
    private long expected;
    private long written;

    public WindowsScoreBackupSave(string directory, Window owner, Action<string, string> completed)
    {
        this.directory = directory;
        this.owner = owner;
        this.completed = completed;
        Directory.CreateDirectory(directory);
        // Temporary files older than a day are deleted, and an error on any single file is
        // ignored.
        foreach (var file in Directory.EnumerateFiles(directory, "*.tmp"))
            try { if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-1)) File.Delete(file); } catch { }
    }

    public string BeginScoreBackup(string suggestedName, long size)
    {
        // A second Begin while a session is open returns an empty string and leaves the open
        // session in place.
        if (token is not null || size < 1 || size > MaxBytes) return "";
        try
        {
            // Invalid file-name characters become underscores; for example, "a/b" becomes "a_b"
            // and then "a_b.juninbackup".
            var safeName = string.Concat((suggestedName ?? "").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim();
            if (safeName.Length == 0) safeName = "Belratec-backup";
            if (safeName.Length > 120) safeName = safeName[..120];
            if (!safeName.EndsWith(".juninbackup", StringComparison.OrdinalIgnoreCase)) safeName += ".juninbackup";
            path = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
            using (File.Create(path)) { }
            name = safeName;
            expected = size;
            written = 0;
            token = Guid.NewGuid().ToString("N");
            return token;
        }
        catch
        {
            Clear(deleteFile: true);
            return "";
        }
    }

    public bool AppendScoreBackup(string receivedToken, long offset, string encoded)
    {
        // The offset must equal the bytes already written, so chunks must arrive in order with no
        // gaps or repeats. Also, 262,144 base64 characters decode to at most 196,608 bytes, which
        // is the MaxChunk limit.
        if (token is null || token != receivedToken || path is null || offset != written || encoded is null || encoded.Length > 262144) return false;
        try
        {
            var bytes = Convert.FromBase64String(encoded);
            if (bytes.Length < 1 || bytes.Length > MaxChunk || written + bytes.Length > expected) return false;
            using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.None);
            stream.Write(bytes);
            written += bytes.Length;
            return true;
        }
        catch { return false; }
    }

    public bool FinishScoreBackup(string receivedToken)
    {
        // Both the byte counter and the actual file length must equal the declared size before the
        // dialog is shown.
        if (token is null || token != receivedToken || path is null || written != expected || new FileInfo(path).Length != expected) return false;
        var currentPath = path;
        var currentName = name!;
        // The session is cleared without deleting the file; from here the dispatcher callback owns
        // the file and deletes it in its finally block.
        Clear(deleteFile: false);
        owner.Dispatcher.BeginInvoke(() =>
        {
            var status = "error";
            string? destination = null;
            try
            {
                var dialog = new SaveFileDialog
                {
                    Title = "Salvar backup Belratec",
                    FileName = currentName,
                    DefaultExt = ".juninbackup",
                    Filter = "Backup Belratec (*.juninbackup)|*.juninbackup",
                    AddExtension = true,
                    OverwritePrompt = true
                };
                if (dialog.ShowDialog(owner) != true)
                    status = "cancelled";
                else
                {
                    // Copying to a uniquely named sibling file and then moving it over the chosen
                    // name stops a partial copy from replacing an existing file.
                    destination = dialog.FileName + ".part-" + Guid.NewGuid().ToString("N");
                    File.Copy(currentPath, destination);
                    File.Move(destination, dialog.FileName, overwrite: true);
                    status = "saved";
                }
            }
            catch { status = "error"; }
            finally
            {
                try { File.Delete(currentPath); } catch { }
                if (destination is not null) try { File.Delete(destination); } catch { }
            }
            completed(receivedToken, status);
        });
        return true;
    }

    public void AbortScoreBackup(string receivedToken)
    {
        if (token == receivedToken) Clear(deleteFile: true);
    }

    private void Clear(bool deleteFile = true)
    {
        if (deleteFile && path is not null) { try { File.Delete(path); } catch { } }
        token = null;
        path = null;
        name = null;
        expected = 0;
        written = 0;
    }
}
