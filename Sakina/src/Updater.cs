using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// Signed in-app updates. One signed manifest (payload+sig), served by the same
// Cloudflare endpoint as the app. The public key is baked into the binary, so a
// compromised endpoint can serve a valid package but cannot forge a signature,
// and the SHA-256 in the manifest is the last check. Verify first, run it second (or never).
//
//   state: idle | checking | found | downloading | verified | failed | none
static class Updater
{
    public static string Site
    {
        get
        {
            // A non-empty SAKINA_UPDATE_SITE points every update and media download at another
            // address, such as a server on this machine.
            var site = Environment.GetEnvironmentVariable("SAKINA_UPDATE_SITE");
            return string.IsNullOrEmpty(site) ? "https://updates.example" : site;
        }
    }

    public static string State = "idle";
    public static string NewVersion = "";
    public static string Notes = "";
    public static bool Auto = true;
    public static bool RadioBusy = false;   // File > Update refuses mid-radio
    static bool busy;
    static string url = "", sha = "";
    static readonly JavaScriptSerializer json = new JavaScriptSerializer();

    public static string Current
    {
        get
        {
            // A non-empty SAKINA_FAKE_VER replaces the built-in version for comparison and status,
            // but the User-Agent still sends Ver.V.
            var fake = Environment.GetEnvironmentVariable("SAKINA_FAKE_VER");
            return string.IsNullOrEmpty(fake) ? Ver.V : fake;
        }
    }

    // "Put Sakina in your Start menu" only makes sense for the installed copy.
    public static bool Installed
    {
        // Only a path containing \Programs\Sakina\ counts as installed, and only then does an
        // update run the installer.
        get { return Application.ExecutablePath.IndexOf("\\Programs\\Sakina\\",
            StringComparison.OrdinalIgnoreCase) >= 0; }
    }

    static WebClient Client()
    {
        // Sets the process-wide protocol list, so it affects every later request in the app.
        ServicePointManager.SecurityProtocol =
            SecurityProtocolType.Tls13 | SecurityProtocolType.Tls12;
        return new WebClient { Headers = { { "User-Agent", "Sakina/" + Ver.V } },
                               Encoding = Encoding.UTF8 };
    }

    // 1.0.3 > 1.0.2; versions that do not parse compare as plain strings.
    static int Cmp(string a, string b)
    {
        Version va, vb;
        // Both strings must parse for numeric ordering: "1.0.10" vs "1.0.9" gives 10 > 9. If
        // either fails to parse, ordinal comparison puts "1.0.10" below "1.0.9".
        if (!Version.TryParse(a, out va) || !Version.TryParse(b, out vb))
            return string.Compare(a, b, StringComparison.Ordinal);
        return va.CompareTo(vb);
    }

    // The UI listens for this message; state never replays, so send on every
    // change and a control center that opens later reads the last one from here.
    public static string StatusJson()
    {
        // Only Notes goes through the serializer to escape quotes and newlines; the other values
        // are inserted as they stand.
        return "{\"cmd\":\"update\",\"state\":\"" + State + "\",\"cur\":\"" + Current +
               "\",\"version\":\"" + NewVersion + "\",\"notes\":" + json.Serialize(Notes) +
               ",\"auto\":" + (Auto ? "true" : "false") +
               ",\"installed\":" + (Installed ? "true" : "false") + "}";
    }

    static void Tell() { App.I.PostControl(StatusJson()); }

    // Random, holds no name. 32 hex chars; kept in %LocalAppData%\Sakina.
    static string InstallId()
    {
        try
        {
            string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                    "Sakina", "install-id.txt");
            // A stored value is reused only if it is exactly 32 characters; anything else is
            // replaced with a fresh id.
            if (File.Exists(p)) { string s = File.ReadAllText(p).Trim(); if (s.Length == 32) return s; }
            string id = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, id);
            return id;
        }
        catch { return ""; }
    }

    public static async Task Check(bool manual)
    {
        // One check or install at a time; a second call while one is running returns without doing
        // anything.
        if (busy) return;
        busy = true;
        State = "checking";
        Tell();
        try
        {
            string body;
            using (var w = Client())
                body = await w.DownloadStringTaskAsync(
                    Site + "/u/channel.json?t=" + DateTime.UtcNow.Ticks +
                    "&id=" + InstallId() + "&v=" + Current);

            var env = json.Deserialize<Dictionary<string, object>>(body);
            byte[] payload = Convert.FromBase64String((string)env["payload"]);
            byte[] sig = Convert.FromBase64String((string)env["sig"]);

            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(Ver.PubKey);
                // No silent SHA-1 fallback.
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), sig))
                    throw new Exception("bad signature");
            }

            // The payload is parsed only after the signature check passes, so every field read
            // below comes from signed bytes.
            var m = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(payload));
            NewVersion = (string)m["version"];
            url = (string)m["url"];
            sha = ((string)m["sha256"]).ToLowerInvariant();
            Notes = m.ContainsKey("notes") ? (string)m["notes"] : "";
            State = Cmp(NewVersion, Current) > 0 ? "found" : "none";
        }
        catch { State = "failed"; }   // offline is not worth reporting loudly
        // Cleared before the auto-install below, because Install returns at once while busy is
        // set.
        busy = false;
        Tell();

        // Quiet launch check applies itself; a manual check or a user who turned
        // that off asks first.
        if (State == "found" && Auto && !manual && Installed && !RadioBusy)
            await Install();
    }

    public static async Task Install()
    {
        if (busy || State != "found") return;
        busy = true;
        State = "downloading";
        Tell();
        try
        {
            // The trailing "/" matters: a host such as "updates.example.other" shares the prefix
            // but fails this test.
            if (!url.StartsWith(Site + "/", StringComparison.OrdinalIgnoreCase))
                throw new Exception("unexpected host");
            string dir = Path.Combine(Path.GetTempPath(), "sakina-update");
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "SakinaSetup-" + NewVersion + ".exe");   // versioned, never clobbered
            using (var w = Client())
                await w.DownloadFileTaskAsync(url, file);

            string got;
            using (var fs = File.OpenRead(file))
                using (var h = SHA256.Create())
                    got = BitConverter.ToString(h.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            // Both sides are lowercase hex (the manifest value is lowered on read), so case
            // differences never cause a mismatch. A file that fails is deleted before anything can
            // run it.
            if (got != sha) { File.Delete(file); throw new Exception("hash mismatch"); }

            // A dry run, or a copy outside the install folder, stops at "verified" and leaves the
            // checked installer on disk.
            if (Environment.GetEnvironmentVariable("SAKINA_UPDATE_DRY") == "1" || !Installed)
            {
                State = "verified";
                busy = false;
                Tell();
                return;
            }

            // Run the verified installer silently, then quit so it can replace the app.
            var psi = new System.Diagnostics.ProcessStartInfo(file, "/silent");
            psi.UseShellExecute = false;
            System.Diagnostics.Process.Start(psi);
            // The app exits right after starting the installer, without waiting for it.
            App.I.Quit();
        }
        catch
        {
            State = "failed";
            busy = false;
            Tell();
        }
    }

    // Fetches each file listed in app\media.json that is missing or has the wrong
    // size. A download lands in a .part file and is moved into place only when its
    // size matches, so a killed download leaves the old file alone.
    public static async Task EnsureMedia()
    {
        try
        {
            string mj = Path.Combine(App.I.BaseDir, "app", "media.json");
            if (!File.Exists(mj)) return;
            var list = json.Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(mj));
            foreach (var m in list)
            {
                string rel = (string)m["path"];
                long size = Convert.ToInt64(m["size"]);
                string dst = Path.Combine(App.I.BaseDir, "app", rel.Replace('/', Path.DirectorySeparatorChar));
                // Size is the only test, so a file of the right length but wrong content is kept.
                if (File.Exists(dst) && new FileInfo(dst).Length == size) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                string part = dst + ".part";
                try
                {
                    using (var w = Client())
                        await w.DownloadFileTaskAsync(Site + "/media/" + rel, part);
                    if (new FileInfo(part).Length == size)
                    {
                        // File.Move throws if the destination exists, so the old file is removed
                        // first.
                        if (File.Exists(dst)) File.Delete(dst);
                        File.Move(part, dst);
                    }
                    else File.Delete(part);
                }
                catch { try { File.Delete(part); } catch { } }
            }
        }
        catch { }
    }
}
