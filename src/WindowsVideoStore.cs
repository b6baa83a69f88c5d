/*
 * Keeps recorded videos in one directory and exposes them through COM with an auto-dual interface.
 * One upload runs at a time. BeginVideo issues a token and an empty .part staging file,
 * AppendVideo adds base64 chunks strictly in order, and FinishVideo moves the file to id plus
 * extension and writes an id.json metadata file. AbortVideo discards the upload instead. The
 * token, staging path, name, extension and byte counters are the state these calls share. Later
 * calls find a video by id through Read. Most public methods report failure with "", false or
 * null.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;
namespace Belratec.Windows;
[ComVisible(true),ClassInterface(ClassInterfaceType.AutoDual)]
public sealed class WindowsVideoStore
{
    /// <summary>
    /// Upper limit for one video, 2 GiB.
    /// </summary>
    private const long MaxBytes=2147483648L;
    private readonly string directory;
    private string? token,staging,name,extension;
    private long expected,written;
    public WindowsVideoStore(string directory)
    {
        this.directory=directory;
        Directory.CreateDirectory(directory);
        foreach(var stale in Directory.EnumerateFiles(directory,"*.part"))
        {
            // Removes staging files untouched for over a day; errors are ignored so one locked
            // file does not stop construction.
            try{if(File.GetLastWriteTimeUtc(stale)<DateTime.UtcNow.AddDays(-1))File.Delete(stale);}catch{}
        }
    }
    private static string CleanName(string? value)
    {
        // Strips control and invalid file-name characters; an empty result becomes "BELRATEC", and
        // longer names are cut to 100 characters.
        var clean=new string((value??"").Where(c=>!char.IsControl(c)&&!Path.GetInvalidFileNameChars().Contains(c)).ToArray()).Trim();
        return clean.Length==0?"BELRATEC":clean[..Math.Min(clean.Length,100)];
    }
    /// <summary>
    /// Requires the 32-hex-digit form, so an id holds no separators and combined paths stay within
    /// the directory.
    /// </summary>
    private static bool ValidId(string value)=>Guid.TryParseExact(value,"N",out _);
    private string VideoPath(string id,string ext)=>Path.Combine(directory,id+ext);
    private string MetaPath(string id)=>Path.Combine(directory,id+".json");
    public string BeginVideo(string? suggestedName,string mime,long size)
    {
        // A non-null token means another upload is open. A size of 0 means the length is unknown,
        // and the expected total is then not enforced.
        if(token!=null||size<0||size>MaxBytes||mime is not ("video/mp4" or "video/webm"))return "";
        try
        {
            token=Guid.NewGuid().ToString("N");staging=Path.Combine(directory,token+".part");
            File.Create(staging).Dispose();expected=size;written=0;name=CleanName(suggestedName);
            extension=mime=="video/mp4"?".mp4":".webm";return token;
        }catch{AbortVideo(token??"");return "";}
    }
    public bool AppendVideo(string receivedToken,long offset,string encoded)
    {
        // The offset must equal the bytes written so far, so chunks arrive in order with no gaps
        // or repeats. 262144 base64 characters decode to at most 196608 bytes, the 192 KiB chunk
        // cap.
        if(token!=receivedToken||staging==null||offset!=written||encoded==null||encoded.Length>262144)return false;
        try
        {
            var chunk=Convert.FromBase64String(encoded);
            // A rejected chunk leaves the upload open and the counter unchanged, so the same
            // offset can be sent again.
            if(chunk.Length<1||chunk.Length>192*1024||written+chunk.Length>MaxBytes||(expected>0&&written+chunk.Length>expected))return false;
            using var stream=new FileStream(staging,FileMode.Append,FileAccess.Write,FileShare.None);
            stream.Write(chunk);written+=chunk.Length;return true;
        }catch{return false;}
    }
    public string FinishVideo(string receivedToken,long durationMs)
    {
        // Also compares the staging file's real length with the counter.
        if(token!=receivedToken||staging==null||extension==null||name==null||written<1||(expected>0&&written!=expected||new FileInfo(staging).Length!=written))return "";
        var id=token;var destination=VideoPath(id,extension);
        try
        {
            // The video is moved before its metadata is written. If a later step fails, the catch
            // deletes the moved file.
            File.Move(staging,destination);
            var item=new VideoItem(id,name,extension,written,Math.Max(0,durationMs),DateTimeOffset.UtcNow);
            File.WriteAllText(MetaPath(id),JsonSerializer.Serialize(item));
            // Clear frees the single upload slot before the item is returned as JSON.
            Clear();return JsonSerializer.Serialize(item);
        }catch{try{File.Delete(destination);}catch{}AbortVideo(receivedToken);return "";}
    }
    public void AbortVideo(string receivedToken)
    {
        // A token that does not match is ignored, so only the current upload can be aborted.
        if(token!=receivedToken)return;
        try{if(staging!=null)File.Delete(staging);}catch{}
        Clear();
    }
    private void Clear(){token=staging=name=extension=null;expected=written=0;}
    public string ListVideos()
    {
        var items=new List<VideoItem>();
        // Metadata files that fail to parse or validate are skipped silently. Results are ordered
        // newest first.
        foreach(var meta in Directory.EnumerateFiles(directory,"*.json"))
        {
            try
            {
                var item=JsonSerializer.Deserialize<VideoItem>(File.ReadAllText(meta));
                if(item!=null&&ValidId(item.Id)&&item.Extension is ".mp4" or ".webm"&&File.Exists(VideoPath(item.Id,item.Extension)))items.Add(item);
            }catch{}
        }
        return JsonSerializer.Serialize(items.OrderByDescending(item=>item.CreatedAt));
    }
    public bool RenameVideo(string id,string? newName)
    {
        var item=Read(id);if(item==null)return false;
        // Only the Name in the metadata changes; the file on disk keeps its id-based name.
        try{File.WriteAllText(MetaPath(id),JsonSerializer.Serialize(item with{Name=CleanName(newName)}));return true;}catch{return false;}
    }
    public bool DeleteVideo(string id)
    {
        var item=Read(id);if(item==null)return false;
        try{File.Delete(VideoPath(id,item.Extension));File.Delete(MetaPath(id));return true;}catch{return false;}
    }
    public string? GetPath(string id){var item=Read(id);return item==null?null:VideoPath(item.Id,item.Extension);}
    /// <summary>
    /// Builds a link on a fixed virtual host from the id and extension; unknown ids give "".
    /// </summary>
    public string GetUrl(string id){var item=Read(id);return item==null?"":"https://videos.belratec.local/"+item.Id+item.Extension;}
    public bool SaveCopy(string id,System.Windows.Window owner)
    {
        var item=Read(id);if(item==null)return false;
        var dialog=new SaveFileDialog
        {
            Title="Compartilhar vídeo Belratec",FileName=item.Name+item.Extension,
            DefaultExt=item.Extension,Filter=item.Extension==".mp4"?"Vídeo MP4 (*.mp4)|*.mp4":"Vídeo WebM (*.webm)|*.webm",
            AddExtension=true,OverwritePrompt=true
        };
        // Cancelling the dialog returns false. The copy overwrites because the dialog has already
        // asked about overwriting.
        if(dialog.ShowDialog(owner)!=true)return false;
        try{File.Copy(VideoPath(item.Id,item.Extension),dialog.FileName,true);return true;}catch{return false;}
    }
    private VideoItem? Read(string id)
    {
        if(!ValidId(id))return null;
        try
        {
            var item=JsonSerializer.Deserialize<VideoItem>(File.ReadAllText(MetaPath(id)));
            // The Id in the metadata must match the requested id, and the video file must exist.
            return item!=null&&item.Id==id&&item.Extension is ".mp4" or ".webm"&&File.Exists(VideoPath(id,item.Extension))?item:null;
        }catch{return null;}
    }
    public sealed record VideoItem(string Id,string Name,string Extension,long Size,long DurationMs,DateTimeOffset CreatedAt);
}
