/*
 * Startup entry point that either runs the installed app directly or opens the setup window. The
 * runtime folder and the readiness check are both keyed to a SHA-256 of release-runtime.json, so
 * editing that manifest points at a new folder and sends the next start back into setup. A named
 * mutex makes a second concurrent start exit at once with code 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

internal static class Launcher
{
    internal static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;

    internal static string ManifestHash
    {
        get
        {
            // Rehashes the manifest on every access, and a missing file throws, which Main reports
            // in a message box; the result is 64 lowercase hex characters with no dashes.
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(Path.Combine(Root, "release-runtime.json")))).Replace("-", "").ToLowerInvariant();
        }
    }

    internal static string Python
    {
        get { return Path.Combine(Root, "runtime", ManifestHash.Substring(0, 16), "main", "Scripts", "pythonw.exe"); }
    }

    internal static string RuntimeRevision
    {
        get { return "3:" + ManifestHash; }
    }

    internal static bool Ready
    {
        // The marker file must hold exactly "3:" plus the current hash, ignoring surrounding
        // whitespace.
        get { return File.Exists(Python) && File.Exists(Path.Combine(Root, ".runtime-ready")) && File.ReadAllText(Path.Combine(Root, ".runtime-ready")).Trim() == RuntimeRevision; }
    }

    internal static void Launch()
    {
        var psi = new ProcessStartInfo(Python, "-m voiceforge.app.main") { WorkingDirectory = Root, UseShellExecute = false, CreateNoWindow = true };
        // PATH is rebuilt from the machine and user values rather than inherited from this
        // process, then the bundled FFmpeg folder is put first so it wins lookups.
        psi.EnvironmentVariables["PATH"] = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine) + ";" + Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User);
        string ffmpegBin = Path.Combine(Root, "runtime", ManifestHash.Substring(0, 16), "ffmpeg", "bin");
        psi.EnvironmentVariables["PATH"] = ffmpegBin + ";" + psi.EnvironmentVariables["PATH"];
        psi.EnvironmentVariables["TMOL_FFMPEG_PATH"] = Path.Combine(ffmpegBin, "ffmpeg.exe");
        psi.EnvironmentVariables["IMAGEIO_FFMPEG_EXE"] = Path.Combine(ffmpegBin, "ffmpeg.exe");
        Process.Start(psi);
    }

    [STAThread]
    private static int Main(string[] args)
    {
        bool singleInstance;
        using (var guard = new Mutex(true, "Local\\Belreno.Labradors.Setup", out singleInstance))
        {
            if (!singleInstance) return 0;
            try
            {
                // Exits 0 when both source files are present and 2 otherwise, without reading the
                // manifest.
                if (args.Length == 1 && args[0] == "--check")
                    return File.Exists(Path.Combine(Root, "voiceforge", "app", "main.py")) && File.Exists(Path.Combine(Root, "scripts", "windows", "prepare-runtime.ps1")) ? 0 : 2;
                bool demo = args.Length >= 1 && args[0] == "--demo";
                string screenshot = demo && args.Length >= 2 ? args[1] : null;
                // --demo and --repair always open the window; otherwise a ready runtime is
                // launched without showing any UI.
                if (!demo && Ready && !(args.Length == 1 && args[0] == "--repair"))
                {
                    Launch();
                    return 0;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new SetupWindow(demo, screenshot));
                return 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Twelve Minus One Labradors", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }
}
