/*
 * Prepares and maintains a local helper installation for a Windows desktop app. It finds or
 * creates a workspace under local app data, unpacks an embedded zip into it, and writes the helper
 * config with two free loopback ports. It checks user-chosen folders against system and account
 * locations and against linked paths. Scripts in the helper run through the path from
 * ResponseLinks.NodePath, with captured output and time limits, to apply updates, connect and
 * check status. Prepare runs ValidateFolder, then Extract, then writes the config, and user-facing
 * errors are raised as InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CyvoRix {
  public static class FirstRun {
    /// <summary>
    /// CreateDirectoryW fails when the folder already exists, unlike Directory.CreateDirectory, so
    /// NewOutputsFolder can tell a folder it just created from one already there. SetLastError lets
    /// Marshal.GetLastWin32Error read the failure code.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
    static extern bool CreateDirectoryW(string path, IntPtr security);
    /// <summary>
    /// The two candidates are tried in order, and a match is link-checked before it is returned.
    /// For example, if only "Paliselle" holds both marker files, that path is returned.
    /// </summary>
    public static string Workspace {
      get {
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        foreach (string candidate in new[]{"Meldevio","Paliselle"}) {
          string existing=Path.Combine(local,candidate);
          // A folder is reused only when both the package manifest and the helper config are
          // present. Otherwise the default "Meldevio" path is returned even if it is not empty.
          if (File.Exists(Path.Combine(existing,"package-manifest.json")) && File.Exists(Path.Combine(existing,"helper","config.json"))) { NoLinks(existing); return existing; }
        }
        return Path.Combine(local,"Meldevio");
      }
    }
    /// <summary>
    /// Workspace is evaluated again on each read, so this path changes once the marker files appear
    /// in the other candidate folder.
    /// </summary>
    public static string Helper { get { return Path.Combine(Workspace,"helper"); } }
    /// <summary>
    /// Searches two sources in order: pointer files under Programs for three product names, whose
    /// "product" field must equal that name, then the helper folder of each workspace root. Any
    /// exception, such as a link refused by NoLinks or a failed HelperSettings.Load, just moves on
    /// to the next candidate. Null means nothing loaded.
    /// </summary>
    public static string ExistingHelper(string localData=null) {
      localData=localData ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
      foreach (string product in new[]{"CyvoRix","Paliselle Desktop","farsill Desktop"}) {
        try {
        // NoLinks runs before File.Exists, so a linked pointer file is refused rather than read.
        string ptr=Path.Combine(localData,"Programs",product,"desktop.json"); NoLinks(ptr);
        if (!File.Exists(ptr)) continue;
        Dictionary<string,object> value=Json.Read(ptr); if(Json.Text(value,"product")!=product) continue;
        string candidate=Json.Text(value,"helperDirectory"); NoLinks(candidate);
        // The result is DirectoryPath from the loaded settings, not the candidate string itself.
        return HelperSettings.Load(candidate).DirectoryPath;
        } catch { continue; }
      }
      foreach (string root in new[]{"Meldevio","Paliselle"}) {
        try { string candidate=Path.Combine(localData,root,"helper"); NoLinks(candidate); return HelperSettings.Load(candidate).DirectoryPath; } catch { continue; }
      }
      return null;
    }
    /// <summary>
    /// InvalidDataException from loading becomes InvalidOperationException, so SetupError passes
    /// its message to the user unchanged.
    /// </summary>
    public static HelperSettings ExistingSettings(string helper) {
      if (string.IsNullOrWhiteSpace(helper)||!Directory.Exists(helper)) throw new InvalidOperationException("The selected setup folder was not found. Choose your existing helper folder, or turn off Continue existing setup to create a new setup.");
      NoLinks(helper);
      try { return HelperSettings.Load(helper); } catch (InvalidDataException error) { throw new InvalidOperationException(error.Message); }
    }
    /// <summary>
    /// The order of checks matters: connection errors are matched first, then
    /// InvalidOperationException messages are returned as written. win32 keeps the low 16 bits of
    /// HResult, and IO errors 32 and 33 (the Windows sharing and lock violation codes) get the
    /// file-in-use text. Anything else reports the type name and HResult as eight hex digits, so
    /// 0x80070005 prints as "80070005".
    /// </summary>
    public static string SetupError(Exception error, string stage) {
      if (error is WebException) return "Setup could not download the required files. Check your connection and try again. Verified downloads are kept.";
      if (error is InvalidOperationException) return error.Message;
      int win32=error.HResult&0xffff;
      if (error is UnauthorizedAccessException) return "Windows denied access while " + stage + ". Check this folder's permissions, then continue setup. Your existing files are kept.";
      if (error is IOException && (win32==32||win32==33)) return "A file is in use while " + stage + ". Quit the farsill desktop app from its tray icon and close other setup windows, then continue setup. Your files are kept.";
      return "Setup stopped while " + stage + " (" + error.GetType().Name + ", " + error.HResult.ToString("X8") + "). Your existing files and settings are kept. Continue setup to retry.";
    }
    /// <summary>
    /// Only builds the suggested path; nothing is created here.
    /// </summary>
    public static string DefaultFiles { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),"Meldevio Files"); } }
    /// <summary>
    /// Validates "&lt;Documents&gt;\Farsill Files", then tries that name and numbered variants from
    /// "Farsill Files 2" to "Farsill Files 100". It returns the first folder this call creates
    /// itself.
    /// </summary>
    static string NewOutputsFolder(string workspace) {
      string documents=Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
      if (string.IsNullOrWhiteSpace(documents)) throw new InvalidOperationException("Choose a local folder for your files.");
      string basePath=ValidateFolder(Path.Combine(documents,"Farsill Files"),workspace);
      for (int attempt=1; attempt<=100; attempt++) {
        string candidate=attempt==1?basePath:basePath+" "+attempt;
        if (CreateDirectoryW(candidate,IntPtr.Zero)) return candidate;
        int error=Marshal.GetLastWin32Error();
        // Only 183 and 80, the Windows already-exists codes, move on to the next number; any other
        // failure stops at once.
        if (error!=183&&error!=80) throw new InvalidOperationException("Windows could not create a new Farsill Files folder. Choose a local folder to continue.");
      }
      // Reached only after all 100 names were taken.
      throw new InvalidOperationException("Choose a new folder for your files.");
    }
    /// <summary>
    /// Anything other than "light" or "dark", including a missing or unreadable file, yields
    /// "auto".
    /// </summary>
    public static string Appearance(string helper) {
      try {
        string value=Json.Text(Json.Read(Path.Combine(helper,".runtime","desktop-preferences.json")),"appearance");
        return value=="light"||value=="dark"?value:"auto";
      } catch { return "auto"; }
    }
    /// <summary>
    /// The value is not checked here; Appearance maps unknown values back to "auto" when reading.
    /// The file is replaced as UTF-8 without a byte order mark.
    /// </summary>
    public static void SaveAppearance(string helper,string value) {
      Directory.CreateDirectory(Path.Combine(helper,".runtime"));
      File.WriteAllText(Path.Combine(helper,".runtime","desktop-preferences.json"),Json.Encode(new {appearance=value}),new UTF8Encoding(false));
    }
    /// <summary>
    /// Colors root and every descendant recursively. "auto" follows the Windows AppsUseLightTheme
    /// value, where 0 means dark; if the key or value can't be read, dark stays false.
    /// </summary>
    public static void Paint(Control root,string appearance) {
      bool dark=appearance=="dark";
      if (appearance=="auto") try { using (var key=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize")) dark=Convert.ToInt32(key.GetValue("AppsUseLightTheme",1))==0; } catch {}
      Color bg=dark?Color.FromArgb(16,33,49):Branding.Paper, fg=dark?Color.FromArgb(243,240,233):Branding.Ink;
      Action<Control> paint=null;
      paint=delegate(Control c) {
        c.BackColor=bg; c.ForeColor=fg;
        // Text boxes, combo boxes, buttons and list views get their own fill instead of the page
        // background.
        if (c is TextBox||c is ComboBox||c is Button||c is ListView) c.BackColor=dark?Color.FromArgb(42,51,64):Color.White;
        // An enabled button whose Tag is boolean true becomes the accent button; this runs after
        // the fill above, so the accent color wins.
        if (c is Button&&c.Enabled&&c.Tag is bool&&(bool)c.Tag) { c.BackColor=Color.FromArgb(157,102,55); c.ForeColor=Color.White; }
        foreach(Control child in c.Controls) paint(child);
      };
      paint(root);
    }
    /// <summary>
    /// Hashes from the stream's current position to its end and returns 64 lowercase hex
    /// characters.
    /// </summary>
    public static string Hash(Stream stream) { using (var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant(); }
    /// <summary>
    /// Throws if the path itself, when present, or any existing ancestor directory is a reparse
    /// point such as a symbolic link or junction. Parts that don't exist yet are skipped, so a path
    /// can pass now and be checked again after it is created.
    /// </summary>
    public static void NoLinks(string path) {
      if (File.Exists(path)||Directory.Exists(path)) if ((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0) throw new InvalidOperationException("Choose a normal local folder, not a linked file or folder.");
      var current=new DirectoryInfo(Path.GetFullPath(path));
      while (current!=null){ if(current.Exists&&(current.Attributes&FileAttributes.ReparsePoint)!=0) throw new InvalidOperationException("Choose a normal local folder, not a linked folder."); current=current.Parent; }
    }
    /// <summary>
    /// Accepts only a rooted, non-UNC path without line breaks or quotes, and returns it in full
    /// form without a trailing separator.
    /// </summary>
    public static string ValidateFolder(string folder,string workspace) {
      if (string.IsNullOrWhiteSpace(folder)||folder.IndexOfAny(new[]{'\r','\n','"'})>=0||!Path.IsPathRooted(folder)||folder.StartsWith(@"\\")) throw new InvalidOperationException("Choose a local folder on this PC.");
      string full=Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
      // For example, "D:\" trims to "D:", which equals its trimmed root and is rejected.
      if (String.Equals(full,Path.GetPathRoot(full).TrimEnd(Path.DirectorySeparatorChar),StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Choose a specific folder, not an entire drive.");
      foreach (string forbidden in new[]{Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),Environment.GetFolderPath(Environment.SpecialFolder.Windows),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),workspace}) {
        // A folder equal to any listed location is refused, and so is one inside any of them
        // except the user profile. So "<profile>\Documents\X" passes while anything under AppData
        // or the workspace fails.
        if (!String.IsNullOrEmpty(forbidden)) { string f=Path.GetFullPath(forbidden).TrimEnd(Path.DirectorySeparatorChar); if (String.Equals(full,f,StringComparison.OrdinalIgnoreCase)||(forbidden!=Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)&&full.StartsWith(f+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("Choose a files folder outside application and account settings."); }
      }
      NoLinks(full);
      return full;
    }
    /// <summary>
    /// Binding port 0 on loopback makes Windows assign an unused port, which is read and released.
    /// The port is known to be free only at that moment.
    /// </summary>
    public static int FreePort() { var listener=new System.Net.Sockets.TcpListener(IPAddress.Loopback,0); listener.Start(); int port=((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop(); return port; }
    /// <summary>
    /// Destination must be absent or empty. Every entry is checked before anything is written:
    /// names must be relative forward-slash paths without a colon, backslash, "." or "..". Names
    /// must also have no .runtime or .git segment and no case-insensitive duplicate.
    /// </summary>
    public static void Extract(string destination) {
      NoLinks(destination);
      if (Directory.Exists(destination)&&Directory.EnumerateFileSystemEntries(destination).Any()) throw new InvalidOperationException("Setup already exists here. Use Continue existing setup; your settings will be kept.");
      using (Stream resource=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Meldevio.fresh.zip"))
      {
        if (resource==null) throw new InvalidOperationException("This build does not include first-run setup.");
        using (var archive=new System.IO.Compression.ZipArchive(resource,System.IO.Compression.ZipArchiveMode.Read)) {
          var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total=0;
          // The cap is 350L*1024*1024 = 367,001,600 bytes, summed from the uncompressed Length of
          // each entry.
          foreach (var candidate in archive.Entries) { string n=candidate.FullName; if (String.IsNullOrEmpty(n)||n.Contains("\\")||n.StartsWith("/")||n.Contains(":")||n.Split('/').Any(x=>x==".."||x=="."||x==".runtime"||x==".git")||!names.Add(n)) throw new InvalidDataException("Invalid setup package entry."); total+=candidate.Length; if(total>350L*1024*1024) throw new InvalidDataException("Setup package is too large."); }
          Directory.CreateDirectory(destination);
          foreach (var entry in archive.Entries)
          {
            // Each resolved path is checked again to lie under destination, and its parent folder
            // is link-checked before it is created.
            string path=Path.GetFullPath(Path.Combine(destination,entry.FullName.Replace('/',Path.DirectorySeparatorChar)));
            if (!path.StartsWith(Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid package path.");
            NoLinks(Path.GetDirectoryName(path));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // FileMode.CreateNew throws if a file already exists, so no entry overwrites another.
            using (Stream source=entry.Open()) using (FileStream target=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None)) source.CopyTo(target);
          }
        }
      }
    }
    /// <summary>
    /// Needs 64-bit Windows and a device name of 1 to 60 characters with no control characters.
    /// When freshFolder is true, the validated files path is replaced by a newly created numbered
    /// folder under Documents. Returns the helper folder inside the workspace.
    /// </summary>
    public static string Prepare(string workspace, string files, bool outputsOnly, string device, bool freshFolder=false)
    {
      if (!Environment.Is64BitOperatingSystem) throw new InvalidOperationException("This preview requires 64-bit Windows 10 or 11.");
      workspace=Path.GetFullPath(workspace);
      files=ValidateFolder(files,workspace);
      if (string.IsNullOrWhiteSpace(device)||device.Length>60||device.Any(char.IsControl)) throw new InvalidOperationException("Enter a short name for this PC.");
      // This check comes before NewOutputsFolder and Extract, so nothing is created when a setup
      // already exists.
      if (Directory.Exists(workspace)&&Directory.EnumerateFileSystemEntries(workspace).Any()) throw new InvalidOperationException("A setup already exists. Continue it instead of replacing it.");
      if (freshFolder) files=NewOutputsFolder(workspace);
      Extract(workspace);
      Directory.CreateDirectory(files);
      if (outputsOnly) Directory.CreateDirectory(Path.Combine(files,"outputs"));
      string helper=Path.Combine(workspace,"helper");
      // Both ports are drawn separately; the loop redraws the service port until it differs from
      // the main port.
      int port=FreePort(), services=FreePort(); while(services==port) services=FreePort();
      // Overwrites the packaged config.json. With freshFolder, the root is named after the new
      // folder, for example "Documents/Farsill Files 2".
      File.WriteAllText(Path.Combine(helper,"config.json"),Json.Encode(new
      {
        port=port,
        servicePort=services,
        host="127.0.0.1",
        deviceName=device,
        roots=new[]{new{id="files",name=freshFolder?"Documents/"+Path.GetFileName(files):"My files",path=files,outputsOnly=outputsOnly}}
      }),new UTF8Encoding(false));
      // Saves the setup choices at the workspace root, with schema 2, connectNow true and
      // appearance "auto".
      File.WriteAllText(Path.Combine(workspace,"setup-choice.json"),Json.Encode(new{schema=2,deviceName=device,files=files,outputsOnly=outputsOnly,connectNow=true,appearance="auto"}),new UTF8Encoding(false));
      return helper;
    }
    /// <summary>
    /// Builds a full package in a temp folder, adds the desktop executable, then runs
    /// package-update.mjs with recover, check and apply in that order. Each step gets the package
    /// folder and the live helper folder. The first failing step stops the sequence.
    /// </summary>
    public static void UpdateHelper(string helper)
    {
      // The GUID keeps concurrent runs apart. The cleanup in finally deletes the folder only if it
      // resolves inside the temp directory, whether or not the update worked.
      string directory=Path.Combine(Path.GetTempPath(),"meldevio-update-"+Guid.NewGuid().ToString("N"));
      try {
        Extract(directory);
        string desktop=Path.Combine(directory,"helper","desktop");
        Directory.CreateDirectory(desktop);
        string destination=Path.Combine(desktop,"Meldevio.exe");
        // Uses the embedded payload resource when present, otherwise copies this assembly's own
        // file.
        using (Stream resource=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Meldevio.payload") ?? File.OpenRead(System.Reflection.Assembly.GetExecutingAssembly().Location)) using (var output=File.Create(destination)) resource.CopyTo(output);
        string manifestPath=Path.Combine(directory,"package-manifest.json");
        var manifest=Json.Read(manifestPath);
        // Records the executable's SHA-256 and size under its forward-slash package name, like the
        // other package files. Hashing reads to the end, and Length gives the full size.
        using (var file=File.OpenRead(destination)) manifest["helper/desktop/Meldevio.exe"]=new { sha256=Hash(file), bytes=file.Length };
        File.WriteAllText(manifestPath,Json.Encode(manifest),new UTF8Encoding(false));
        string script=Path.Combine(directory,"helper","package-update.mjs");
        foreach (string action in new[]{"recover","check","apply"})
        {
          ProcessStartInfo info=new ProcessStartInfo(ResponseLinks.NodePath(helper),HelperController.Quote(script)+" "+action+" "+HelperController.Quote(directory)+" "+HelperController.Quote(helper)); info.UseShellExecute=false; info.CreateNoWindow=true; info.WindowStyle=ProcessWindowStyle.Hidden;
          info.RedirectStandardOutput=true; info.RedirectStandardError=true;
          using (Process process=Process.Start(info))
          {
            // Both streams are read asynchronously before waiting, so a full output pipe cannot
            // stall the child process.
            var outputText=process.StandardOutput.ReadToEndAsync(); var errorText=process.StandardError.ReadToEndAsync();
            // A step still running after 60 seconds is stopped before the package folder is deleted.
            if(!process.WaitForExit(60000)) { try{process.Kill();process.WaitForExit();}catch{} throw new InvalidOperationException("The update is still running. Wait before retrying."); }
            Task.WaitAll(outputText, errorText);
            // Error text shorter than 2000 characters is shown trimmed; longer output is replaced
            // by a fixed message.
            if(process.ExitCode!=0) throw new InvalidOperationException(errorText.Result.Length<2000?errorText.Result.Trim():"The helper update stopped safely.");
          }
        }
      } finally { if (Directory.Exists(directory)&&Path.GetFullPath(directory).StartsWith(Path.GetFullPath(Path.GetTempPath()),StringComparison.OrdinalIgnoreCase)) { try{Directory.Delete(directory,true);}catch{} } }
    }
    /// <summary>
    /// The legacy text is used when helper is given and its parent folder has no FIRST-RUN.md; a
    /// null helper gets the other text.
    /// </summary>
    public static string SetupPrompt(string helper)
    {
      bool legacy=helper!=null && !File.Exists(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(helper)),"FIRST-RUN.md"));
      return legacy
        ? "Reconnect this existing farsill installation. Use the meldevio-setup skill and read SETUP-FOR-AGENTS.md in this helper folder. Keep the existing account, private website, credentials, roots and exclusions. Verify the connection and return the phone link. Leave sign-in and required approvals to me."
        : "Help repair my existing farsill account connection on this Windows PC. Read FIRST-RUN.md in this workspace. Reuse the installed helper and the shared folders I selected. Use the Sign in and connect flow to the existing farsill service; do not create another website. Verify the connection and file editing. Keep my account, approved folders and credentials. Keep credentials private and preserve sharing restrictions. Complete the technical work; leave account sign-in and required approvals to me. Report pending steps honestly.";
    }
    /// <summary>
    /// Uses helper's parent when it holds FIRST-RUN.md, otherwise helper itself if it holds
    /// SETUP-FOR-AGENTS.md. The URL-encoded link is opened through the shell, which hands it to
    /// whatever handles that scheme.
    /// </summary>
    public static void OpenSetup(string helper)
    {
      string workspace=Path.GetDirectoryName(Path.GetFullPath(helper));
      if (!File.Exists(Path.Combine(workspace,"FIRST-RUN.md")))
      {
        workspace=Path.GetFullPath(helper);
        if (!File.Exists(Path.Combine(workspace,"SETUP-FOR-AGENTS.md"))) throw new InvalidOperationException("This installation needs its setup guide restored first.");
      }
      Process.Start(new ProcessStartInfo("codex://new?path="+WebUtility.UrlEncode(workspace)+"&prompt="+WebUtility.UrlEncode(SetupPrompt(helper))) { UseShellExecute=true });
    }
    /// <summary>
    /// windows-connect.mjs wins when present; direct-setup.mjs is the fallback.
    /// </summary>
    public static string ConnectionScript(string helper)
    {
      string windows=Path.Combine(helper,"windows-connect.mjs");
      return File.Exists(windows)? windows: Path.Combine(helper,"direct-setup.mjs");
    }
    /// <summary>
    /// Direct only accepts "begin" or "poll", and it runs in the helper folder. direct-setup.mjs
    /// must exist even when ConnectionScript picks windows-connect.mjs.
    /// </summary>
    public static Dictionary<string,object> Direct(string helper,string action)
    {
      if(action!="begin"&&action!="poll") throw new InvalidOperationException("Invalid setup action.");
      if (!File.Exists(Path.Combine(helper,"direct-setup.mjs"))) throw new InvalidOperationException("This older helper needs a connection update. Your current files and settings have been kept.");
      using (Process process=Process.Start(new ProcessStartInfo(ResponseLinks.NodePath(helper),HelperController.Quote(ConnectionScript(helper))+" "+action)
      {
        UseShellExecute=false, CreateNoWindow=true, WindowStyle=ProcessWindowStyle.Hidden, WorkingDirectory=helper,
        RedirectStandardOutput=true, RedirectStandardError=true
      }))
      {
        try {
          var output=process.StandardOutput.ReadToEndAsync(); var errors=process.StandardError.ReadToEndAsync();
          // The script gets 25 seconds before it is killed.
          if(!process.WaitForExit(25000)) { try{process.Kill();}catch{} throw new InvalidOperationException("Setup could not reach farsill Connect. Try again or use Set up with Codex."); }
          Task.WaitAll(output,errors);
          // Output over 10,000 characters is refused before parsing.
          if(output.Result.Length>10000) throw new InvalidOperationException("Unexpected setup response.");
          var result=Json.Parse(output.Result);
          // A "status":"error" result is checked before the exit code, so the script's own message
          // replaces the generic one.
          if(Json.Text(result,"status")=="error") throw new InvalidOperationException(Json.Text(result,"message"));
          if(process.ExitCode!=0) throw new InvalidOperationException("Setup did not finish.");
          return result;
        } finally { if(process!=null) process.Dispose(); }
      }
    }
    /// <summary>
    /// Normalizes helper through ExistingSettings, then writes the embedded status script to a
    /// unique temp .mjs file. The script runs with "status", the helper path and --qr, and its JSON
    /// output is returned. The temp file is removed in the outer finally, even on failure.
    /// </summary>
    public static Dictionary<string,object> Check(string helper)
    {
      helper=ExistingSettings(helper).DirectoryPath;
      string script=Path.Combine(Path.GetTempPath(),"farsill-status-"+Guid.NewGuid().ToString("N")+".mjs");
      try {
        NoLinks(script);
        using (System.IO.Stream source=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Farsill.onboarding.mjs"))
        {
          if (source==null) throw new InvalidOperationException("The connection checker is missing. Download the current Farsill installer.");
          // CreateNew with FileShare.None refuses a file already at that path and keeps others
          // from opening it while it is written.
          using (FileStream target=new FileStream(script,FileMode.CreateNew,FileAccess.Write,FileShare.None)) source.CopyTo(target);
        }
        using (Process process=Process.Start(new ProcessStartInfo(ResponseLinks.NodePath(helper),HelperController.Quote(script)+" status "+HelperController.Quote(helper)+" --qr")
      {
        UseShellExecute=false, CreateNoWindow=true, WindowStyle=ProcessWindowStyle.Hidden, WorkingDirectory=helper,
        RedirectStandardOutput=true, RedirectStandardError=true
      }))
      {
        try {
          var output=process.StandardOutput.ReadToEndAsync(); var errors=process.StandardError.ReadToEndAsync();
          if(!process.WaitForExit(30000))
          {
            // After a kill, the call waits up to 3 more seconds for the process to end.
            try{process.Kill();process.WaitForExit(3000);}catch{}
            throw new InvalidOperationException("Connection check is still running. Try again shortly.");
          }
          Task.WaitAll(output,errors);
          // A nonzero exit code and output over 10,000 characters give the same message.
          if(process.ExitCode!=0 || output.Result.Length>10000) throw new InvalidOperationException("Connection status is unavailable.");
          return Json.Parse(output.Result);
        } finally { if(process!=null) process.Dispose(); }
      }
      } finally { try{if(File.Exists(script)) File.Delete(script);}catch{} }
    }
  }
  /// <summary>
  /// Shows only the page at SelectedIndex. Setting the index hides every other page and raises
  /// Changed on each set, even when the value is the same. An out-of-range index hides all pages,
  /// and a page added later is visible only if its position equals the current index.
  /// </summary>
  public sealed class SetupPages : Panel {
    readonly List<Control> pages=new List<Control>(); int selected;
    public event EventHandler Changed;
    public int SelectedIndex { get{return selected;} set { selected=value; for(int i=0;i<pages.Count;i++) pages[i].Visible=i==value; if(value>=0&&value<pages.Count) pages[value].BringToFront(); if(Changed!=null) Changed(this,EventArgs.Empty);} }
    public void Add(Control page){ pages.Add(page); Controls.Add(page); page.Visible=pages.Count-1==selected; }
  }
}
