using System.Windows;

namespace Belratec.Windows;

/// <summary>
/// The entry point: a WPF application whose only window is the main window.
/// </summary>
internal static class App
{
    [STAThread]
    private static void Main() => new Application().Run(new MainWindow());
}
