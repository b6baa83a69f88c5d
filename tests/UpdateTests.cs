/*
 * Checks WindowsUpdateService.Parse against small JSON feeds. A newer version yields its installer
 * URL, and 2.1.6 yields null. A leading byte order mark is accepted, and an installer on another
 * host or without an .exe path is rejected with InvalidDataException.
 */
using System.Text;
using Belratec.Windows;
using Xunit;

namespace Belratec.Windows.Tests;

public sealed class UpdateTests
{
    /// <summary>
    /// The JSON is built by interpolation without escaping, so test values must not contain quotes
    /// or backslashes.
    /// </summary>
    private static byte[] Feed(string version, string url) =>
        Encoding.UTF8.GetBytes($"{{\"version\":\"{version}\",\"downloadUrl\":\"{url}\"}}");

    [Fact]
    public void NewerVersionIsOfferedWithItsInstaller()
    {
        var update = WindowsUpdateService.Parse(Feed("2.2.0", "https://updates.example/app/Belratec-2.2.0.exe"));
        Assert.Equal(new Version(2, 2, 0), update!.Version);
        Assert.Equal("https://updates.example/app/Belratec-2.2.0.exe", update.DownloadUrl.AbsoluteUri);
    }

    [Fact]
    public void CurrentVersionIsNoUpdateAndAByteOrderMarkIsAccepted()
    {
        Assert.Null(WindowsUpdateService.Parse(Feed("2.1.6", "https://updates.example/app/Belratec.exe")));
        var withMark = new byte[] { 0xEF, 0xBB, 0xBF }.Concat(Feed("3.0", "https://updates.example/a.exe")).ToArray();
        Assert.Equal(new Version(3, 0), WindowsUpdateService.Parse(withMark)!.Version);
    }

    [Theory]
    [InlineData("https://elsewhere.example/app/Belratec.exe")]
    [InlineData("https://updates.example/app/Belratec.zip")]
    public void InstallerOnAnotherHostOrNotAnExeIsRefused(string url) =>
        Assert.Throws<InvalidDataException>(() => WindowsUpdateService.Parse(Feed("2.2.0", url)));
}
