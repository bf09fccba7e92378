using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

internal static class Launcher {
    [STAThread]
    static void Main() {
        // Any failure to open or set the named event, not only its absence, falls through to
        // launching a new instance.
        try {
            // If control center is already running, tell it to open instead of spawning a helper app.
            EventWaitHandle.OpenExisting("Sakina.OpenControl.Event").Set();
            // Returning here keeps a second copy from starting while one is running.
            return;
        } catch { }
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sakina.exe");
        ProcessStartInfo psi = new ProcessStartInfo(exe, "--control");
        psi.UseShellExecute = false;
        // Working directory is set to this launcher's folder so the started app resolves relative
        // paths there, not the caller's directory.
        psi.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
        Process.Start(psi);
    }
}
