/*
 * Keeps one copy of the widget running: a named mutex detects an earlier process, to which a
 * second launch with --control signals through a named event before exiting; otherwise it runs
 * App's context.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

static class Program {
    public const string OpenControlEvent = "Sakina.OpenControl.Event";

    [STAThread]
    static void Main(string[] args)
    {
        // Single instance
        bool created;
        // The mutex stays owned until Run returns, so later launches see created as false.
        using (var mtx = new Mutex(true, "Sakina.Widget.SingleInstance", out created)) {
            if (!created) {
                // If already running, hand off focus request
                if (args.Contains("--control"))
                {
                    // OpenExisting throws when no such event exists; the signal is then dropped.
                    try {
                        EventWaitHandle.OpenExisting(OpenControlEvent).Set();
                    } catch { }
                }
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var app = new App(args.Contains("--control"));
            Application.Run(app.Ctx);
        }
    }
}
