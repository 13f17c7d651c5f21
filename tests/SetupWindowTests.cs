/*
 * Opens SetupWindow through Launcher.Main with --repair and drives it from the test thread. It
 * clicks buttons, reads private fields through Ui, and sets offlineFolder in place of the folder
 * picker. The tests cover a full setup followed by opening the studio, a failure and a clean
 * retry, passing offline files, the details toggle, and closing while the setup script runs, with
 * pgrep checking whether the script process is alive.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// The setup window as Launcher.Main opens it, with the stand-ins in stubs/ as PowerShell and taskkill.
public class SetupWindowTests
{
    /// <summary>
    /// Set by Main's exit callback; it stays -1 until Main returns.
    /// </summary>
    int exit = -1;
    /// <summary>
    /// The thread running Launcher.Main. It is joined, through Ui.Close or directly, to wait for
    /// the window to end.
    /// </summary>
    System.Threading.Thread main;

    /// <summary>
    /// Starts from a fresh Root and passes --repair, which opens the setup window whatever the
    /// ready state, then waits until the window is visible.
    /// </summary>
    SetupWindow Open()
    {
        Ui.Fresh();
        main = Ui.Main(c => exit = c, "--repair");
        return Ui.Form<SetupWindow>();
    }

    /// <summary>
    /// pgrep -f matches against whole command lines and exits with 0 when some process matches, so
    /// this tells whether the setup script is still running.
    /// </summary>
    static bool ScriptRunning()
    {
        var pgrep = System.Diagnostics.Process.Start("pgrep", "-f prepare-runtime.ps1");
        pgrep.WaitForExit();
        return pgrep.ExitCode == 0;
    }

    [Fact]
    public void SetupSucceedsThenOpensTheStudio()
    {
        var window = Open();
        // Setup writes its log here. After the run, the file whose path sorts last is read.
        var logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belreno", "Labradors", "logs");
        Ui.Click(window, "Set up studio");
        Ui.Until(() => Ui.Text(window, "status") == "Installing PyTorch (about 2.5 GB)");
        // Mid-run the bar is partway full. Its value is read on the UI thread and must lie between
        // 1 and 99.
        Assert.InRange(Ui.On(window, () => Ui.Get<FlatBar>(window, "bar").Value), 1, 99);
        Ui.Until(() => Ui.Text(window, "headline") == "Your studio is ready.");
        Assert.True(Launcher.Ready);
        Assert.Equal("100%", Ui.Text(window, "percent"));
        Assert.Contains("Main runtime imports OK", Ui.Text(window, "output"));
        var log = Directory.GetFiles(logs).OrderBy(f => f).Last();

        // Recorder replaces the pythonw.exe in the runtime that setup just made, so opening the
        // studio writes launched.txt instead.
        Ui.Recorder();
        Ui.Click(window, "Open your studio");
        // Main returns 0 once the studio is launched from the window.
        Ui.Until(() => exit == 0);
        Assert.Equal("-m voiceforge.app.main", Ui.Launched()[0]);
        // The log holds the script's banners as they were printed.
        Assert.Contains("==> Installing CUDA PyTorch", File.ReadAllText(log));
    }

    [Fact]
    public void FailureShowsTheReasonAndARetryStartsClean()
    {
        var window = Open();
        // An empty folder makes the script fail with a message that names the folder.
        var empty = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "setup-empty")).FullName;
        Ui.Field("offlineFolder").SetValue(window, empty);
        Ui.Click(window, "Set up studio");
        Ui.Until(() => Ui.Text(window, "install") == "Retry setup");
        Ui.Until(() => Ui.Text(window, "status") == "no offline files in " + empty);
        // On failure the percent is cleared and the details are expanded, so the output is
        // visible.
        Assert.Equal("", Ui.Text(window, "percent"));
        Assert.Equal("Hide details", Ui.Text(window, "details"));
        Assert.True(Ui.On(window, () => Ui.Get<TextBox>(window, "output").Visible));
        Assert.False(Launcher.Ready);

        // Clearing offlineFolder lets the retry run normally.
        Ui.Field("offlineFolder").SetValue(window, null);
        Ui.Click(window, "Retry setup");
        Ui.Until(() => Ui.Text(window, "install") == "Setting up...");
        // A retry clears the old message and sets the status color back to Palette.Text.
        Assert.NotEqual("no offline files in " + empty, Ui.Text(window, "status"));
        Assert.Equal(Palette.Text, Ui.On(window, () => Ui.Get<Label>(window, "status").ForeColor));
        Ui.Until(() => Ui.Text(window, "install") == "Open your studio");
        Ui.Close(window, main);
    }

    [Fact]
    public void OfflineFilesArePassedToTheScript()
    {
        var window = Open();
        // The folder picker needs a person; this is the folder it would hand back.
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "setup-offline")).FullName;
        // Unlike the empty folder in the failure test, this one holds a file, and the script
        // reports using it.
        File.WriteAllText(Path.Combine(folder, "artifacts.txt"), "");
        Ui.Field("offlineFolder").SetValue(window, folder);
        Ui.Click(window, "Set up studio");
        Ui.Until(() => Ui.Text(window, "install") == "Open your studio");
        Assert.Contains("Using offline files from " + folder, Ui.Text(window, "output"));
        Ui.Close(window, main);
    }

    [Fact]
    public void DetailsToggle()
    {
        var window = Open();
        var details = Ui.Get<LinkLabel>(window, "details");
        // OnLinkClicked is protected, so reflection is used to raise the click. It runs on the UI
        // thread through Ui.On.
        var click = typeof(LinkLabel).GetMethod("OnLinkClicked", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        Func<object> clicked = () => click.Invoke(details, new object[] { new LinkLabelLinkClickedEventArgs(details.Links[0]) });
        Ui.On(window, clicked);
        // Details start hidden: the first click shows the output, and the second hides it again.
        Assert.Equal("Hide details", Ui.Text(window, "details"));
        Assert.True(Ui.On(window, () => Ui.Get<TextBox>(window, "output").Visible));
        Ui.On(window, clicked);
        Assert.Equal("Show details", Ui.Text(window, "details"));
        Assert.False(Ui.On(window, () => Ui.Get<TextBox>(window, "output").Visible));
        Ui.Close(window, main);
    }

    [Fact]
    public void ClosingDuringSetupAsksThenEndsTheScript()
    {
        var window = Open();
        Ui.Click(window, "Set up studio");
        // Waits for the script's first banner, so the script is running before the close is
        // attempted.
        Ui.Until(() => Ui.Text(window, "output").Contains("==> Locating"));
        Assert.True(ScriptRunning());

        // Close goes through BeginInvoke because the confirmation blocks the UI thread until it is
        // answered. Invoke would leave the test thread waiting, unable to click an answer.
        window.BeginInvoke((Action)window.Close);
        // The confirmation is the other visible form.
        var ask = Ui.Form<Form>(f => f != window);
        // Answering No keeps both the window and the script running.
        Ui.Click(ask, "No");
        Ui.Until(() => !ask.Visible);
        Assert.True(window.Visible);
        Assert.True(ScriptRunning());

        window.BeginInvoke((Action)window.Close);
        ask = Ui.Form<Form>(f => f != window);
        // Answering Yes ends the script and Main, which still returns 0. The unfinished setup
        // leaves Ready false.
        Ui.Click(ask, "Yes");
        Assert.True(main.Join(10000));
        Assert.Equal(0, exit);
        Assert.False(ScriptRunning());
        Assert.False(Launcher.Ready);
    }
}
