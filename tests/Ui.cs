using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// One window at a time: every test shares Launcher.Root and the mutex.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs Launcher.Main on its own thread, as the program would, and reaches into its window.
internal static class Ui
{
    // Removes what an earlier test's setup made, so each test starts not ready.
    internal static void Fresh()
    {
        Environment.CurrentDirectory = Launcher.Root;
        if (Directory.Exists(Path.Combine(Launcher.Root, "runtime"))) Directory.Delete(Path.Combine(Launcher.Root, "runtime"), true);
        File.Delete(Path.Combine(Launcher.Root, ".runtime-ready"));
        File.Delete(Path.Combine(Launcher.Root, "launched.txt"));
    }

    // Puts a script where the runtime's pythonw.exe goes that writes down how it was started.
    internal static void Recorder()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Launcher.Python));
        File.Delete(Launcher.Python);
        File.WriteAllText(Launcher.Python, "#!/bin/sh\nprintf '%s\\n' \"$*\" \"$(pwd)\" \"$PATH\" \"$TMOL_FFMPEG_PATH\" \"$IMAGEIO_FFMPEG_EXE\" > " + Path.Combine(Launcher.Root, "launched.txt") + "\n");
        System.Diagnostics.Process.Start("chmod", "+x " + Launcher.Python).WaitForExit();
    }

    internal static void Marker(string hash) { File.WriteAllText(Path.Combine(Launcher.Root, ".runtime-ready"), "3:" + hash); }

    // Runs with one of Root's files moved aside.
    internal static void Without(string file, Action run)
    {
        file = Path.Combine(Launcher.Root, file);
        File.Move(file, file + ".away");
        try { run(); }
        finally { File.Move(file + ".away", file); }
    }

    internal static string[] Launched()
    {
        var file = Path.Combine(Launcher.Root, "launched.txt");
        Until(() => File.Exists(file) && File.ReadAllText(file).EndsWith("\n"));
        return File.ReadAllLines(file);
    }

    internal static Thread Main(Action<int> exit, params string[] args)
    {
        var main = typeof(Launcher).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        var t = new Thread(() => exit((int)main.Invoke(null, new object[] { args }))) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        return t;
    }

    // Closes the window as its Close button does and waits for Main to return.
    internal static void Close(Form form, Thread main)
    {
        form.BeginInvoke((Action)form.Close);
        Assert.True(main.Join(10000));
    }

    internal static T Form<T>(Func<T, bool> which = null) where T : Form
    {
        T form = null;
        Until(() => (form = Application.OpenForms.OfType<T>().FirstOrDefault(which ?? (f => true))) != null && form.IsHandleCreated && form.Visible);
        return form;
    }

    internal static FieldInfo Field(string name) { return typeof(SetupWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance); }

    internal static T Get<T>(Form form, string field) { return On(form, () => (T)Field(field).GetValue(form)); }

    internal static string Text(Form form, string field) { return On(form, () => Get<Control>(form, field).Text); }

    internal static T On<T>(Control c, Func<T> f) { return (T)c.Invoke(f); }

    // Clicks the button that shows this text, as a person would.
    internal static void Click(Form form, string text)
    {
        form.BeginInvoke((Action)(() => form.Controls.OfType<Button>().Single(b => b.Text.Replace("&", "") == text).PerformClick()));
    }

    internal static void Until(Func<bool> done, int seconds = 60)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.Now > end) throw new TimeoutException();
            Thread.Sleep(50);
        }
    }
}
