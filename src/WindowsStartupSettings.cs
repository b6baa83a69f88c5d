/*
 * Turns launch at Windows sign-in on or off by writing or deleting a value under the current
 * user's Run registry key; the value's data is the quoted path of the executable.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Belratec.Windows;

[ComVisible(true)]
[ClassInterface(ClassInterfaceType.AutoDual)]
public sealed class WindowsStartupSettings
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string EntryName = "BelratecWindows";

    private static string Command =>
        "\"" + Path.Combine(AppContext.BaseDirectory, "Belratec.Windows.exe") + "\"";

    public bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        // Enabled means the stored command matches this install's path, ignoring case, so a value
        // that points elsewhere counts as disabled.
        return string.Equals(key?.GetValue(EntryName) as string, Command,
            StringComparison.OrdinalIgnoreCase);
    }

    public bool SetEnabled(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
            if (enabled) key.SetValue(EntryName, Command, RegistryValueKind.String);
            else key.DeleteValue(EntryName, throwOnMissingValue: false);
            // Reads the value back so the result reflects the actual registry state; any exception
            // reports false.
            return IsEnabled() == enabled;
        }
        catch (Exception) { return false; }
    }
}
