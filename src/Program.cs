/*
 * Starts the desktop app: it finds and checks a helper folder, then forwards to a newer copy of
 * the app inside it, writes a status file for --check, renders a window to PNG for
 * --render-preview, or runs one main window per session. HelperSettings.Load reads the helper's
 * config.json and optional .runtime/remote.json into a settings object. LocalClient calls the
 * helper's loopback HTTP API on that port and sends the owner token from the user profile only
 * after the helper proves it holds the token. Json wraps JavaScriptSerializer with lookups that
 * return empty defaults, and ResponseLinks runs a helper script under node, then rereads its state
 * file to confirm the change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CyvoRix {
  public static class Program {
    /// <summary>
    /// An existing helper found by FirstRun.ExistingHelper wins; otherwise helperDirectory from the
    /// embedded defaults.json is used, or FirstRun.Helper when that value is blank or missing.
    /// </summary>
    public static string DefaultHelper() {
      string existing = FirstRun.ExistingHelper(null);
      if (existing != null) return existing;
      using (var reader = new StreamReader(Assembly.GetExecutingAssembly()
        .GetManifestResourceStream("defaults.json"))) {
        string configured = Json.Text(Json.Parse(reader.ReadToEnd()), "helperDirectory");
        return String.IsNullOrWhiteSpace(configured) ? FirstRun.Helper : configured;
      }
    }

    /// <summary>
    /// The choice is layered, with later sources winning: the default, then desktop.json beside the
    /// executable, then the argument after the first "--helper". Example: args { "--helper", "D:\h"
    /// } gives index 0 and 1 &lt; 2, so D:\h is loaded; a trailing "--helper" with no value is
    /// ignored.
    /// </summary>
    public static HelperSettings FindHelper(string[] args) {
      string selection = DefaultHelper();
      string sidecar = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "desktop.json");
      if (File.Exists(sidecar)) {
        // A desktop.json without a helper folder keeps the default.
        string configured = Json.Text(Json.Read(sidecar), "helperDirectory");
        if (!String.IsNullOrWhiteSpace(configured)) selection = configured;
      }

      int index = Array.IndexOf(args, "--helper");
      if (index >= 0 && index + 1 < args.Length) selection = args[index + 1];
      return HelperSettings.Load(selection);
    }

    [STAThread]
    public static int Main(string[] args) {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      try {
        HelperSettings settings;
        try {
          settings = FindHelper(args);
        } catch {
          // Headless modes rethrow, so the outer catch returns 1 with no dialog; interactive runs
          // fall back to the first-run window.
          if (args.Contains("--check") || args.Contains("--render-preview")) {
            throw;
          }
          using (var first = new FirstRunWindow(null, false)) {
            Application.Run(first);
            // Closing the first-run window without asking to open files ends the program with 0.
            if (!first.OpenFilesRequested) return 0;
            settings = HelperSettings.Load(first.SelectedHelperDirectory);
          }
        }
        // If a newer private application is present, hand the original
        // invocation to it before creating a window.
        string installed = Path.Combine(settings.DirectoryPath, "desktop", "Meldevio.exe");
        // Forwarding happens only in interactive runs, when the folder holds a desktop executable
        // that is not this running file, compared by full path ignoring case.
        if (!args.Contains("--check") && !args.Contains("--render-preview")
          && File.Exists(installed) && !string.Equals(Path.GetFullPath(installed),
            Assembly.GetExecutingAssembly().Location, StringComparison.OrdinalIgnoreCase)) {
          FirstRun.NoLinks(installed);
          object release;
          // The manifest sits in the parent of the helper folder and must list the executable; a
          // missing entry stops the launch.
          if (!Json.Read(Path.Combine(
              Path.GetDirectoryName(settings.DirectoryPath), "package-manifest.json"))
              .TryGetValue("helper/desktop/Meldevio.exe", out release)) {
            throw new InvalidOperationException("Updated app is not in the package manifest.");
          }
          var manifest = release as Dictionary<string, object>;
          using (var input = File.OpenRead(installed)) {
            // When the entry is not an object, manifest is null and Json.Text returns an empty
            // string for the expected hash.
            if (FirstRun.Hash(input) != Json.Text(manifest, "sha256")) {
              throw new InvalidOperationException("Updated app verification failed.");
            }
          }
          // Each original argument is quoted again, and the chosen helper folder is added as
          // --helper so the started copy reads the same helper.
          Process.Start(new ProcessStartInfo(installed,
            string.Join(" ", args.Select(HelperController.Quote)) + " --helper " + HelperController.Quote(settings.DirectoryPath)) {
            UseShellExecute = false
          });
          return 0;
        }

        // Writes a small JSON summary without a byte order mark and exits with 0 when the local
        // helper is online or 2 when it is not.
        int check = Array.IndexOf(args, "--check");
        if (check >= 0 && check + 1 < args.Length) {
          var snapshot = new HelperController(settings).Read(true);
          File.WriteAllText(args[check + 1], Json.Encode(new {
            snapshot.LocalOnline,
            snapshot.RemoteOnline,
            snapshot.ActiveEditors,
            Files = snapshot.Files.Count,
            snapshot.Version
          }), new UTF8Encoding(false));
          return snapshot.LocalOnline ? 0 : 2;
        }
        int preview = Array.IndexOf(args, "--render-preview");
        if (preview >= 0 && preview + 1 < args.Length) {
          using (var window = new DesktopWindow(settings, true)) {
            window.Apply(new HelperController(settings).Read(true));
            int page = Array.IndexOf(args, "--page");
            if (page >= 0 && page + 1 < args.Length) {
              // A page value that is not a number makes int.Parse throw, which the outer catch
              // turns into exit code 1 with no dialog.
              window.SelectPage(int.Parse(args[page + 1]));
            }
            window.ShowInTaskbar = false;
            window.StartPosition = FormStartPosition.Manual;
            // Placing the window far off screen lets it be shown, laid out and painted without
            // appearing; DoEvents handles the pending show and paint messages before DrawToBitmap
            // copies it.
            window.Location = new Point(-20000, -20000);
            window.Show();
            Application.DoEvents();
            window.PerformLayout();
            using (var image = new Bitmap(window.Width, window.Height)) {
              window.DrawToBitmap(image, new Rectangle(Point.Empty, window.Size));
              image.Save(args[preview + 1], System.Drawing.Imaging.ImageFormat.Png);
            }
            window.Close();
          }
          return 0;
        }
        // The named mutex under the Local prefix allows one instance per user session; a second
        // launch shows a notice and exits with 0.
        using (var instance = new Mutex(true, "Local\\DalmetixDesktop-0.1", out bool firstInstance)) {
          if (!firstInstance) {
            MessageBox.Show("dornerel is already running. Open its icon beside the clock.", "Meldevio");
            return 0;
          }
          using (var window = new DesktopWindow(settings, false)) {
            if (args.Contains("--background")) {
              window.Shown += (c, e) => window.Hide();
            }
            if (args.Contains("--connect")) {
              // With --connect, the shown window waits 4 seconds before calling
              // ChangeConnection(false).
              window.Shown += async (c, e) => {
                await Task.Delay(4000);
                await window.ChangeConnection(false);
              };
            }
            Application.Run(window);
          }
          // Released only after the message loop ends, so the mutex is held for the whole window
          // lifetime.
          instance.ReleaseMutex();
        }
        return 0;
      } catch (Exception) {
        // Any failure above, including a bad forwarded copy or an invalid helper, ends here with
        // 1; only interactive runs show the dialog.
        if (!args.Contains("--check") && !args.Contains("--render-preview")) {
          MessageBox.Show("dornerel could not find a valid helper installation. Run dornerel Setup and choose your existing pocket-files folder. Your files and connection settings have not been changed.",
            "Meldevio", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        return 1;
      }
    }
  }

  public static class ResponseLinks {
    /// <summary>
    /// A missing state file counts as enabled; once the file exists, only a literal true under
    /// "enabled" counts.
    /// </summary>
    public static bool DefaultEnabled(string helper) {
      string state = Path.Combine(helper, ".runtime", "response-links.json");
      if (!File.Exists(state)) return true;
      return Json.Flag(Json.Read(state), "enabled");
    }

    /// <summary>
    /// Search order: tools\node.exe in the helper, a fixed path under the user profile, then each
    /// PATH entry trimmed of spaces and quotes; it throws if none has node.exe.
    /// </summary>
    public static string NodePath(string helper) {
      string packaged = Path.Combine(helper, "tools", "node.exe");
      if (File.Exists(packaged)) return packaged;
      string current = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.UserProfile), ".cache\\codex-runtimes\\codex-primary-runtime\\dependencies\\node\\bin\\node.exe");
      if (File.Exists(current)) return current;
      string variable = Environment.GetEnvironmentVariable("PATH") ?? "";
      foreach (string directory in variable.Split(Path.PathSeparator)) {
        if (String.IsNullOrWhiteSpace(directory)) continue;
        string found = Path.Combine(directory.Trim().Trim('"'), "node.exe");
        if (File.Exists(found)) return found;
      }
      throw new InvalidOperationException("Node was not found. Complete the Meldevio helper setup, then run this installer again.");
    }

    public static void Configure(string helper, bool enabled) {
      string path = Path.Combine(Path.GetFullPath(helper), "setup-response-links.mjs");
      if (!File.Exists(path)) throw new InvalidOperationException("Update the Meldevio helper to include setup-response-links.mjs, then run this installer again.");
      using (var process = Process.Start(new ProcessStartInfo(NodePath(helper),
        HelperController.Quote(path) + (enabled ? " --enable" : " --disable")) {
          WorkingDirectory = Path.GetFullPath(helper), UseShellExecute = false,
          CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
          RedirectStandardOutput = true, RedirectStandardError = true
        })) {
        // Empty handlers with asynchronous reads drain both redirected pipes, so a chatty script
        // cannot block on a full pipe before WaitForExit returns.
        process.OutputDataReceived += delegate { };
        process.ErrorDataReceived += delegate { };
        process.BeginOutputReadLine(); process.BeginErrorReadLine();
        if (!process.WaitForExit(15000)) throw new InvalidOperationException("Reply-link setup is still responding. Wait a moment before retrying.");
        if (process.ExitCode != 0) {
          throw new InvalidOperationException("Reply-link setup did not finish. Ask your setup agent to run setup-response-links.mjs and check access to your Codex instructions, then retry.");
        }
        // A zero exit code is not enough: the state file is read again and must match the
        // requested value.
        if (DefaultEnabled(helper) != enabled) throw new InvalidOperationException("Reply-link preference could not be verified. Run setup again.");
      }
    }
  }

  public sealed class SharedRoot { public string Id, Name, Path; public bool OutputsOnly; }
  public sealed class RecentFile {
    public string Name, Root, Path, Folder, Kind, Modified;
    /// <summary>
    /// Example: Root "docs" and Path "a b.txt" give "?root=docs&amp;path=a+b.txt", since
    /// WebUtility.UrlEncode turns spaces into plus signs.
    /// </summary>
    public string Query => "?root=" + WebUtility.UrlEncode(Root) + "&path=" + WebUtility.UrlEncode(Path);
  }
  public sealed class FilePage {
    public int Total, Offset; public int? NextOffset; public bool Limited;
    public List<RecentFile> Files = new List<RecentFile>();
  }
  public sealed class Snapshot {
    public bool LocalOnline, RemoteOnline, ConnectorRunning, ActivityKnown;
    public int ActiveEditors;
    public string DeviceName, Version, Message;
    public List<RecentFile> Files = new List<RecentFile>();
  }

  public static class Json {
    public static Dictionary<string, object> Parse(string value) {
      // Allows JSON text up to 8 MiB; nested objects arrive as dictionaries, which Text, Flag,
      // Number and Items read.
      return new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 }
        .Deserialize<Dictionary<string, object>>(value);
    }
    public static Dictionary<string, object> Read(string file) {
      // The 1 MiB size check runs before reading; a missing file makes FileInfo.Length throw.
      if (new FileInfo(file).Length > 1024 * 1024) throw new InvalidDataException("Configuration is too large.");
      return Parse(File.ReadAllText(file, Encoding.UTF8));
    }
    /// <summary>
    /// The lookups never throw on a missing key or a null object; Text gives "" for non-strings,
    /// Flag gives false for anything but true, and Number gives 0.
    /// </summary>
    public static string Text(Dictionary<string, object> obj, string key) {
      object value; return obj != null && obj.TryGetValue(key, out value) && value is string ? (string)value : "";
    }
    public static bool Flag(Dictionary<string, object> obj, string key) {
      object value; return obj != null && obj.TryGetValue(key, out value) && value is bool && (bool)value;
    }
    public static int Number(Dictionary<string, object> obj, string key) {
      object value; int result;
      // Example: a JSON 8080 becomes "8080" and parses; a string "8080" also parses, but 1.5
      // becomes "1.5", fails and yields 0.
      return obj != null && obj.TryGetValue(key, out value) && int.TryParse(
        Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), out result) ? result : 0;
    }
    public static IEnumerable<object> Items(Dictionary<string, object> obj, string key) {
      // Strings are excluded because they are enumerable as characters; a missing key or a scalar
      // yields nothing.
      object value; if (obj != null && obj.TryGetValue(key, out value) && value is System.Collections.IEnumerable && !(value is string)) {
        foreach (object item in (System.Collections.IEnumerable)value) yield return item;
      }
    }
    public static string Encode(object obj) { return new JavaScriptSerializer().Serialize(obj); }
  }

  public sealed class HelperSettings {
    public string DirectoryPath, DeviceName, SiteOrigin, DevicePrefix = "";
    public const string HostedOrigin = "https://meldevio-files.hosted.example";
    public const string PublicOrigin = "https://meldevio-files.example";
    public int Port;
    public List<SharedRoot> Roots = new List<SharedRoot>();
    /// <summary>
    /// The hosted origin is swapped for the public one, and any device prefix follows it.
    /// </summary>
    string BrowserBase => (SiteOrigin == HostedOrigin ? PublicOrigin : SiteOrigin) + DevicePrefix;
    /// <summary>
    /// Example: a site origin in connect mode gives origin + "/pc/&lt;id&gt;" + "/files"; a site
    /// origin with no prefix gives origin + "/".
    /// </summary>
    public string PhoneUrl => BrowserBase + (DevicePrefix.Length > 0 || SiteOrigin == HostedOrigin || SiteOrigin == PublicOrigin
      ? "/files" : "/");
    public string LocalOrigin => "http://127.0.0.1:" + Port;

    public static bool IsSiteOrigin(string value) {
      // \A and \z anchor the whole string, and with no ignore-case option only lowercase addresses
      // with two labels before the fixed domain suffix match.
      return value != null && Regex.IsMatch(value,
        @"\Ahttps://[-a-z0-9]+\.[-a-z0-9]+\.chatgpt\.site\z", RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// The checks run in order: the folder exists, all seven required files exist, package.json
    /// names one of three accepted packages, then the config port is 1 to 65535.
    /// </summary>
    public static HelperSettings Load(string directory) {
      string path = Path.GetFullPath(directory);
      if (!Directory.Exists(path)) throw new InvalidDataException("Choose your existing Meldevio helper folder.");
      foreach (string name in new[] { "server.mjs", "remote.mjs", "Start.ps1",
        "Start-Website.ps1", "Stop.ps1", "package.json", "config.json" }) {
        if (!File.Exists(Path.Combine(path, name))) throw new InvalidDataException("This is not a complete Meldevio helper folder.");
      }
      string package = Json.Text(Json.Read(Path.Combine(path, "package.json")), "name");
      if (package != "dornerel" && package != "meldevio" && package != "dalmetix") {
        throw new InvalidDataException("This folder does not identify itself as Meldevio.");
      }
      var config = Json.Read(Path.Combine(path, "config.json"));
      var settings = new HelperSettings { DirectoryPath = path, Port = Json.Number(config, "port"),
        DeviceName = Json.Text(config, "deviceName"), SiteOrigin = "" };
      if (settings.Port < 1 || settings.Port > 65535) throw new InvalidDataException("Meldevio's local port is invalid.");
      foreach (object value in Json.Items(config, "roots")) {
        var root = value as Dictionary<string, object>;
        // Entries in roots that are not objects are skipped rather than rejected.
        if (root != null) settings.Roots.Add(new SharedRoot { Id = Json.Text(root, "id"), Name = Json.Text(root, "name"),
          Path = Json.Text(root, "path"), OutputsOnly = Json.Flag(root, "outputsOnly") });
      }
      string remote = Path.Combine(path, ".runtime", "remote.json");
      // remote.json is optional, but when present its origin must pass IsSiteOrigin, and connect
      // mode needs a 32-character lowercase hex device id to build the "/pc/<id>" prefix.
      if (File.Exists(remote)) {
        string origin = Json.Text(Json.Read(remote), "siteOrigin");
        if (!IsSiteOrigin(origin)) throw new InvalidDataException("The existing website address is invalid. Repair Meldevio setup first.");
        settings.SiteOrigin = origin;
        var state = Json.Read(remote);
        if (Json.Text(state, "mode") == "connect") {
          string id = Json.Text(state, "deviceId");
          if (!Regex.IsMatch(id, @"\A[a-f0-9]{32}\z")) throw new InvalidDataException("PC pairing needs repair.");
          settings.DevicePrefix = "/pc/" + id;
        }
      }
      return settings;
    }

    public string FileUrl(RecentFile file) {
      string origin = String.IsNullOrEmpty(SiteOrigin) ? LocalOrigin : BrowserBase;
      string query = file.Query;
      // With a site origin, the link is built with no local call; otherwise a short-lived
      // LocalClient asks the helper for a browser session link.
      if (!String.IsNullOrEmpty(SiteOrigin)) return origin + "/" + query;
      using (var local = new LocalClient(this)) return local.BrowserUrl(query);
    }
  }

  public sealed class LocalClient : IDisposable {
    readonly string origin;
    readonly int port;
    /// <summary>
    /// Set by Get after its first session request; Dispose posts a logout only when it is true.
    /// </summary>
    bool authenticated;
    readonly CookieContainer cookies = new CookieContainer();

    public LocalClient(HelperSettings settings) {
      origin = settings.LocalOrigin;
      port = settings.Port;
    }

    Dictionary<string, object> Request(string route, string method) {
      var request = (HttpWebRequest)WebRequest.Create(origin + route);
      // No proxy and no followed redirects keep every request on the loopback origin; the shared
      // cookie container carries the session cookie between calls.
      request.Proxy = null;
      request.AllowAutoRedirect = false;
      request.Timeout = 3500;
      request.ReadWriteTimeout = 3500;
      request.CookieContainer = cookies;
      request.Method = method;
      request.Headers["X-Pocket-Request"] = "1";
      request.Headers["X-Meldevio-Client"] = "cyvorix";
      // Session routes first prove the helper owns the token: a random 32-byte nonce is sent, and
      // the reply must equal HMAC-SHA256 of "dalmetix-owner-v1", port and nonce keyed by the
      // token, before the token is sent.
      if (route == "/api/local-session" || route == "/api/browser-session") {
        // The token file is per port under the user profile and must hold a 64-character lowercase
        // hex token.
        string authFile = Path.Combine(Environment.GetFolderPath(
          Environment.SpecialFolder.UserProfile), ".meldevio-local-auth", port + ".json");
        var auth = Json.Read(authFile);
        string token = Json.Text(auth, "token");
        if (!Regex.IsMatch(token, @"\A[a-f0-9]{64}\z")) {
          throw new InvalidDataException("Meldevio local authorization needs repair.");
        }
        try {
          // The recorded pid must name a running process; a missing key, a bad number, an unknown
          // pid or an exited process all give the same restart message.
          if (Process.GetProcessById(Convert.ToInt32(auth["pid"],
              System.Globalization.CultureInfo.InvariantCulture)).HasExited) {
            throw new InvalidDataException();
          }
        } catch { throw new InvalidDataException("The local helper is no longer running. Restart Meldevio."); }
        var challenge = new byte[32];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(challenge);
        string nonce = BitConverter.ToString(challenge).Replace("-", "").ToLowerInvariant();
        // The challenge route is not a session route, so this nested request sends no token and
        // does not recurse further.
        string proof = Json.Text(Request("/api/owner-challenge?nonce=" + nonce, "GET"), "proof");
        string expected;
        using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(token))) {
          expected = BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(
            "dalmetix-owner-v1\n" + port + "\n" + nonce))).Replace("-", "").ToLowerInvariant();
        }
        if (!Regex.IsMatch(proof, @"\A[a-f0-9]{64}\z")) {
          throw new InvalidDataException("Meldevio could not verify this helper. Pause the older helper before updating.");
        }
        int difference = 0;
        // Every character is compared even after a mismatch; both strings are 64 characters, which
        // the token format and the proof check guarantee.
        for (int i = 0; i < expected.Length; i++) difference |= proof[i] ^ expected[i];
        if (difference != 0) throw new InvalidDataException("Meldevio could not verify this helper. Restart it before continuing.");
        request.Headers["X-Meldevio-Owner"] = token;
      }
      // POST requests here carry no body, so the length is set to 0 explicitly.
      if (method == "POST") request.ContentLength = 0;
      using (var response = (HttpWebResponse)request.GetResponse()) {
        // Any status other than 200 that comes back without an exception, such as a redirect that
        // was not followed, is rejected, as is any content type that is not JSON.
        if (response.StatusCode != HttpStatusCode.OK) {
          throw new InvalidDataException("The local helper returned an unexpected response.");
        }
        if (!(response.ContentType ?? "").StartsWith("application/json", StringComparison.OrdinalIgnoreCase)) {
          throw new InvalidDataException("The local port is not serving Meldevio data.");
        }
        using (var stream = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
          var text = new StringBuilder();
          char[] buffer = new char[4096];
          int count;
          // Reads 4096 characters at a time and stops once the text passes 8M characters, so an
          // oversized reply is refused before it is parsed.
          while ((count = stream.Read(buffer, 0, buffer.Length)) > 0) {
            text.Append(buffer, 0, count);
            if (text.Length > 8 * 1024 * 1024) throw new InvalidDataException("The helper response is too large.");
          }
          return Json.Parse(text.ToString());
        }
      }
    }

    public void Dispose() {
      if (authenticated) {
        try { Request("/api/logout", "POST"); } catch { }
        authenticated = false;
      }
    }

    public string BrowserUrl(string query = "") {
      // The query must be empty or start with "?"; the helper's URL must be origin + "/#" + the
      // session key + a 64-character hex value, and only its fragment is kept.
      if (query != "" && !query.StartsWith("?")) throw new InvalidOperationException("Invalid local browser address.");
      string result = Json.Text(Request("/api/browser-session", "POST"), "url");
      string prefix = origin + "/#meldevio-session=";
      if (!result.StartsWith(prefix, StringComparison.Ordinal)
          || !Regex.IsMatch(result.Substring(prefix.Length), @"\A[a-f0-9]{64}\z")) {
        throw new InvalidDataException("Unexpected local browser connection.");
      }
      // The local address keeps the caller's query before the "#meldevio-session=" fragment taken
      // from the helper.
      return origin + "/" + query + result.Substring(result.IndexOf('#'));
    }

    public Dictionary<string, object> Get(string route) {
      // Only these routes, or the listed prefixes with a query, may be fetched; anything else
      // throws before any network call.
      if (route != "/api/status" && route != "/api/files" && route != "/api/coordination"
          && !route.StartsWith("/api/files?", StringComparison.Ordinal)
          && !route.StartsWith("/api/file?", StringComparison.Ordinal)
          && !route.StartsWith("/api/metadata?", StringComparison.Ordinal)) {
        throw new InvalidOperationException("Unsupported desktop route.");
      }
      if (!authenticated) {
        Request("/api/local-session", "POST");
        authenticated = true;
      }
      try {
        return Request(route, "GET");
      } catch (WebException error) {
        var response = error.Response as HttpWebResponse;
        bool expired = response != null && response.StatusCode == HttpStatusCode.Unauthorized;
        if (response != null) response.Dispose();
        if (!expired) throw;
        Request("/api/local-session", "POST");
        return Request(route, "GET");
      }
    }
  }
}
