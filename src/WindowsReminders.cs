/*
 * Keeps a weekly list of reminders parsed from JSON, saves the raw payload to reminders.json, and
 * raises notifications from a 15-second dispatcher timer. Apply replaces the whole list and the
 * title in one step. Check scans the time between the previous tick and the current one for due
 * times, and it records delivered keys so that each occurrence fires once. The notify callback
 * receives the title, the message, and whether a sound should play.
 */
using System.Text.Json;

namespace Belratec.Windows;

internal sealed class WindowsReminders : IDisposable
{
    internal sealed record Entry(TimeOnly Time, HashSet<DayOfWeek> Days, string Message, string Alert, string[] Phrases);

    private readonly string filePath;
    private readonly Action<string, string, bool> notify;
    private readonly System.Windows.Threading.DispatcherTimer timer = new()
    {
        Interval = TimeSpan.FromSeconds(15)
    };
    /// <summary>
    /// Keys of occurrences already notified, made from the entry index and the due minute.
    /// </summary>
    private readonly HashSet<string> delivered = new();
    private List<Entry> entries = new();
    private string title = "Belratec Música";
    /// <summary>
    /// Starts at construction time, so reminders that fell due before the app started are not
    /// replayed.
    /// </summary>
    private DateTime lastCheck = DateTime.Now;

    internal WindowsReminders(string folder, Action<string, string, bool> notify)
    {
        Directory.CreateDirectory(folder);
        filePath = Path.Combine(folder, "reminders.json");
        this.notify = notify;
        if (File.Exists(filePath))
        {
            // A corrupt saved file is ignored and leaves the list empty; persist is false so the
            // file just read is not written back.
            try { Apply(File.ReadAllText(filePath), persist: false); }
            catch (Exception) { }
        }
        timer.Tick += (_, _) => Check(DateTime.Now);
        timer.Start();
    }

    internal void Apply(string payload, bool persist = true)
    {
        if (payload.Length > 500000) throw new InvalidDataException("Muitos dados de lembretes.");
        var next = new List<Entry>();
        using var document = JsonDocument.Parse(payload);
        var root = document.RootElement;
        var nextTitle = root.TryGetProperty("title", out var rawTitle) ? rawTitle.GetString() : null;
        if (root.TryGetProperty("reminders", out var rawReminders) && rawReminders.ValueKind == JsonValueKind.Array)
        {
            if (rawReminders.GetArrayLength() > 100) throw new InvalidDataException("Muitos lembretes.");
            foreach (var item in rawReminders.EnumerateArray())
            {
                // An entry with no valid HH:mm time, no days array, or no day in 0 to 6 (DayOfWeek
                // numbering, Sunday = 0) is skipped instead of failing the whole payload.
                if (!item.TryGetProperty("time", out var rawTime) ||
                    rawTime.ValueKind != JsonValueKind.String ||
                    !TimeOnly.TryParseExact(rawTime.GetString(), "HH:mm", out var time) ||
                    !item.TryGetProperty("days", out var rawDays) ||
                    rawDays.ValueKind != JsonValueKind.Array)
                    continue;
                var days = new HashSet<DayOfWeek>();
                foreach (var day in rawDays.EnumerateArray())
                    if (day.ValueKind == JsonValueKind.Number && day.TryGetInt32(out var value) && value is >= 0 and <= 6)
                        days.Add((DayOfWeek)value);
                if (days.Count == 0) continue;
                var message = item.TryGetProperty("message", out var rawMessage) ? rawMessage.GetString() : null;
                var alert = item.TryGetProperty("alert", out var rawAlert) ? rawAlert.GetString() : null;
                // Keeps at most 50 phrases of 1 to 240 characters each; when any remain, Check
                // picks one at random instead of using the message.
                var phrases = item.TryGetProperty("phrases", out var rawPhrases) && rawPhrases.ValueKind == JsonValueKind.Array
                    ? rawPhrases.EnumerateArray().Where(node => node.ValueKind == JsonValueKind.String).Select(node => node.GetString() ?? "")
                        .Where(value => value.Length is > 0 and <= 240).Take(50).ToArray()
                    : Array.Empty<string>();
                next.Add(new Entry(time, days, (message ?? "Hora de estudar música!")[..Math.Min((message ?? "Hora de estudar música!").Length, 240)],
                    alert ?? "both", phrases));
            }
        }
        // The list and title are replaced only after parsing finishes, so a payload that throws
        // leaves the previous reminders active and is not saved.
        entries = next;
        title = string.IsNullOrWhiteSpace(nextTitle) ? "Belratec Música" : nextTitle[..Math.Min(nextTitle.Length, 60)];
        if (persist) File.WriteAllText(filePath, payload);
    }

    internal void Check(DateTime now)
    {
        var previous = lastCheck;
        lastCheck = now;
        // If the clock has moved backwards, or more than five minutes have passed since the last
        // check, the whole window is skipped, so missed reminders are dropped rather than
        // delivered late.
        if (now < previous || now - previous > TimeSpan.FromMinutes(5)) return;
        // Walks each calendar day the window touches, so a window from 23:59:50 to 00:00:05 checks
        // both dates.
        for (var day = previous.Date; day <= now.Date; day = day.AddDays(1))
        {
            for (var index = 0; index < entries.Count; index++)
            {
                var entry = entries[index];
                if (!entry.Days.Contains(day.DayOfWeek)) continue;
                var due = day.Add(entry.Time.ToTimeSpan());
                // The window is half-open, (previous, now], so a due time that lands exactly on a
                // tick fires on only one tick.
                if (due <= previous || due > now) continue;
                var key = $"{index}:{due:yyyyMMddHHmm}";
                if (!delivered.Add(key)) continue;
                var message = entry.Phrases.Length == 0
                    ? entry.Message
                    : entry.Phrases[Random.Shared.Next(entry.Phrases.Length)];
                notify(title, message, entry.Alert is "sound" or "both");
            }
        }
        // Clearing the set at 1000 keys bounds its size; the half-open window already stops
        // repeats across ticks.
        if (delivered.Count > 1000) delivered.Clear();
    }

    public void Dispose() => timer.Stop();
}
