/*
 * Hosts the app's web page in a WebView2 control and connects it to the Windows-side stores. On
 * load it creates a browser environment under the per-user data folder and builds the audio,
 * image, video, backup and reminder objects. It maps four virtual hosts to folders and exposes
 * five host objects to script. Page messages are parsed on the dispatcher and routed by their
 * "type" to file dialogs or stores, with answers posted back as JSON through Post. After the first
 * completed navigation it checks once for an update and offers to open the download.
 */
using System.Diagnostics;
using System.Media;
using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;

namespace Belratec.Windows;

/// <summary>
/// The window whose whole content is the web view: it creates the Windows-side classes once,
/// serves their folders and the page, and carries the page's messages to them.
/// </summary>
internal sealed class MainWindow : Window
{
    /// <summary>
    /// All persistent data lives under this per-user folder, including the WebView2 profile and the
    /// store folders.
    /// </summary>
    private static readonly string DataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belratec");
    /// <summary>
    /// CoreWebView2 exists only after OnLoaded has awaited EnsureCoreWebView2Async, so Post and the
    /// message handlers depend on that step having finished.
    /// </summary>
    private readonly WebView2 webView = new();
    /// <summary>
    /// These stay null until OnLoaded assigns them; page messages can only arrive after OnLoaded
    /// has navigated, and by then they are set.
    /// </summary>
    private WindowsAudioStore? audio;
    private WindowsImageStore? images;
    private WindowsVideoStore? videos;
    private WindowsReminders? reminders;

    internal MainWindow()
    {
        Title = "Belratec Música";
        Width = 1100;
        Height = 760;
        Content = webView;
        Loaded += OnLoaded;
        // The ?. covers a window that is closed before OnLoaded has created the reminders.
        Closed += (_, _) => reminders?.Dispose();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Passing a user data folder keeps the browser profile under DataFolder.
        var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(DataFolder, "WebView2"));
        await webView.EnsureCoreWebView2Async(environment);
        var core = webView.CoreWebView2;
        var audioFolder = Path.Combine(DataFolder, "audio");
        var photosFolder = Path.Combine(DataFolder, "photos");
        var videosFolder = Path.Combine(DataFolder, "videos");
        // The stores must exist before the host objects that hand them to the page are registered.
        audio = new WindowsAudioStore(audioFolder);
        images = new WindowsImageStore(photosFolder);
        videos = new WindowsVideoStore(videosFolder);
        // The backup object reports progress through this callback, which posts a scoreBackup
        // message carrying the token and status it receives.
        var scoreBackup = new WindowsScoreBackupSave(Path.Combine(DataFolder, "backup"), this,
            (token, status) => Post(new { type = "scoreBackup", token, status }));
        reminders = new WindowsReminders(DataFolder, Notify);
        // The page is served from the web folder beside the executable; the other three hosts let
        // the page load saved media by https URLs, the same prefixes the stores return.
        Map(core, "app.belratec.local", Path.Combine(AppContext.BaseDirectory, "web"));
        Map(core, "saved-audio.belratec.local", audioFolder);
        Map(core, "photos.belratec.local", photosFolder);
        Map(core, "videos.belratec.local", videosFolder);
        // Each host object is reachable from page script under the given name.
        core.AddHostObjectToScript("audio", audio);
        core.AddHostObjectToScript("images", images);
        core.AddHostObjectToScript("videos", videos);
        core.AddHostObjectToScript("scoreBackup", scoreBackup);
        core.AddHostObjectToScript("startup", new WindowsStartupSettings());
        // Dialogs may not open inside a WebView2 event handler, so each message is handled after
        // the handler has returned.
        core.WebMessageReceived += (_, args) =>
        {
            // The JSON is read inside the event handler, before the deferred call runs.
            var json = args.WebMessageAsJson;
            Dispatcher.InvokeAsync(() => HandleMessage(json));
        };
        core.NavigationCompleted += OnPageLoaded;
        core.Navigate("https://app.belratec.local/index.html");
    }

    private static void Map(CoreWebView2 core, string host, string folder) =>
        core.SetVirtualHostNameToFolderMapping(host, folder, CoreWebView2HostResourceAccessKind.Allow);

    /// <summary>
    /// A message with an unknown type falls through the switch and gets no answer; malformed JSON
    /// or a missing "type" makes Parse or GetProperty throw.
    /// </summary>
    private void HandleMessage(string json)
    {
        using var document = JsonDocument.Parse(json);
        var message = document.RootElement;
        switch (message.GetProperty("type").GetString())
        {
            case "reminders":
                // A refused payload leaves the previous reminders active, and the page gets no
                // answer.
                try { reminders!.Apply(message.GetProperty("payload").GetRawText()); }
                catch (Exception) { }
                break;
            case "importAudio":
                // The name is optional; when it is absent, null is passed to ImportFile and echoed
                // back.
                var name = message.TryGetProperty("name", out var rawName) ? rawName.GetString() : null;
                var audioPath = PickFile("Importar áudio",
                    "Áudio (*.mp3;*.m4a;*.aac;*.wav;*.ogg;*.flac;*.webm)|*.mp3;*.m4a;*.aac;*.wav;*.ogg;*.flac;*.webm");
                // Cancelling the dialog sends no reply at all.
                if (audioPath is null) break;
                // Both answers carry the same type and name; a failure puts the exception's
                // message in error in place of url.
                try { Post(new { type = "importAudio", name, url = audio!.ImportFile(audioPath, name) }); }
                catch (Exception error) { Post(new { type = "importAudio", name, error = error.Message }); }
                break;
            case "importImage":
                var imagePath = PickFile("Importar imagem", "Imagem JPEG ou PNG (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png");
                if (imagePath is null) break;
                try
                {
                    var (url, fileName) = images!.ImportFile(imagePath);
                    Post(new { type = "importImage", url, name = fileName });
                }
                catch (Exception error) { Post(new { type = "importImage", error = error.Message }); }
                break;
            case "shareVideo":
                // A missing id becomes an empty string, and SaveCopy's boolean result is posted as
                // ok.
                var id = message.GetProperty("id").GetString() ?? "";
                Post(new { type = "shareVideo", id, ok = videos!.SaveCopy(id, this) });
                break;
        }
    }

    /// <summary>
    /// Returns the chosen file's path, or null when the dialog is cancelled.
    /// </summary>
    private string? PickFile(string title, string filter)
    {
        var dialog = new OpenFileDialog { Title = title, Filter = filter };
        // ShowDialog returns a nullable bool, so only an explicit true counts as a chosen file.
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Answers are serialized anonymous objects, so the JSON property names are the ones written at
    /// each call site, such as type, url and error.
    /// </summary>
    private void Post(object answer) => webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(answer));

    /// <summary>
    /// Reminder callback: restores a minimized window and brings it forward before showing a modal
    /// box, playing a sound only when asked.
    /// </summary>
    private void Notify(string title, string message, bool sound)
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        if (sound) SystemSounds.Exclamation.Play();
        MessageBox.Show(this, message, title);
    }

    private async void OnPageLoaded(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // Unsubscribing first limits the update check to the first completed navigation.
        webView.CoreWebView2.NavigationCompleted -= OnPageLoaded;
        WindowsUpdateService.AvailableUpdate? update;
        // A failed check (no network, a bad feed) is let go without a message.
        try { update = await WindowsUpdateService.CheckAsync(); }
        catch (Exception) { return; }
        // A null result means no newer version is offered.
        if (update is null) return;
        var answer = MessageBox.Show(this,
            $"A versão {update.Version} do Belratec Música está disponível. Deseja baixá-la agora?",
            "Atualização disponível", MessageBoxButton.YesNo, MessageBoxImage.Information);
        // UseShellExecute makes the shell open the download URL.
        if (answer == MessageBoxResult.Yes)
            Process.Start(new ProcessStartInfo(update.DownloadUrl.AbsoluteUri) { UseShellExecute = true });
    }
}
