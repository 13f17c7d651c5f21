/*
 * Runs a one-window installer: the main button swaps the intro text for progress widgets and
 * starts a hidden PowerShell setup script, or a timed fake feed in demo mode. Each output line,
 * from the script's redirected streams or the demo timer, goes through Append. Append moves the
 * line to the UI thread, shows it in the details box, writes it to a per-run log and lets
 * Milestones advance the status and bar. The script's exit or the feed's end calls Finish, which
 * turns the button into Open or Retry. The running, complete and failed flags link these steps,
 * and closing mid-run asks before killing the script's process tree.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Collections.Generic;

sealed class SetupWindow : Form
{
    readonly Button install;
    readonly Button close;
    readonly TextBox output;
    readonly Label description;
    readonly Label headline;
    readonly Label subline;
    readonly Label status;
    readonly Label percent;
    readonly LinkLabel details;
    readonly FlatBar bar;
    readonly Timer pulse;
    /// <summary>
    /// It is never replaced, so a retry keeps using the same instance and its state.
    /// </summary>
    readonly Milestones milestones;
    /// <summary>
    /// When true, setup replays canned lines instead of running the script, and a completed run
    /// replays rather than launching the app.
    /// </summary>
    readonly bool demo;
    /// <summary>
    /// Null or empty means the script runs without -ArtifactDirectory; otherwise this path is
    /// passed to it.
    /// </summary>
    string offlineFolder;
    /// <summary>
    /// Target PNG path for the demo snapshot; null disables the snapshot.
    /// </summary>
    readonly string screenshot;
    Process child;      // the PowerShell backend
    /// <summary>
    /// True from BeginSetup until Finish or the demo snapshot; it blocks the offline picker and
    /// makes closing ask first.
    /// </summary>
    bool running;
    /// <summary>
    /// Set only by a successful Finish; it makes the main button launch the app instead of
    /// rerunning setup.
    /// </summary>
    bool complete;
    /// <summary>
    /// Records that the script reported a SETUP FAILED line, so Finish keeps that reason instead of
    /// replacing it with generic text.
    /// </summary>
    bool failed;
    /// <summary>
    /// Counts pulse cycles: one whole unit is one full fade out and back.
    /// </summary>
    double phase;
    /// <summary>
    /// Each BeginSetup replaces this with a fresh file, and closing the form disposes it.
    /// </summary>
    StreamWriter log;

    public SetupWindow(bool demo, string screenshot)
    {
        install = new Button();
        close = new Button();
        output = new TextBox();
        description = new Label();
        headline = new Label();
        subline = new Label();
        status = new Label();
        percent = new Label();
        details = new LinkLabel();
        bar = new FlatBar();
        pulse = new Timer();
        milestones = new Milestones();
        this.demo = demo;
        this.screenshot = screenshot;

        Text = "Twelve Minus One Labradors | Belreno";
        ClientSize = new Size(760, 665);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Palette.Bg0;
        ForeColor = Palette.Text;
        Font = new Font("Segoe UI", 10F);

        // The icon and banner are optional; a missing file leaves the defaults in place.
        var ico = Path.Combine(Launcher.Root, "voiceforge", "app", "ui", "branding", "app.ico");
        if (File.Exists(ico)) Icon = new Icon(ico);

        var banner = new PictureBox { Bounds = new Rectangle(0, 0, 760, 360), SizeMode = PictureBoxSizeMode.Zoom };
        var art = Path.Combine(Launcher.Root, "voiceforge", "app", "ui", "branding", "splash-belreno.png");
        if (File.Exists(art)) banner.Image = Image.FromFile(art);
        Controls.Add(banner);

        description.SetBounds(28, 376, 704, 120);
        description.ForeColor = Palette.TextDim;
        description.Text =
            "Set up your local voice studio\r\n\r\n" +
            "Python is included. Download the voice engines and default models from Belreno, " +
            "or choose the files from your extracted offline package. Allow several gigabytes " +
            "and time for installation. HierSpeech++ is optional and is not installed.";
        Controls.Add(description);

        var offline = new Button();
        offline.Text = "Use offline files...";
        offline.Bounds = new Rectangle(150, 612, 180, 32);
        offline.FlatStyle = FlatStyle.Flat;
        offline.BackColor = Palette.Bg2;
        offline.ForeColor = Palette.Text;
        offline.FlatAppearance.BorderColor = Palette.BorderStrong;
        // Ignored while setup runs. The folder only takes effect at the next BeginSetup, and
        // cancelling the dialog keeps any earlier choice.
        offline.Click += (s, e) =>
        {
            if (running) return;
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Select the artifacts folder from the extracted offline package";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    offlineFolder = dialog.SelectedPath;
                    description.Text =
                        "Set up from your offline files\r\n\r\n" + offlineFolder +
                        "\r\n\r\nAll files will be checked before installation.";
                }
            }
        };
        Controls.Add(offline);

        // Installing-state widgets, hidden until setup begins.
        headline.SetBounds(28, 372, 704, 40);
        headline.Font = new Font("Segoe UI Semibold", 20F, FontStyle.Bold);
        headline.Text = "Preparing your studio.";
        headline.Visible = false;
        Controls.Add(headline);

        subline.SetBounds(28, 412, 704, 26);
        subline.Font = new Font("Segoe UI", 12F);
        subline.ForeColor = Palette.TextDim;
        subline.Text = "This may take several minutes...";
        subline.Visible = false;
        Controls.Add(subline);

        bar.SetBounds(28, 456, 704, 6);
        bar.Visible = false;
        Controls.Add(bar);

        status.SetBounds(28, 470, 600, 24);
        status.ForeColor = Palette.Text;
        status.Text = "Starting...";
        status.Visible = false;
        Controls.Add(status);

        percent.SetBounds(632, 470, 100, 24);
        percent.ForeColor = Palette.TextDim;
        percent.TextAlign = ContentAlignment.TopRight;
        percent.Visible = false;
        Controls.Add(percent);

        details.SetBounds(28, 500, 200, 22);
        details.Text = "Show details";
        details.LinkColor = Palette.TextDim;
        details.ActiveLinkColor = Palette.Text;
        details.VisitedLinkColor = Palette.TextDim;
        details.LinkBehavior = LinkBehavior.HoverUnderline;
        details.Visible = false;
        // The toggle is derived from the box's current visibility, so the link text and the box
        // stay in step.
        details.LinkClicked += (s, e) => ToggleDetails(!output.Visible);
        Controls.Add(details);

        output.SetBounds(28, 524, 704, 78);
        output.Multiline = true;
        output.ReadOnly = true;
        output.ScrollBars = ScrollBars.Vertical;
        output.BackColor = Palette.Bg1;
        output.ForeColor = Palette.TextDim;
        output.BorderStyle = BorderStyle.FixedSingle;
        output.Font = new Font("Consolas", 9F);
        output.Visible = false;
        Controls.Add(output);

        install.SetBounds(490, 613, 242, 32);
        install.Text = "Set up studio";
        install.BackColor = Palette.Accent;
        install.ForeColor = Color.White;
        install.FlatStyle = FlatStyle.Flat;
        install.FlatAppearance.BorderSize = 0;
        // The same handler serves first run and retry, and once setup is complete it opens the
        // app.
        install.Click += BeginSetup;
        Controls.Add(install);

        close.SetBounds(28, 613, 100, 32);
        close.Text = "Close";
        close.FlatStyle = FlatStyle.Flat;
        close.BackColor = Palette.Bg2;
        close.ForeColor = Palette.Text;
        close.FlatAppearance.BorderColor = Palette.BorderStrong;
        close.Click += (s, e) => Close();
        Controls.Add(close);

        // Esc clicks Close, which still goes through ClosingSetup and its prompt.
        CancelButton = close;
        FormClosing += ClosingSetup;

        // This is a Windows Forms timer, so ticks arrive on the UI thread and can set label
        // colours directly.
        pulse.Interval = 33;
        pulse.Tick += (s, e) =>
        {
            // Each tick adds 33/2600 of a cycle, so one fade takes about 2.6 seconds. t is a
            // raised cosine scaled to 0.30..1.00: phase 0 gives 0.30 and phase 0.5 gives 1.00, so
            // the text dims toward the background but never disappears.
            phase += pulse.Interval / 2600.0;
            double t = 0.30 + 0.70 * (0.5 - 0.5 * Math.Cos(2.0 * Math.PI * phase));
            headline.ForeColor = Palette.Lerp(Palette.Bg0, Palette.Text, t);
            subline.ForeColor = Palette.Lerp(Palette.Bg0, Palette.TextDim, t);
        };

        // Demo mode starts on its own once the form is visible, so the feed and snapshot need no
        // click.
        if (demo) Shown += (s, e) => BeginSetup(null, EventArgs.Empty);
    }

    void ToggleDetails(bool show)
    {
        output.Visible = show;
        details.Text = show ? "Hide details" : "Show details";
        // Moving the caret to the end before scrolling brings the latest lines into view, where a
        // failure reason appears.
        if (show) { output.SelectionStart = output.TextLength; output.ScrollToCaret(); }
    }

    void ShowSetupState()
    {
        description.Visible = false;
        // The output box is left hidden until Show details is clicked or a failure opens it.
        headline.Visible = subline.Visible = bar.Visible = status.Visible = percent.Visible = details.Visible = true;
        pulse.Start();
    }

    void SetStatus()
    {
        status.Text = milestones.Label;
        percent.Text = milestones.PercentComplete + "%";
        bar.Value = milestones.PercentComplete;
    }

    // BeginInvoke can throw if the handle is gone; a background install line arriving
    // during teardown must not crash the setup UI.
    void Append(string text)
    {
        // The redirected-stream events pass null at end of stream, and it is dropped here.
        if (text == null || IsDisposed || !IsHandleCreated) return;
        if (InvokeRequired)
        {
            // Requeues this same method on the UI thread, so everything below runs there.
            try { BeginInvoke(new Action<string>(Append), text); }
            catch (InvalidOperationException) { }
            return;
        }
        output.AppendText(text + Environment.NewLine);
        // Flushing after every line keeps the log file complete even if the run is cut off.
        if (log != null) { log.WriteLine(text); log.Flush(); }
        // The status is refreshed only when Observe reports a change.
        if (milestones.Observe(text)) SetStatus();
        // For example, "SETUP FAILED: not enough disk space" sets the status to "not enough disk
        // space" and marks the run failed.
        if (text.StartsWith("SETUP FAILED:"))
        {
            failed = true;
            // Surface the key reason directly in the headline area, not only in the hidden log.
            status.Text = text.Substring("SETUP FAILED:".Length).Trim();
        }
    }

    void Finish(bool ok)
    {
        // Runs on the UI thread in every case: through BeginInvoke from the exit handler, directly
        // from the demo timer, or after a start failure.
        running = false;
        complete = ok;
        install.Enabled = true;
        pulse.Stop();
        if (ok)
        {
            // Milestones.Finish runs before SetStatus so the label, percent and bar show its end
            // state.
            milestones.Finish();
            SetStatus();
            // The pulse may have stopped mid-fade, so both colours are reset to full strength.
            headline.ForeColor = Palette.Text;
            subline.ForeColor = Palette.TextDim;
            headline.Text = "Your studio is ready.";
            subline.Text  = "Open your studio to design, clone and convert voices.";
            install.Text = "Open your studio";
            Append("Setup complete.");
        }
        else
        {
            headline.ForeColor = Palette.Text;
            subline.ForeColor = Palette.TextDim;
            headline.Text = "Setup could not finish.";
            subline.Text  = "Retry any time; finished steps are skipped. Details below say what went wrong.";
            status.ForeColor = Palette.Error;
            // A reported SETUP FAILED reason stays in the status. Without one, for example a
            // non-zero exit or Launcher.Ready being false, this generic text is shown.
            if (!failed) status.Text = "The setup step did not complete.";
            percent.Text = "";
            install.Text = "Retry setup";
            ToggleDetails(true);                           // the cause is now visible, never buried
            Append("Setup did not finish. Resolve the error above and retry.");
        }
    }

    void BeginSetup(object sender, EventArgs e)
    {
        // In demo mode, complete never leads to launching; the button replays the feed instead.
        if (complete && !demo)
        {
            // Already finished: the button is an Open action.
            Launcher.Launch();
            Close();
            return;
        }
        // The button stays disabled until Finish, so a second click cannot start a second process.
        install.Enabled = false;
        install.Text = "Setting up...";
        running = true;
        // These are reset per attempt so a previous failure's flag and red status don't carry into
        // the retry.
        failed = false;
        status.ForeColor = Palette.Text;
        ShowSetupState();
        SetStatus();

        var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belreno", "Labradors", "logs");
        Directory.CreateDirectory(logDir);
        if (log != null) log.Dispose();
        // A timestamp down to the millisecond gives each attempt its own log file.
        log = new StreamWriter(Path.Combine(logDir, "setup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".log"));
        Append("Preparing your studio. This may take several minutes...");

        if (demo) { RunDemo(); return; }

        // Uses the system PowerShell by full path. The trailing backslash is trimmed because a
        // path such as D:\ would put \" before the closing quote, which Windows argument parsing
        // reads as an escaped quote.
        var psi = new ProcessStartInfo(
            Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
            "-NoProfile -ExecutionPolicy Bypass -File \"" +
            Path.Combine(Launcher.Root, "scripts", "windows", "prepare-runtime.ps1") + "\"" +
            (string.IsNullOrEmpty(offlineFolder) ? "" : " -ArtifactDirectory \"" + offlineFolder.TrimEnd('\\') + "\""));
        psi.WorkingDirectory = Launcher.Root;
        // Stream redirection requires UseShellExecute to be false, and CreateNoWindow hides the
        // console.
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;

        // A retry starts a new process, so the previous one is disposed first to release its handles.
        if (child != null) child.Dispose();
        child = new Process();
        child.StartInfo = psi;
        // Exited is only raised when this is set.
        child.EnableRaisingEvents = true;
        // These handlers fire on background threads, once per line, and Append marshals each line
        // to the UI thread.
        child.OutputDataReceived += (s, a) => Append(a.Data);
        child.ErrorDataReceived += (s, a) => Append(a.Data);
        child.Exited += (s, a) =>
        {
            // Exited can fire before the redirected output is read to its end. WaitForExit drains
            // it first, so the SETUP FAILED line and the last lines arrive before the result.
            child.WaitForExit();
            // This runs on a pool thread; if the window is already gone there is nothing to
            // update.
            if (IsDisposed || !IsHandleCreated) return;
            // Success needs both a zero exit code and Launcher.Ready, so a script that exits with
            // 0 but leaves Ready false still ends as a failure.
            try { BeginInvoke((Action)(() => Finish(child.ExitCode == 0 && Launcher.Ready))); }
            catch (InvalidOperationException) { }
        };
        try
        {
            child.Start();
            // The asynchronous reads can only begin after Start. The exit handler's WaitForExit
            // relies on them to drain the output.
            child.BeginOutputReadLine();
            child.BeginErrorReadLine();
        }
        catch (Exception ex)
        {
            // Start throws here if, for example, powershell.exe cannot be found; the message goes
            // to the details and Finish shows the failure.
            Append(ex.Message);
            Finish(false);
        }
    }

    void RunDemo()
    {
        // Holds 80 canned lines, fed one per timer tick.
        var lines = new List<string>();
        lines.Add("Installing Python.Python.3.11 from its publisher through Windows Package Manager...");
        lines.Add("Found Python 3.11 [Python.Python.3.11] Version 3.11.9");
        lines.Add("Successfully installed");
        lines.Add("==> Locating a suitable Python (3.10 - 3.12)");
        lines.Add("    [OK] C:\\Users\\you\\AppData\\Local\\Programs\\Python\\Python311\\python.exe");
        lines.Add("==> Creating main environment (.venv) for the app + VoxCPM2");
        lines.Add("    [OK] .venv created");
        lines.Add("==> Installing CUDA PyTorch (cu124) into .venv");
        for (int i = 0; i < 12; i++) lines.Add("Collecting package-" + i);
        lines.Add("Downloading torch-2.5.1+cu124-cp311-cp311-win_amd64.whl (2512 MB)");
        lines.Add("Installing collected packages: filelock, typing-extensions, torch, torchaudio");
        lines.Add("Successfully installed torch-2.5.1+cu124 torchaudio-2.5.1+cu124");
        lines.Add("==> Installing VoxCPM2 (voxcpm) into .venv");
        for (int i = 0; i < 8; i++) lines.Add("Collecting dep-" + i);
        lines.Add("Installing collected packages: voxcpm");
        lines.Add("Successfully installed voxcpm-2.0.3");
        lines.Add("==> Installing app dependencies (requirements.txt)");
        for (int i = 0; i < 10; i++) lines.Add("Collecting req-" + i);
        lines.Add("Installing collected packages: PySide6, soundfile");
        lines.Add("Successfully installed PySide6-6.8 soundfile-0.12");
        lines.Add("==> Testing CUDA / GPU");
        lines.Add("    [OK] NVIDIA GeForce RTX 4090");
        lines.Add("==> Installing Seed-VC (voice-to-voice) in its own environment");
        lines.Add("    Cloning Plachtaa/seed-vc (GPL-3.0)...");
        lines.Add("Receiving objects:  40% (200/500)");
        lines.Add("Receiving objects: 100% (500/500)");
        lines.Add("    Installing torch 2.4.0 (cu121) for Seed-VC...");
        for (int i = 0; i < 10; i++) lines.Add("Collecting seed-" + i);
        lines.Add("Installing collected packages: torch");
        lines.Add("Successfully installed torch-2.4.0+cu121");
        lines.Add("    Installing Seed-VC dependencies...");
        for (int i = 0; i < 6; i++) lines.Add("Collecting sv-" + i);
        lines.Add("Successfully installed librosa-0.10");
        lines.Add("==> Checking for FFmpeg (needed for MP3/M4A and audio decoding)");
        lines.Add("    [OK] ffmpeg found");
        lines.Add("Setup complete!");
        lines.Add("Main runtime imports OK");
        lines.Add("Conversion runtime imports OK");
        lines.Add("Ready. Models download from their publishers when first used.");

        int at = 0;
        var feed = new Timer();
        // 80 lines at 140 ms take about 11.2 seconds. The tick after the last line stops the timer
        // and reports success.
        feed.Interval = 140;
        feed.Tick += (s, ev) =>
        {
            // The tick runs on the UI thread, so Append takes its direct path with no marshaling.
            if (at < lines.Count) Append(lines[at++]);
            else { feed.Stop(); Finish(true); }
        };
        feed.Start();

        if (screenshot != null)
        {
            var shot = new Timer();
            // At 3.2 seconds about 22 lines have been shown, so the snapshot captures the form
            // mid-setup.
            shot.Interval = 3200;
            shot.Tick += (s, ev) =>
            {
                shot.Stop();
                using (var bmp = new Bitmap(Width, Height))
                {
                    DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height));
                    bmp.Save(screenshot, System.Drawing.Imaging.ImageFormat.Png);
                }
                // Clearing running first lets Close pass through ClosingSetup without the stop
                // prompt.
                running = false;
                Close();
            };
            shot.Start();
        }
    }

    void ClosingSetup(object sender, FormClosingEventArgs e)
    {
        // Only a running setup asks for confirmation; answering No cancels the close.
        if (running)
        {
            if (MessageBox.Show("Stop setup? You can retry the unfinished installation next time.",
                                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            if (child != null)
            {
                // taskkill with /T /F force-ends the script and every process it started, not only
                // powershell.exe itself.
                var psi = new ProcessStartInfo(
                    Path.Combine(Environment.SystemDirectory, "taskkill.exe"),
                    "/PID " + child.Id + " /T /F");
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                // Waits for taskkill, so the tree is ended before the form finishes closing.
                using (var p = Process.Start(psi)) p.WaitForExit();
            }
        }
        // After a run the process has exited and its result is shown, so it is released here.
        else if (child != null) child.Dispose();
        // Reached on every close that is not cancelled; it stops the pulse and releases the log
        // file.
        pulse.Stop();
        if (log != null) { log.Dispose(); log = null; }
    }
}
