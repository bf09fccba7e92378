/*
 * Runs the program's jobs under xUnit against a loopback HTTP site whose responses come from the
 * `site` dictionary. Each launch is queued to one STA thread, which calls the program's non-public
 * Main through reflection and then resets what Mono leaves behind. `Start` queues a launch and
 * waits for Updater to leave the idle and checking states. Tests then click control-center menu
 * items, read its label, or call Updater directly. Dispose ends any program still running, so the
 * next test's launch starts on a free UI thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The program's jobs, run through Program.Main under Mono (one process: see README) against
// a local update site, an HttpListener on 127.0.0.1 that SAKINA_UPDATE_SITE points at.
public class Tests : IDisposable
{
    readonly Dictionary<string, byte[]> site = new Dictionary<string, byte[]>();
    readonly HttpListener http = new HttpListener();
    readonly string url;

    public Tests()
    {
        // Binding to port 0 lets the system choose a free port; the listener is stopped so that
        // HttpListener can take that port.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        http.Prefixes.Add(url + "/");
        http.Start();
        new Thread(() => {
            while (true)
            {
                var c = http.GetContext();
                byte[] b;
                // Requests are matched by exact path only; any path not in `site` gets 404 with an
                // empty body.
                if (site.TryGetValue(c.Request.Url.AbsolutePath, out b)) c.Response.OutputStream.Write(b, 0, b.Length);
                else c.Response.StatusCode = 404;
                c.Response.Close();
            }
        }) { IsBackground = true }.Start();
        Environment.SetEnvironmentVariable("SAKINA_UPDATE_SITE", url);
        // Updater's state is static and outlives each test, so it is reset here; the setting for
        // no parallel runs keeps tests from sharing it at the same time.
        Updater.State = "idle";
        Updater.RadioBusy = false;
    }

    public void Dispose()
    {
        // Waits up to five seconds for the UI thread to report that Main has returned.
        if (running) { App.I.Quit(); Assert.True(ended.WaitOne(5000)); }
        http.Close();
    }

    // Serves u/channel.json for a version and an installer, signed with the test key.
    void Manifest(string version, byte[] setup, string setupUrl = null, bool badSig = false)
    {
        site["/setup.exe"] = setup;
        // BitConverter gives dash-separated uppercase hex, so removing the dashes leaves a plain
        // 64-character hex digest.
        string sha = BitConverter.ToString(SHA256.Create().ComputeHash(setup)).Replace("-", "");
        byte[] payload = Encoding.UTF8.GetBytes("{\"version\":\"" + version + "\",\"url\":\"" +
            (setupUrl ?? url + "/setup.exe") + "\",\"sha256\":\"" + sha + "\",\"notes\":\"Fixes\"}");
        byte[] sig = Ver.Key.SignData(payload, "SHA256");
        // Flipping the lowest bit of the first byte keeps the payload readable but makes the
        // signature fail.
        if (badSig) sig[0] ^= 1;
        site["/u/channel.json"] = Encoding.UTF8.GetBytes("{\"payload\":\"" + Convert.ToBase64String(payload) +
            "\",\"sig\":\"" + Convert.ToBase64String(sig) + "\"}");
    }

    static void Main(params string[] args)
    {
        // The args array is wrapped in an object array so that reflection passes it as Main's
        // single parameter.
        typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
    }

    // Mono's Windows Forms serves one UI thread in a process, so every launch runs on this one.
    static readonly BlockingCollection<string[]> launches = new BlockingCollection<string[]>();
    static readonly AutoResetEvent ended = new AutoResetEvent(false);
    bool running;

    static Tests()
    {
        var ui = new Thread(() => {
            foreach (var args in launches.GetConsumingEnumerable())
            {
                Main(args);
                // Windows drops the named mutex that Main closes; Mono keeps it for its owner thread.
                using (var m = new Mutex(false, "Sakina.Widget.SingleInstance")) m.ReleaseMutex();
                foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();   // as the process ends
                // Set only after cleanup, so a waiter can start the next launch at once.
                ended.Set();
            }
        }) { IsBackground = true };
        // Windows Forms needs a single-threaded apartment on its UI thread.
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
    }

    // Starts the program and waits for its launch check to end.
    void Start(params string[] args)
    {
        launches.Add(args);
        running = true;
        Until(() => Updater.State != "idle" && Updater.State != "checking");
    }

    static void Until(Func<bool> done)
    {
        // Polls every 50 ms for at most 200 tries, about ten seconds, then asserts a last time.
        for (int i = 0; i < 200 && !done(); i++) Thread.Sleep(50);
        Assert.True(done());
    }

    static Form ControlCenter()
    {
        return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text == "Control center");
    }

    static string Shown() { var f = ControlCenter(); return f == null ? null : f.Controls.OfType<Label>().First().Text; }

    static void Click(string item)
    {
        var f = ControlCenter();
        var file = (ToolStripMenuItem)f.MainMenuStrip.Items[0];
        // PerformClick runs on the form's thread through Invoke, because the test runs on another
        // thread.
        f.Invoke((Action)(() => file.DropDownItems.Cast<ToolStripItem>().First(i => i.Text == item).PerformClick()));
    }

    [Fact]
    public void StartWithControlShowsLaunchCheckAndQuitEndsLoop()
    {
        // As text, 1.0.10 sorts before 1.0.3, so the expected found state holds only when version
        // parts compare as numbers.
        Manifest("1.0.10", new byte[] { 1 });
        Start("--control");
        Until(() => Shown() != null && Shown().Contains("found"));
        Assert.Contains("1.0.10", Shown());
        Assert.Contains("Fixes", Shown());
        Click("Quit");
        Assert.True(ended.WaitOne(5000));
        // Cleared so that Dispose does not quit a loop that has already ended.
        running = false;
    }

    [Fact]
    public void NamedEventOpensControlCenter()
    {
        Start();
        // Runs on the test thread while the first instance holds the UI thread.
        Main();   // a second launch without --control just exits
        // Gives a wrongly opened window time to appear before asserting that none has.
        Thread.Sleep(500);
        Assert.Null(ControlCenter());
        Main("--control");
        Until(() => ControlCenter() != null);
    }

    [Fact]
    public void LauncherStartsMainProgramWithControlFromItsFolder()
    {
        string bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..")) + "/";
        Process.Start(new ProcessStartInfo("mono", bin + "Launcher.exe")
            { UseShellExecute = false, WorkingDirectory = Path.GetTempPath() }).WaitForExit();
        string pid = null;
        // Finds the started process by a NUL-separated command line ending in Sakina.exe and
        // --control, because Launcher.exe returns before it.
        Until(() => (pid = Directory.GetDirectories("/proc").Select(Path.GetFileName).FirstOrDefault(p =>
            p.All(char.IsDigit) && File.Exists("/proc/" + p + "/cmdline") &&
            File.ReadAllText("/proc/" + p + "/cmdline").EndsWith(bin + "Sakina.exe\0--control\0"))) != null);
        try
        {
            var cwd = Process.Start(new ProcessStartInfo("readlink", "/proc/" + pid + "/cwd")
                { UseShellExecute = false, RedirectStandardOutput = true });
            // The working directory must be the program's folder, not the temp folder where
            // Launcher.exe was started.
            Assert.Equal(bin.TrimEnd('/'), cwd.StandardOutput.ReadToEnd().Trim());
        }
        finally { Process.GetProcessById(int.Parse(pid)).Kill(); }
    }

    [Fact]
    public void UpdateMenuChecksThenInstallsAndKeepsAutoChoice()
    {
        // A manifest for the running version makes the launch check end in none.
        Manifest(Ver.V, new byte[] { 1 });
        Start("--control");
        Assert.Equal("none", Updater.State);
        Manifest("2.0", new byte[] { 1, 2 }, badSig: true);
        // With RadioBusy set, the click must leave the state unchanged.
        Updater.RadioBusy = true;
        Click("Update");
        Assert.Equal("none", Updater.State);
        Updater.RadioBusy = false;
        Click("Update");
        // The flipped signature makes the check fail.
        Until(() => Updater.State == "failed");
        Manifest("2.0", new byte[] { 1, 2 });
        Click("Update");
        Until(() => Shown().Contains("found"));
        // The second click on Update installs because the state is now found.
        Click("Update");
        Until(() => Updater.State == "verified");
        // A verified installer is kept under its version's name in the temp folder.
        Assert.True(File.Exists(Path.Combine(Path.GetTempPath(), "sakina-update", "SakinaSetup-2.0.exe")));

        string off = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sakina", "auto-off");
        Click("Automatic updates");
        Assert.True(File.Exists(off) && !Updater.Auto);
        Click("Automatic updates");
        Assert.True(!File.Exists(off) && Updater.Auto);
    }

    [Fact]
    public async Task InstallRejectsWrongHashAndOtherHost()
    {
        Start();
        string file = Path.Combine(Path.GetTempPath(), "sakina-update", "SakinaSetup-3.0.exe");
        Manifest("3.0", new byte[] { 1 });
        // The served bytes no longer match the signed hash, so the install must fail and leave no
        // file.
        site["/setup.exe"] = new byte[] { 2 };
        await Updater.Check(true);
        await Updater.Install();
        Assert.Equal("failed", Updater.State);
        Assert.False(File.Exists(file));
        // The bytes and hash now agree; only the host name differs from the site's, and the
        // install still fails.
        Manifest("3.0", new byte[] { 1 }, url.Replace("127.0.0.1", "localhost") + "/setup.exe");
        await Updater.Check(true);
        await Updater.Install();
        Assert.Equal("failed", Updater.State);
    }

    [Fact]
    public void StartFetchesMissingAndWrongSizeMedia()
    {
        string app = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app/");
        Directory.CreateDirectory(app + "d");
        // short.bin holds 1 byte against 3 listed, kept.bin matches its 2, missing.bin is absent,
        // and d/wrong.bin sits in a subfolder with 1 byte against 3.
        File.WriteAllText(app + "media.json", "[{\"path\":\"short.bin\",\"size\":3},{\"path\":\"kept.bin\",\"size\":2}," +
            "{\"path\":\"missing.bin\",\"size\":3},{\"path\":\"d/wrong.bin\",\"size\":3}]");
        File.WriteAllText(app + "short.bin", "o");
        File.WriteAllText(app + "kept.bin", "ok");
        File.WriteAllText(app + "d/wrong.bin", "o");
        foreach (var f in new[] { "short.bin", "kept.bin", "missing.bin", "d/wrong.bin" })
            site["/media/" + f] = Encoding.ASCII.GetBytes(f == "short.bin" || f == "kept.bin" ? "ne" : "new");
        try
        {
            Start();
            Until(() => File.ReadAllText(app + "d/wrong.bin") == "new");
            Assert.Equal("new", File.ReadAllText(app + "missing.bin"));
            Assert.Equal("ok", File.ReadAllText(app + "kept.bin"));
            // The rejected download leaves the old file and no .part file.
            Assert.Equal("o", File.ReadAllText(app + "short.bin"));
            Assert.False(File.Exists(app + "short.bin.part"));
        }
        finally { Directory.Delete(app, true); }
    }
}
