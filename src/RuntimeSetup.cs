/*
 * Downloads three helper executables into a tools folder under the helper directory, then runs a
 * setup script with the downloaded node.exe. Ensure holds an exclusive lock file for the whole
 * sequence. Download fetches each file over HTTPS into a uniquely named partial file and compares
 * its FirstRun.Hash digest with an expected string. InstallVerified then puts the file in place
 * only when the target is absent, or when its digest is on a list of known earlier digests. Digest
 * returns null for a missing file, and callers read that as not installed. An existing file that
 * matches no known digest is left in place, and setup throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web;
using System.IO.Compression;
using System.Security.AccessControl;

namespace CyvoRix
{
    /// <summary>
    /// Every step compares digest strings, so a changed or unknown file stops setup instead of
    /// being replaced.
    /// </summary>
    public static class RuntimeSetup
    {
        /// <summary>
        /// Steps run in a fixed order because the closing script is started with the node.exe that
        /// the first download installs.
        /// </summary>
        public static void Ensure(string helper, Action<string> progress)
        {
            string tools = Path.Combine(helper, "tools");
            FirstRun.NoLinks(tools);
            Directory.CreateDirectory(tools);
            FirstRun.NoLinks(Path.Combine(tools, "download.lock"));
            // The lock stream is opened with FileShare.None and held until the script finishes, so
            // a second concurrent Ensure fails to open it rather than racing on the same partial
            // or staged files.
            using (new FileStream(Path.Combine(tools, "download.lock"), FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                Download(tools, "node.exe", "https://nodejs.org/dist/v24.22.1/win-x64/node.exe",
                    "d702daa815eabbff763c7d3808e235cf031cf2ca70211b56847bc72f51e240e5",
                    new[] { "3602f2bb1a10f2cbab4c36886218a33c1ab3db87290e73b033c46c77147d0237" }, 120000000, progress, "farsill runtime");
                Download(tools, "cloudflared.exe", "https://github.com/cloudflare/cloudflared/releases/download/2026.10.0/cloudflared-windows-amd64.exe",
                    "86aee4017b26625cee8484c113558f48effa4cd47f7aa05fcf425604e5d2b23c",
                    new string[0], 80000000, progress, "Secure connection tool");
                const string uvDigest = "9d2c061a89d51efe90beb970aa1928ae083e3bc8407463ffdb12c6ca916bfc10";
                string uvPath = Path.Combine(tools, "uv.exe");
                FirstRun.NoLinks(uvPath);
                // Digest returns null for a missing uv.exe, so this branch covers both an absent
                // and a modified copy. The next line separates them, and only an absent one is
                // downloaded.
                if (Digest(uvPath) != uvDigest) {
                    if (File.Exists(uvPath)) throw new InvalidOperationException("An existing Python setup runtime was customized. It was kept.");
                    Download(tools, "uv-0.13.3.zip", "https://github.com/astral-sh/uv/releases/download/0.13.3/uv-x86_64-pc-windows-msvc.zip",
                        "bb701bd35b586c45966654ea2703c9bd116a6a4fc0a8ca755bd644c2c41c5ebe", new string[0], 80000000, progress, "Python setup tool");
                    // Each attempt extracts to a fresh random name, and the finally block deletes
                    // that staging file whether install succeeds or throws.
                    string staged = Path.Combine(tools, "uv-stage-" + Guid.NewGuid().ToString("N"));
                    try {
                        using (ZipArchive archive = ZipFile.OpenRead(Path.Combine(tools, "uv-0.13.3.zip"))) {
                            ZipArchiveEntry entry = archive.GetEntry("uv.exe");
                            // The declared uncompressed size is capped at 100,000,000 bytes before
                            // anything is extracted.
                            if (entry == null || entry.Length > 100000000) throw new InvalidDataException("Python setup runtime is missing.");
                            using (Stream input = entry.Open()) using (var output = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None)) input.CopyTo(output);
                        }
                        InstallVerified(uvPath, staged, uvDigest, new string[0]);
                    } finally { if (File.Exists(staged)) File.Delete(staged); }
                }
                progress("Preparing Python and document previews…");
                RunHelper(helper, "windows-runtime.mjs", "", 600000);
            }
        }
        /// <summary>
        /// The script path and an optional argument are quoted and passed to node.exe, with the
        /// helper directory as the working directory. An empty or null argument adds nothing to the
        /// command line.
        /// </summary>
        public static void RunHelper(string helper, string script, string argument, int timeout)
        {
            var startInfo = new ProcessStartInfo(Path.Combine(helper, "tools", "node.exe"),
                HelperController.Quote(Path.Combine(helper,script)) + (string.IsNullOrEmpty(argument)?"" : " " + HelperController.Quote(argument))) {
                WorkingDirectory=helper,
                UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,
                RedirectStandardOutput=true,RedirectStandardError=true};

            using (var process = Process.Start(startInfo)) {
                // Both pipes are drained asynchronously before waiting, because a child that fills
                // an unread pipe buffer would block and never exit.
                var readOutput = process.StandardOutput.ReadToEndAsync();
                var readError = process.StandardError.ReadToEndAsync();
                // On timeout this throws without waiting further; the timeout is in milliseconds,
                // so 600000 in Ensure is ten minutes.
                if (!process.WaitForExit(timeout))
                    throw new InvalidOperationException("Setup is still running. Wait before retrying; completed files are kept.");
                Task.WaitAll(readOutput, readError);
                // Error output shorter than 2000 characters is trimmed and shown as the message;
                // longer output is replaced by a generic retry message.
                if (process.ExitCode != 0) throw new InvalidOperationException(readError.Result.Length < 2000
                    ? readError.Result.Trim()
                    : "Setup stopped safely. Check the connection, then retry.");
            }
        }
        internal static string Digest(string file)
        {
            FirstRun.NoLinks(file);
            if (!File.Exists(file)) return null;
            using (var stream = File.OpenRead(file)) return FirstRun.Hash(stream);
        }
        /// <summary>
        /// The caller deletes the staged file in its own finally block, so returning early here,
        /// for example when the target already matches, leaves no leftover.
        /// </summary>
        internal static void InstallVerified(string target, string staged, string expected, string[] previous)
        {
            if (Digest(staged) != expected) throw new InvalidOperationException("The runtime download could not be verified. The existing runtime was kept.");
            string current = Digest(target);
            if (current == expected) return;
            if (current == null) { File.Move(staged, target); return; }
            // An existing target whose digest is not in previous is treated as customized or newer
            // and left untouched.
            if (Array.IndexOf(previous, current) < 0) throw new InvalidOperationException("This runtime was customized or is newer than this installer. It was kept.");
            // The recovery copy is named after the digest it holds, for example
            // node.exe.previous-<digest>, so each earlier version gets its own name.
            string backup = target + ".previous-" + current;
            FirstRun.NoLinks(backup);
            string backupDigest = Digest(backup);
            if (backupDigest != null && backupDigest != current) throw new InvalidOperationException("An existing runtime recovery copy differs. It was kept; setup cannot continue.");
            // The target is opened with FileShare.None and rehashed, then hashed once more, so a
            // change made after the first Digest call stops the replace.
            using (var guard = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.None))
                if (FirstRun.Hash(guard) != current) throw new InvalidOperationException("The runtime changed during setup. Retry.");
            if (Digest(target) != current) throw new InvalidOperationException("The runtime changed during setup. Retry.");
            // A backup path is passed only when no recovery copy exists yet. When one exists, its
            // digest already matched current above, and it is kept as it is.
            File.Replace(staged, target, backupDigest == null ? backup : null);
            if (Digest(target) != expected) throw new InvalidOperationException("The installed runtime needs repair. Its previous verified copy was kept.");
        }
        static void Download(string directory, string name, string url, string expected, string[] previous, long maximum, Action<string> progress, string label)
        {
            string file = Path.Combine(directory, name); FirstRun.NoLinks(file);
            if (File.Exists(file)) {
                // A file that already matches is kept, and nothing is downloaded.
                using (var stream = File.OpenRead(file)) if (FirstRun.Hash(stream) == expected) return;
                if (Array.IndexOf(previous, Digest(file)) < 0)
                    throw new InvalidOperationException("An existing " + label.ToLowerInvariant() + " was customized or is newer than this installer. It was kept.");
            }
            string partial = Path.Combine(directory, name + ".download-" + Guid.NewGuid().ToString("N"));
            try {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                Uri target = new Uri(url);
                // Six requests are allowed, so up to five redirects can be followed before a final
                // 200. A sixth redirect ends the loop and throws below.
                for (int redirect = 0; redirect < 6; redirect++) {
                    if (target.Scheme != "https") throw new InvalidOperationException("The runtime download did not use a secure connection.");
                    var request = (HttpWebRequest)WebRequest.Create(target);
                    request.AllowAutoRedirect = false; request.Timeout = 30000; request.ReadWriteTimeout = 30000;
                    using (var response = (HttpWebResponse)request.GetResponse()) {
                        // Relative Location headers resolve against the current URI, and the next
                        // pass checks the new URI's scheme again before requesting it.
                        if ((int)response.StatusCode >= 300 && (int)response.StatusCode < 400) { target = new Uri(target, response.Headers["Location"]); continue; }
                        if ((int)response.StatusCode != 200 || response.ContentLength > maximum) throw new InvalidOperationException("Unexpected runtime download. Please retry setup.");
                        progress("Downloading " + label.ToLowerInvariant() + "…");
                        using (Stream network = response.GetResponseStream())
                        using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                            byte[] buffer = new byte[65536]; long total = 0; int read; int shown = -1;
                            while ((read = network.Read(buffer, 0, buffer.Length)) > 0) {
                                // The byte count is checked while reading, so a missing or
                                // understated Content-Length still cannot exceed maximum.
                                total += read; if (total > maximum) throw new InvalidOperationException("Runtime download exceeded its expected size.");
                                output.Write(buffer, 0, read);
                                // With a known length, 25,000,000 of 50,000,000 bytes gives 50%.
                                // Without one, 3,145,728 bytes shows as 3 MB. Progress is reported
                                // only when this number changes.
                                int percent = response.ContentLength > 0 ? (int)(total * 100 / response.ContentLength) : (int)(total / 1048576);
                                if (percent != shown) { shown = percent; progress(label + " · " + percent + (response.ContentLength > 0 ? "%" : " MB")); }
                            }
                            // Flushing to disk before the stream closes means the hash check below
                            // reads the data that was actually written.
                            output.Flush(true);
                        }
                        progress("Verifying " + label.ToLowerInvariant() + "…");
                        // The partial file is hashed here, and InstallVerified hashes it again
                        // before moving it into place.
                        using (var check = File.OpenRead(partial)) if (FirstRun.Hash(check) != expected)
                            throw new InvalidOperationException("The runtime download could not be verified. Nothing from it was installed. Retry setup.");
                        progress("Installing verified " + label.ToLowerInvariant() + "…");
                        InstallVerified(file, partial, expected, previous); return;
                    }
                }
                throw new InvalidOperationException("Too many download redirects. Please retry setup.");
            } finally { if (File.Exists(partial)) File.Delete(partial); }
        }
    }
}
