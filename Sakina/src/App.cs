/*
 * Runs the program's Windows Forms loop and the control center window, a label that shows the
 * status JSON from Updater plus a File menu. The constructor registers a thread-pool wait on a
 * named event so that another launch can bring the window forward, then starts the launch check
 * and the media fetch. Calls from other threads reach the UI thread through the hidden control
 * `ui`. The file marker `AutoOff` is the only stored form of the automatic-updates choice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// The running program: its message loop, the named event that opens the control center,
// and the control center window, which shows the Updater's status message.
class App
{
    public static App I;
    public readonly ApplicationContext Ctx = new ApplicationContext();
    public readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
    // Kept beside install-id.txt; while it exists, updates are not applied by themselves.
    static readonly string AutoOff = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "Sakina", "auto-off");
    readonly Control ui = new Control();   // hands calls from other threads to the UI thread
    readonly RegisteredWaitHandle open;
    Form control;
    Label status;
    ToolStripMenuItem auto;

    public App(bool control)
    {
        I = this;
        // The handle must exist before any thread-pool callback calls BeginInvoke on it, so it is
        // created before the wait is registered.
        ui.CreateControl();
        var ev = new EventWaitHandle(false, EventResetMode.AutoReset, Program.OpenControlEvent);
        open = ThreadPool.RegisterWaitForSingleObject(ev,
            (s, t) => ui.BeginInvoke((Action)OpenControl), null, Timeout.Infinite, false);
        Updater.Auto = !File.Exists(AutoOff);
        if (control) OpenControl();
        Start();
    }

    async void Start()
    {
        // The media fetch waits until the launch check has finished.
        await Updater.Check(false);
        await Updater.EnsureMedia();
    }

    void OpenControl()
    {
        // A closed window is disposed, so it is rebuilt; an open one is only brought to the front.
        if (control == null || control.IsDisposed)
        {
            control = new Form { Text = "Control center", Width = 420, Height = 260 };
            status = new Label { Dock = DockStyle.Fill, Padding = new Padding(8) };
            auto = new ToolStripMenuItem("Automatic updates", null, (s, e) => ToggleAuto());
            var file = new ToolStripMenuItem("File");
            file.DropDownItems.Add("Update", null, (s, e) => Update());
            file.DropDownItems.Add(auto);
            file.DropDownItems.Add("Quit", null, (s, e) => Quit());
            var menu = new MenuStrip();
            menu.Items.Add(file);
            control.Controls.Add(status);
            control.Controls.Add(menu);
            control.MainMenuStrip = menu;
            Show(Updater.StatusJson());
            control.Show();
        }
        control.Activate();
    }

    void Update()
    {
        // While RadioBusy is set, the menu item does nothing.
        if (Updater.RadioBusy) return;
        // The same item installs when an update has been found and checks otherwise.
        if (Updater.State == "found") _ = Updater.Install();
        else _ = Updater.Check(true);
    }

    void ToggleAuto()
    {
        Updater.Auto = !Updater.Auto;
        Directory.CreateDirectory(Path.GetDirectoryName(AutoOff));
        if (Updater.Auto) File.Delete(AutoOff); else File.WriteAllText(AutoOff, "");
        PostControl(Updater.StatusJson());
    }

    void Show(string json)
    {
        var m = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
        status.Text = "Update: " + m["state"] + "\nThis version: " + m["cur"] +
                      "\nNew version: " + m["version"] + "\n\n" + m["notes"];
        auto.Checked = (bool)m["auto"];
    }

    public void PostControl(string json)
    {
        // Called from another thread, it re-posts itself to the UI thread; on the UI thread, it
        // updates only a window that is still open.
        if (ui.InvokeRequired) ui.BeginInvoke((Action<string>)PostControl, json);
        else if (control != null && !control.IsDisposed) Show(json);
    }

    public void Quit()
    {
        // The wait is unregistered first so that no later signal can post OpenControl after the
        // loop has ended.
        open.Unregister(null);
        ui.BeginInvoke((Action)Ctx.ExitThread);
    }
}
