/*
 * Drives a local helper service, reading its HTTP API through LocalClient and starting or stopping
 * it through hidden Node or PowerShell child processes run from the settings directory. Read
 * builds a Snapshot from two sources: the connector's state file, checked against a live node
 * process, and the local API's status, reservation and file lists. Stop calls Read first and
 * refuses to run while edits are reserved or the reservation count is unknown. Every child process
 * has both pipes drained and a timed wait, and fails on timeout or a non-zero exit. Read also
 * copies SiteOrigin and DevicePrefix from disk into the shared Settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace CyvoRix {
  public sealed class HelperController {
    public readonly HelperSettings Settings;
    private readonly LocalClient client;
    public HelperController(HelperSettings settings) { Settings = settings; client = new LocalClient(settings); }
    /// <summary>
    /// Bounds: search at most 160 chars, root at most 80, offset non-negative; page size is fixed
    /// at 50. Example: search "a b", root "docs", offset 50 gives
    /// "/api/files?limit=50&amp;offset=50&amp;search=a+b&amp;root=docs".
    /// </summary>
    public static string LibraryQuery(string search, string root, int offset) {
      if(search == null || search.Length > 160 || root == null || root.Length > 80 || offset < 0) throw new InvalidOperationException("Invalid file search.");
      return "/api/files?limit=50&offset=" + offset.ToString(CultureInfo.InvariantCulture) + "&search=" + WebUtility.UrlEncode(search) + "&root=" + WebUtility.UrlEncode(root);
    }
    public FilePage Library(string search, string root, int offset) {
      // A fresh LocalClient is opened for this call and disposed after the one Get, so the shared
      // client field is not used here.
      Dictionary<string,object> input; using(var c = new LocalClient(Settings)) input = c.Get(LibraryQuery(search, root, offset));
      var result = new FilePage { Total = Json.Number(input,"total"), Offset = offset, Limited = Json.Flag(input,"limited") };
      // NextOffset is set only when the key exists and is non-null, so a missing key leaves its
      // default.
      object next; if(input.TryGetValue("nextOffset", out next) && next != null) result.NextOffset = Convert.ToInt32(next, CultureInfo.InvariantCulture);
      // Entries that are not JSON objects are skipped silently, so Files may hold fewer items than
      // the page returned.
      foreach(object item in Json.Items(input,"files")) { var f = item as Dictionary<string,object>; if(f != null) result.Files.Add(new RecentFile {
        Name=Json.Text(f,"name"), Root=Json.Text(f,"root"), Path=Json.Text(f,"path"), Folder=Json.Text(f,"folder"), Kind=Json.Text(f,"kind"), Modified=Json.Text(f,"modified") }); }
      return result;
    }
    public string ReadPreview(RecentFile file) {
      using(var c = new LocalClient(Settings)) {
        var metadata = c.Get("/api/metadata" + file.Query)["file"] as Dictionary<string,object>;
        // Content is fetched only for text files of at most 1048576 bytes (1 MiB); anything else
        // gets a placeholder text naming the file and its kind.
        if(Json.Text(metadata,"kind") == "text" && Json.Number(metadata,"size") <= 1048576) return Json.Text(c.Get("/api/file" + file.Query), "content");
        return file.Name + "\r\n" + Json.Text(metadata,"kind") + " file\r\n\r\nUse Show in folder to work with the original, or Open on website for its full viewer.";
      }
    }
    public string VerifiedFilePath(RecentFile file) {
      // The response is discarded; the request runs before any local path is built, so an
      // exception from Get stops the method first.
      using(var c = new LocalClient(Settings)) c.Get("/api/metadata" + file.Query);
      var root = Settings.Roots.FirstOrDefault(r => r.Id == file.Root);
      if(root == null) throw new InvalidOperationException("Shared folder not found.");
      // Forward slashes from the server path become local separators, and GetFullPath collapses
      // any ".." segments before the containment check.
      string full = Path.GetFullPath(Path.Combine(root.Path, file.Path.Replace('/', Path.DirectorySeparatorChar)));
      // The trailing separator stops a sibling from passing the prefix test: with root C:\Share,
      // "C:\Shared\x" does not start with "C:\Share\".
      string parent = Path.GetFullPath(root.Path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
      if(!full.StartsWith(parent, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("File is outside the approved folder.");
      return full;
    }
    /// <summary>
    /// All conditions must hold: process alive, online flag, exact site match, and an updated time
    /// (read as UTC when no offset is given) between 10 seconds ahead and 150 seconds behind now.
    /// Example: 120 s old gives true; 200 s old gives false.
    /// </summary>
    public static bool IsFreshOnline(Dictionary<string,object> state, DateTimeOffset now, bool processAlive, string expectedSite) {
      DateTimeOffset updated;
      return processAlive && Json.Flag(state,"online") && Json.Text(state,"site") == expectedSite && DateTimeOffset.TryParse(Json.Text(state,"updated"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out updated) && (now - updated).TotalSeconds >= -10 && (now - updated).TotalSeconds <= 150;
    }
    /// <summary>
    /// Returns whether the pid in remote-state.json belongs to a live node process; online is true
    /// only when IsFreshOnline also passes. Any failure, such as a missing file or an exited pid,
    /// returns false with online false.
    /// </summary>
    private bool ConnectorState(out bool online) {
      online = false;
      try {
        var state = Json.Read(Path.Combine(Settings.DirectoryPath, ".runtime", "remote-state.json"));
        using(var p = Process.GetProcessById(Json.Number(state,"pid"))) {
          bool alive = !p.HasExited && p.ProcessName.Equals("node", StringComparison.OrdinalIgnoreCase);
          // A process that started after the state's updated time cannot have written it, so this
          // rejects a reused pid.
          DateTimeOffset updated; alive = alive && DateTimeOffset.TryParse(Json.Text(state,"updated"), out updated) && p.StartTime.ToUniversalTime() <= updated.UtcDateTime;
          online = IsFreshOnline(state, DateTimeOffset.UtcNow, alive, Settings.SiteOrigin); return alive;
        }
      } catch { return false; }
    }
    public Snapshot Read(bool includeFiles) {
      // Settings are reloaded on each read; if the load fails, the previous values stay.
      try { var current = HelperSettings.Load(Settings.DirectoryPath); Settings.SiteOrigin = current.SiteOrigin; Settings.DevicePrefix = current.DevicePrefix; } catch {}
      // This default message survives only if the status request below fails.
      var snapshot = new Snapshot { DeviceName = Settings.DeviceName, Message = "PC helper is stopped. Choose Connect PC to start it." };
      bool online; snapshot.ConnectorRunning = ConnectorState(out online);
      try {
        var status = client.Get("/api/status");
        // Both flags are required; otherwise the outer catch marks local and remote offline.
        if(!Json.Flag(status,"local") || !Json.Flag(status,"coordination")) throw new InvalidDataException("Unexpected helper.");
        snapshot.LocalOnline = true; snapshot.RemoteOnline = online;
        snapshot.Version = Json.Text(status,"pluginVersion"); snapshot.DeviceName = Json.Text(status,"deviceName");
        // Priority order: remote online, then website not set up, then connector running but
        // stale, then idle.
        snapshot.Message = online ? "Your PC is connected to your private website." :
          string.IsNullOrEmpty(Settings.SiteOrigin) ? "Local files are ready. Finish website setup to use your iPhone." :
          snapshot.ConnectorRunning ? "The PC is ready. The website connector is reconnecting." : "Local files are ready. Choose Connect PC to bring the website online.";
        // Each reservation counts as one active editor; if this request fails, ActivityKnown is
        // false, which blocks Stop.
        try { foreach(object reservation in Json.Items(client.Get("/api/coordination"),"reservations")) snapshot.ActiveEditors++; snapshot.ActivityKnown = true; } catch { snapshot.ActivityKnown = false; }
        // At most 8 recent files are kept; a failure here only changes the message and leaves
        // LocalOnline true.
        if(includeFiles) try { foreach(object item in Json.Items(client.Get("/api/files"),"files")) { var f = item as Dictionary<string,object>; if(f != null) { snapshot.Files.Add(new RecentFile {
          Name=Json.Text(f,"name"), Root=Json.Text(f,"root"), Path=Json.Text(f,"path"), Folder=Json.Text(f,"folder"), Kind=Json.Text(f,"kind"), Modified=Json.Text(f,"modified") }); if(snapshot.Files.Count >= 8) break; } } }
        catch { snapshot.Message = "The PC helper is running, but recent files could not be refreshed."; }
      } catch { snapshot.LocalOnline = false; snapshot.RemoteOnline = false; }
      return snapshot;
    }
    public void Start() {
      // The Node service script takes precedence when present; otherwise the PowerShell script is
      // chosen by whether SiteOrigin is set.
      if(File.Exists(Path.Combine(Settings.DirectoryPath,"desktop-service.mjs"))) {
        var child = Process.Start(new ProcessStartInfo(ResponseLinks.NodePath(Settings.DirectoryPath), Quote(Path.Combine(Settings.DirectoryPath,"desktop-service.mjs")) + " start") { WorkingDirectory = Settings.DirectoryPath, UseShellExecute=false, CreateNoWindow=true, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardOutput = true, RedirectStandardError = true });
        // Output is discarded but still read, so the child cannot stall on a full pipe; it gets 30
        // seconds and must exit with 0.
        try { child.OutputDataReceived += (c,e) => {}; child.ErrorDataReceived += (c,e) => {}; child.BeginOutputReadLine(); child.BeginErrorReadLine(); if(!child.WaitForExit(30000) || child.ExitCode != 0) throw new InvalidOperationException("Meldevio could not start. Check your setup and try again; existing settings were kept."); } finally { if(child != null) child.Dispose(); }
        return;
      }
      RunScript(string.IsNullOrEmpty(Settings.SiteOrigin) ? "Start.ps1" : "Start-Website.ps1", " -NoBrowser");
    }
    public string SkillsUrl() {
      // Start runs first so the helper is up before the skills script asks it for a session.
      Start();
      var child = Process.Start(new ProcessStartInfo(ResponseLinks.NodePath(Settings.DirectoryPath), Quote(Path.Combine(Settings.DirectoryPath,"skills-open.mjs"))) { WorkingDirectory = Settings.DirectoryPath, UseShellExecute=false, CreateNoWindow=true, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardOutput = true, RedirectStandardError = true });
      // Both pipes are drained asynchronously, so a stalled or chatty script cannot block before
      // the 15-second wait; the second wait lets the last output line arrive.
      try { var output = new System.Text.StringBuilder(); child.OutputDataReceived += (c,e) => { if(e.Data != null) output.AppendLine(e.Data); }; child.ErrorDataReceived += (c,e) => {}; child.BeginOutputReadLine(); child.BeginErrorReadLine(); if(!child.WaitForExit(15000) || child.ExitCode != 0) throw new InvalidOperationException("Open Sync skills again after the helper has started."); child.WaitForExit(); var value = output.ToString().Trim(); Uri u; if(!Uri.TryCreate(value, UriKind.Absolute, out u) || u.Scheme != "http" || u.Host != "127.0.0.1" || u.AbsolutePath != "/skills.html" || !Regex.IsMatch(u.Fragment, "^#meldevio-session=[a-f0-9]{64}$")) throw new InvalidOperationException("The local skills screen could not be verified."); return value; } finally { if(child != null) child.Dispose(); }
    }
    public void Stop() {
      var state = Read(false);
      // Stopping is always allowed when the helper is unreachable; otherwise the editor count must
      // be known and zero.
      if(state.LocalOnline && (!state.ActivityKnown || state.ActiveEditors != 0)) throw new InvalidOperationException("An edit is active, or editing activity could not be checked. Wait until editing finishes before pausing sharing.");
      RunScript("Stop.ps1","");
    }
    private void RunScript(string filename, string arguments) {
      // PowerShell runs without logo, profile or prompts; a timeout after 45 seconds and a
      // non-zero exit raise different messages.
      var child = Process.Start(new ProcessStartInfo(PowerShellPath(), "-NoLogo -NoProfile -NonInteractive -File " + Quote(Path.Combine(Settings.DirectoryPath,filename)) + arguments) { WorkingDirectory = Settings.DirectoryPath, UseShellExecute=false, CreateNoWindow=true, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardOutput = true, RedirectStandardError = true });
      try { child.OutputDataReceived += (c,e) => {}; child.ErrorDataReceived += (c,e) => {}; child.BeginOutputReadLine(); child.BeginErrorReadLine(); if(!child.WaitForExit(45000)) throw new InvalidOperationException("The helper is still responding. Wait a moment, then refresh the connection."); if(child.ExitCode != 0) throw new InvalidOperationException("Meldevio could not complete that action. Check the helper setup and Windows script permissions. Your files and credentials were kept."); } finally { if(child != null) child.Dispose(); }
    }
    public static string Quote(string value) {
      // Quotes and line breaks would break the single argument, so they are rejected; trailing
      // backslashes are trimmed so they cannot escape the closing quote, e.g. C:\dir\ becomes
      // "C:\dir".
      if(value.IndexOf('"') >= 0 || value.IndexOf('\r') >= 0 || value.IndexOf('\n') >= 0) throw new ArgumentException("Invalid path.");
      return "\"" + value.TrimEnd('\\') + "\"";
    }
    public static string PowerShellPath() {
      // Three candidates are tried in order: a runtime under the user profile, PowerShell 7 in
      // Program Files, then Windows PowerShell in the system folder.
      foreach(string candidate in new string[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),".cache\\codex-runtimes\\codex-primary-runtime\\dependencies\\native\\powershell\\pwsh.exe"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"PowerShell\\7\\pwsh.exe"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell\\v1.0\\powershell.exe") })
        if(File.Exists(candidate)) return candidate;
      throw new InvalidOperationException("A supported PowerShell runtime was not found.");
    }
  }
}
