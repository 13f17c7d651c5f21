/*
 * Runs Launcher.Main on its own thread through Ui and checks its exit code and effects. --check
 * looks for required files. A plain start launches the studio only when the ready marker matches
 * the manifest hash; otherwise, or with --repair, it opens SetupWindow. --demo replays setup, a
 * failure gives exit code 1, and a held mutex makes a second copy leave with 0.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class LauncherTests
{
    /// <summary>
    /// The -1 sentinel keeps a callback that never ran from passing as 0. xUnit builds a new
    /// instance for each test, so it resets every time.
    /// </summary>
    int exit = -1;

    [Fact]
    public void CheckNeedsTheEntryModuleAndTheSetupScript()
    {
        Ui.Fresh();
        // Join waits for Main to return. With every file in place, --check gives 0, and moving
        // main.py aside gives 2.
        Ui.Main(c => exit = c, "--check").Join();
        Assert.Equal(0, exit);
        Ui.Without(Path.Combine("voiceforge", "app", "main.py"), () => Ui.Main(c => exit = c, "--check").Join());
        Assert.Equal(2, exit);
    }

    [Fact]
    public void PlainStartLaunchesTheStudioWhenReady()
    {
        Ui.Fresh();
        Ui.Recorder();
        // Marker writes "3:" plus the hash, which makes Ready true for this manifest.
        Ui.Marker(Launcher.ManifestHash);
        // Not Root, so the studio's working folder must come from Launch.
        Environment.CurrentDirectory = Path.GetTempPath();
        // Join(20000) is false if Main has not returned within 20 seconds.
        Assert.True(Ui.Main(c => exit = c).Join(20000));
        Assert.Equal(0, exit);
        // The runtime folder is named by the first 16 characters of the manifest hash, so the path
        // is runtime/<16 chars>/ffmpeg/bin.
        var ffmpeg = Path.Combine(Launcher.Root, "runtime", Launcher.ManifestHash.Substring(0, 16), "ffmpeg", "bin");
        // The lines come in the order the recorder script prints them: arguments, working folder,
        // PATH, then the two ffmpeg variables.
        var seen = Ui.Launched();
        Assert.Equal("-m voiceforge.app.main", seen[0]);
        // pwd prints Root without a trailing slash, hence the TrimEnd.
        Assert.Equal(Launcher.Root.TrimEnd('/'), seen[1]);
        // The ffmpeg bin folder goes first on PATH, followed by ';'.
        Assert.StartsWith(ffmpeg + ";", seen[2]);
        Assert.Equal(Path.Combine(ffmpeg, "ffmpeg.exe"), seen[3]);
        Assert.Equal(Path.Combine(ffmpeg, "ffmpeg.exe"), seen[4]);
    }

    [Fact]
    public void PlainStartOpensSetupWhenNotReady()
    {
        Ui.Fresh();
        Ui.Recorder();
        Assert.False(Launcher.Ready);
        // A marker left by another manifest does not count either.
        Ui.Marker(new string('0', 64));
        Assert.False(Launcher.Ready);
        var main = Ui.Main(c => exit = c);
        // Closing the setup window ends Main with 0. The absence of launched.txt shows the studio
        // never started.
        Ui.Close(Ui.Form<SetupWindow>(), main);
        Assert.Equal(0, exit);
        Assert.False(File.Exists(Path.Combine(Launcher.Root, "launched.txt")));
    }

    [Fact]
    public void RepairOpensSetupEvenWhenReady()
    {
        Ui.Fresh();
        Ui.Recorder();
        Ui.Marker(Launcher.ManifestHash);
        Assert.True(Launcher.Ready);
        var main = Ui.Main(c => exit = c, "--repair");
        Ui.Close(Ui.Form<SetupWindow>(), main);
        Assert.False(File.Exists(Path.Combine(Launcher.Root, "launched.txt")));
    }

    [Fact]
    public void DemoReplaysSetupToReady()
    {
        Ui.Fresh();
        var main = Ui.Main(c => exit = c, "--demo");
        var window = Ui.Form<SetupWindow>();
        // --demo runs the window through to the ready headline.
        Ui.Until(() => Ui.Text(window, "headline") == "Your studio is ready.");
        Assert.Equal("100%", Ui.Text(window, "percent"));
        // It writes no marker, so Ready stays false.
        Assert.False(Launcher.Ready);
        Ui.Close(window, main);
    }

    [Fact]
    public void DemoSavesTheWindowAndCloses()
    {
        Ui.Fresh();
        var png = Path.Combine(Path.GetTempPath(), "setup-demo.png");
        File.Delete(png);
        // Given a file path, --demo saves the window there and returns by itself.
        Assert.True(Ui.Main(c => exit = c, "--demo", png).Join(20000));
        Assert.Equal(0, exit);
        // A PNG file begins with byte 0x89 followed by ASCII "PNG", so bytes 1 to 3 are read.
        Assert.Equal("PNG", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(png), 1, 3));
    }

    [Fact]
    public void AFailureEndsInAMessageAndExitCodeOne()
    {
        Ui.Fresh();
        // Without the manifest the runtime's folder cannot be named.
        Ui.Without("release-runtime.json", () =>
        {
            var main = Ui.Main(c => exit = c);
            // Any form will do. The failure shows a message window, and closing it ends Main with
            // 1.
            Ui.Close(Ui.Form<Form>(), main);
        });
        Assert.Equal(1, exit);
    }

    [Fact]
    public void ASecondCopyExitsQuietly()
    {
        Ui.Fresh();
        // Holding the named mutex first makes Main see another copy running.
        using (var other = new Mutex(true, "Local\\Belreno.Labradors.Setup"))
        {
            // --check would give 0 here as well, so a missing module shows which path ran.
            Ui.Without(Path.Combine("voiceforge", "app", "main.py"), () => Ui.Main(c => exit = c, "--check").Join());
            // The mutex is released by the thread that took it, before it is disposed.
            other.ReleaseMutex();
        }
        // 0 rather than 2 shows that Main left before checking any files.
        Assert.Equal(0, exit);
    }
}
