/*
 * Checks a release dictionary, downloads and verifies its package into a fresh staging folder, and
 * starts a PowerShell script that must signal readiness. Callers run Validate or IsNewer on the
 * offered data, then Prepare to stage the folder, then Launch with the path it returns. Prepare
 * calls Validate itself and deletes its folder on any failure. Every rejection is raised as
 * IOException, which SelfTest relies on to tell refused input from other errors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Alritra.Connector
{
    internal static class ConnectorUpdater
    {
        /// <summary>
        /// Milliseconds, used both for waiting on the response and for each read of the download
        /// stream.
        /// </summary>
        private const int Timeout = 30000;
        /// <summary>
        /// A null dictionary, a missing key or unparsable text such as "1.x" all throw IOException,
        /// so every caller gets either a Version or an exception.
        /// </summary>
        internal static Version Target(Dictionary<string, object> release)
        {
            object value; Version result;
            if (release == null || !release.TryGetValue("version", out value) ||
                !Version.TryParse(Convert.ToString(value), out result)) throw new IOException("Updateversion fehlt.");
            return result;
        }

        internal static bool IsNewer(Dictionary<string, object> release)
        {
            return Target(release) > new Version(ConnectorVersion.Technical);
        }

        internal static void Validate(Dictionary<string, object> r)
        {
            // Target is called here only for its check; its result is discarded.
            Target(r); object v; if (!r.TryGetValue("download_url", out v)) throw new IOException("Downloadadresse fehlt.");
            Uri u;
            // The URL must be absolute https on the fixed host with the default port and no user
            // info, query or fragment. It must also lie under the fixed path prefix, compared
            // case-sensitively, and end in .zip in any case.
            if (!Uri.TryCreate(Convert.ToString(v), UriKind.Absolute, out u) ||
                u.Scheme != "https" || u.Host != "media.base44.com" || !u.IsDefaultPort || u.UserInfo != "" ||
                !u.AbsolutePath.StartsWith("/files/public/YOUR_APP_ID/", StringComparison.Ordinal) ||
                !u.AbsolutePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || u.Query != "" || u.Fragment != "")
                throw new IOException("Updateadresse nicht zugelassen.");
            // Only 64 lowercase hex characters pass, so an uppercase digest is refused.
            if (!r.TryGetValue("sha256", out v) || !System.Text.RegularExpressions.Regex.IsMatch(Convert.ToString(v), "^[a-f0-9]{64}$"))
                throw new IOException("Updatepruefsumme fehlt.");
            if (!r.TryGetValue("package_size", out v)) throw new IOException("Updategroesse fehlt.");
            // The size must parse as a long between 1024 and 20971520 bytes inclusive.
            long size; if (!long.TryParse(Convert.ToString(v), out size) || size < 1024 || size > 20971520)
                throw new IOException("Updategroesse ungueltig.");
        }

        internal static string Prepare(Dictionary<string, object> release, string home,
            CancellationToken cancel)
        {
            Validate(release);
            string dir = Path.Combine(home, "Updates", Target(release) + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string package = Path.Combine(dir, "package.zip");
            string sha = Convert.ToString(release["sha256"]);
            long expected = Convert.ToInt64(release["package_size"]);
            long downloaded = 0;
            var request = (HttpWebRequest)WebRequest.Create(Convert.ToString(release["download_url"]));
            // Redirects are not followed, so a redirect response fails the OK status check below.
            request.AllowAutoRedirect = false; request.Timeout = Timeout; request.ReadWriteTimeout = Timeout;
            try
            {
                // Cancelling aborts the request so a blocked GetResponse or Read ends. The
                // registration is released when the using block ends.
                using (cancel.Register(delegate { request.Abort(); }))
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode != HttpStatusCode.OK) throw new IOException("Update-Download nicht verfuegbar.");
                    // A ContentLength of -1 means the header is absent; the length is then left to
                    // the byte count below.
                    if (response.ContentLength >= 0 && response.ContentLength != expected)
                        throw new IOException("Updategroesse stimmt nicht.");
                    using (var input = response.GetResponseStream())
                    using (var output = File.Create(package))
                    {
                        byte[] buf = new byte[65536]; int n;
                        while ((n = input.Read(buf, 0, buf.Length)) > 0)
                        {
                            // Cancellation is checked after each chunk. The running total stops
                            // the download as soon as it passes the expected size, before that
                            // chunk is written.
                            cancel.ThrowIfCancellationRequested(); downloaded += n;
                            if (downloaded > expected) throw new IOException("Update ist zu gross.");
                            output.Write(buf, 0, n);
                        }
                    }
                }
                // A short body passes the loop, so the exact length is checked again here before
                // the whole file is read back and hashed.
                if (downloaded != expected || Daten.Hash(File.ReadAllBytes(package)) != sha)
                    throw new IOException("Update-Pruefsumme oder Groesse stimmt nicht. Bestehende Installation bleibt erhalten.");
                // Update.ps1 comes from the running program's folder; if it is missing, File.Copy
                // throws and the staging folder is removed.
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Update.ps1"),
                    Path.Combine(dir, "Update.ps1"));
                // release.json hands the script the version, the digest and this process's id.
                File.WriteAllText(Path.Combine(dir, "release.json"), Daten.Json.Serialize(new {
                    version = Target(release).ToString(),
                    sha256 = sha,
                    parent_pid = Process.GetCurrentProcess().Id
                }), Encoding.UTF8);
                return dir;
            }
            catch { try { Directory.Delete(dir, true); } catch (IOException) {} throw; }
        }

        internal static void Launch(string dir)
        {
            string script = Path.Combine(dir, "Update.ps1");
            // The Windows PowerShell path is built from the System folder rather than looked up on
            // PATH.
            string shell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                "WindowsPowerShell", "v1.0", "powershell.exe");
            var process = Process.Start(new ProcessStartInfo(shell,
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + script + "\"")
            { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = dir });
            if (process == null) throw new IOException("Updater konnte nicht gestartet werden.");
            using (process)
            {
                // Polls up to 300 times at 100 ms, about 30 seconds, for the script to create a
                // file named ready. If the script exits first or time runs out, this throws
                // without ending the script's process.
                for (int i = 0; i < 300; i++)
                {
                    if (File.Exists(Path.Combine(dir, "ready"))) return;
                    if (process.HasExited)
                        throw new IOException("Update-Vorprüfung fehlgeschlagen. Siehe Update-Protokoll.txt im Datenordner/Updates.");
                    Thread.Sleep(100);
                }
                throw new IOException("Update-Vorprüfung noch nicht bestätigt. Bestehender Connector bleibt geöffnet.");
            }
        }

        internal static void SelfTest()
        {
            // An integer package_size still passes, because Validate reads it through
            // Convert.ToString.
            var release = new Dictionary<string, object> {{ "version", "1.8.87.23" },
                { "download_url", "https://media.base44.com/files/public/YOUR_APP_ID/update.zip" },
                { "sha256", new string('a', 64) }, { "package_size", 6000000 }};
            Validate(release); if (!IsNewer(release)) throw new Exception("new update ignored");
            release["version"] = ConnectorVersion.Technical; if (IsNewer(release)) throw new Exception("same version update");
            release["version"] = "1.6.0.16"; if (IsNewer(release)) throw new Exception("downgrade allowed");
            // Each URL breaks one rule: plain http, another host, another path. Validate must
            // throw IOException for each; the "unsafe update accepted" exception is not caught and
            // escapes.
            foreach (string url in new[] {
                "http://media.base44.com/files/public/YOUR_APP_ID/update.zip",
                "https://evil.example/update.zip",
                "https://media.base44.com/files/public/other/update.zip"})
            {
                release["download_url"] = url;
                try { Validate(release); throw new Exception("unsafe update accepted"); }
                catch (IOException) {}
            }
        }
    }
}
