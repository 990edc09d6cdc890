/*
 * Installs the desktop app into a per-user folder under local application data and sets up its
 * Start menu, desktop and startup shortcuts. WritePackage copies the embedded payload to the exe,
 * or this assembly's own file when there is no payload resource. It then writes the desktop.json
 * marker, a runtime config, a readme and a PowerShell uninstaller with a .cmd wrapper.
 * ConfigureInstalled then rewrites the marker and creates or prunes shortcuts, and Install calls
 * the two in that order. IsCurrent and CheckDestination read the same marker to decide whether a
 * reinstall is needed and whether a folder may be written to.
 */
using System;
using System.IO;

namespace CyvoRix {
 /// <summary>
 /// All members are static, and InstallFolder is the fixed folder that Install, ConfigureInstalled
 /// and a null target in IsCurrent all use.
 /// </summary>
 public static class InstallEngine
 {
  /// <summary>
  /// The uninstaller refuses to run anywhere but the per-user install folder, and only if
  /// desktop.json names this product. Opening Meldevio.exe exclusively makes it stop before deleting
  /// anything while the app is open. Shortcuts are removed only when they point to this install's
  /// exe or Uninstall.cmd. Only the listed files are deleted, and the folders go only once empty.
  /// </summary>
  private const string UninstallScript = "$ErrorActionPreference = 'Stop'\n"+
"$meldevioExpected = [IO.Path]::GetFullPath((Join-Path $env:LOCALAPPDATA 'Programs/CyvoRix')).TrimEnd('\\')\n"+
"$meldevioActual = [IO.Path]::GetFullPath($PSScriptRoot).TrimEnd('\\')\n"+
"if ($meldevioActual -ne $meldevioExpected) { throw 'Run the uninstaller from the installed CyvoRix folder.' }\n"+
"$meldevioMarker = Get-Content -LiteralPath (Join-Path $meldevioActual 'desktop.json') -Raw | ConvertFrom-Json\n"+
"if ($meldevioMarker.product -ne 'CyvoRix') { throw 'This folder is not a CyvoRix installation.' }\n"+
"$meldevioExe = Join-Path $meldevioActual 'Meldevio.exe'\n"+
"$meldevioLock = [IO.File]::Open($meldevioExe, 'Open', 'ReadWrite', 'None')\n"+
"$meldevioLock.Dispose()\n"+
"$meldevioShell = New-Object -ComObject WScript.Shell\n"+
"$meldevioPrograms = Join-Path ([Environment]::GetFolderPath('Programs')) 'CyvoRix'\n"+
"$meldevioOldPrograms = Join-Path ([Environment]::GetFolderPath('Programs')) 'CyvoRix'\n"+
"$meldevioLinks = @((Join-Path ([Environment]::GetFolderPath('DesktopDirectory')) 'Meldevio.lnk'), (Join-Path ([Environment]::GetFolderPath('Startup')) 'CyvoRix.lnk'), (Join-Path $meldevioPrograms 'Meldevio.lnk'), (Join-Path $meldevioPrograms 'Uninstall Meldevio.lnk'), (Join-Path ([Environment]::GetFolderPath('DesktopDirectory')) 'Meldevio.lnk'), (Join-Path ([Environment]::GetFolderPath('Startup')) 'CyvoRix.lnk'), (Join-Path $meldevioOldPrograms 'Meldevio.lnk'), (Join-Path $meldevioOldPrograms 'Uninstall Meldevio.lnk'))\n"+
"foreach ($meldevioLink in $meldevioLinks) {\n"+
"  if (Test-Path -LiteralPath $meldevioLink) {\n"+
"    $meldevioShortcut = $meldevioShell.CreateShortcut($meldevioLink)\n"+
"    $meldevioTarget = [IO.Path]::GetFullPath($meldevioShortcut.TargetPath)\n"+
"    if ($meldevioTarget -eq $meldevioExe -or $meldevioTarget -eq (Join-Path $meldevioActual 'Uninstall.cmd')) { Remove-Item -LiteralPath $meldevioLink }\n"+
"    [Runtime.InteropServices.Marshal]::FinalReleaseComObject($meldevioShortcut) | Out-Null\n"+
"  }\n"+
"}\n"+
"[Runtime.InteropServices.Marshal]::FinalReleaseComObject($meldevioShell) | Out-Null\n"+
"foreach ($meldevioName in @('Meldevio.exe','Meldevio.exe.config','desktop.json','Read me.txt','Uninstall.cmd','Uninstall.ps1')) {\n"+
"  $meldevioItem = Join-Path $meldevioActual $meldevioName\n"+
"  if (Test-Path -LiteralPath $meldevioItem) { Remove-Item -LiteralPath $meldevioItem }\n"+
"}\n"+
"if ((Test-Path -LiteralPath $meldevioPrograms) -and @(Get-ChildItem -LiteralPath $meldevioPrograms -Force).Count -eq 0) { Remove-Item -LiteralPath $meldevioPrograms }\n"+
"if ((Test-Path -LiteralPath $meldevioOldPrograms) -and @(Get-ChildItem -LiteralPath $meldevioOldPrograms -Force).Count -eq 0) { Remove-Item -LiteralPath $meldevioOldPrograms }\n"+
"if (@(Get-ChildItem -LiteralPath $meldevioActual -Force).Count -eq 0) { Remove-Item -LiteralPath $meldevioActual }\n"+
"Write-Output 'CyvoRix removed. Your PC helper, files and private connection were kept.'\n";
  /// <summary>
  /// Returns the lowercase hex SHA-256 of the embedded payload, or of the running executable when
  /// there is none: 64 characters, with the dashes from BitConverter removed.
  /// </summary>
  public static string PayloadHash()
  {
   // When GetManifestResourceStream returns null, the ?? opens the running assembly's file
   // instead, so the hash covers exactly what WritePackage would copy.
   using(Stream payload=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Meldevio.payload")??File.OpenRead(System.Reflection.Assembly.GetExecutingAssembly().Location))
    using(System.Security.Cryptography.SHA256 hasher=System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(hasher.ComputeHash(payload)).Replace("-","").ToLowerInvariant();
  }
  /// <summary>
  /// The uninstall script rebuilds this same folder from $env:LOCALAPPDATA and refuses to run
  /// anywhere else, so the two must be changed together.
  /// </summary>
  public static readonly string InstallFolder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","CyvoRix");
  /// <summary>
  /// Returns true only when the marker matches and the exe in target hashes the same as the payload
  /// this setup would write. Any exception, such as a missing marker, a missing exe or an
  /// unreadable file, lands in the catch and returns false, so callers treat it as needing an
  /// install.
  /// </summary>
  public static bool IsCurrent(string helper,string target=null)
  {
   try{
    target=target??InstallFolder;
    // The target folder goes through FirstRun.NoLinks before its marker is read, and a throw from
    // either call ends in the catch.
    FirstRun.NoLinks(target); var marker=Json.Read(Path.Combine(target,"desktop.json"));
    // The installed copy counts as current only if product, version and helper folder all match.
    // Paths are compared in full form and case-insensitively, since Windows paths ignore case. The
    // version is Branding.Version, which WritePackage and ConfigureInstalled write.
    if(Json.Text(marker,"product")!="CyvoRix"||Json.Text(marker,"version")!=Branding.Version||!string.Equals(Path.GetFullPath(Json.Text(marker,"helperDirectory")),Path.GetFullPath(helper),StringComparison.OrdinalIgnoreCase))return false;
    // The exe path gets the same NoLinks check before it is opened.
    var exe=Path.Combine(target,"Meldevio.exe");FirstRun.NoLinks(exe);
    // Uses the same payload-or-self stream as WritePackage and PayloadHash, and the nested using
    // blocks dispose both streams before the result is returned.
    using(var existing=File.OpenRead(exe))using(Stream payload=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Meldevio.payload")??File.OpenRead(System.Reflection.Assembly.GetExecutingAssembly().Location))return FirstRun.Hash(existing)==FirstRun.Hash(payload);
    }catch{return false;}
  }
  /// <summary>
  /// Throws InvalidOperationException when target must not be written: a non-empty folder without
  /// an accepted marker, or an exe that another process holds open. An absent or empty folder
  /// passes both checks.
  /// </summary>
  public static void CheckDestination(string target)
  {
   // A non-empty folder passes only when desktop.json exists and its product is one of the two
   // accepted values, and the marker is read again for the second comparison. Example: a folder
   // holding only notes.txt has no marker and throws.
   target=Path.GetFullPath(target);FirstRun.NoLinks(target);if(Directory.Exists(target)&&Directory.GetFileSystemEntries(target).Length>0){string marker=Path.Combine(target,"desktop.json");if(!File.Exists(marker)||(Json.Text(Json.Read(marker),"product")!="CyvoRix"&&Json.Text(Json.Read(marker),"product")!="Paliselle Desktop"))throw new InvalidOperationException("The destination already contains other files. Choose an empty folder.");}
   // Opening with FileShare.None succeeds only if no other process has the exe open. The low 16
   // bits of HResult hold the Win32 error: 32 is a sharing violation and 33 a lock violation, and
   // both become the "still open" message. Any other IOException is rethrown unchanged.
   string current=Path.Combine(target,"Meldevio.exe");FirstRun.NoLinks(current);if(File.Exists(current)){try{using(File.Open(current,FileMode.Open,FileAccess.ReadWrite,FileShare.None)){}}catch(IOException exception){if((exception.HResult&0xffff)==32||(exception.HResult&0xffff)==33)throw new InvalidOperationException("farsill is still open. Quit the desktop app from its tray icon, then continue setup. File sharing can keep running.");throw;}}
  }
  /// <summary>
  /// Writes the package files only; shortcuts and response links are left to ConfigureInstalled.
  /// </summary>
  public static void WritePackage(string target,string helper)
  {
   // HelperSettings.Load runs before anything is written, so if it throws, nothing in target is
   // created.
   HelperSettings.Load(helper);
   // CheckDestination runs on the full path before CreateDirectory, so a refused folder is left
   // untouched.
   target=Path.GetFullPath(target);CheckDestination(target);
   Directory.CreateDirectory(target);string exe=Path.Combine(target,"Meldevio.exe"),temporary=Path.Combine(target,"Meldevio.pending");
    // The payload is written to Meldevio.pending first, so a failed copy never leaves a truncated
    // Meldevio.exe. If the embedded resource is missing, this assembly's own file is copied
    // instead.
    using(Stream payload=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Meldevio.payload")??File.OpenRead(System.Reflection.Assembly.GetExecutingAssembly().Location))using(FileStream output=File.Create(temporary))payload.CopyTo(output);
   // When an exe already exists, File.Replace swaps the pending file into its place. On a first
   // install the pending file is simply renamed, so no .pending file remains after success.
   if(File.Exists(exe))File.Replace(temporary,exe,null);else File.Move(temporary,exe);
   // The marker is UTF-8 without a byte-order mark and stores the full helper path, which
   // IsCurrent compares case-insensitively.
   File.WriteAllText(Path.Combine(target,"desktop.json"),Json.Encode(new{product="CyvoRix",version=Branding.Version,helperDirectory=Path.GetFullPath(helper)}),new System.Text.UTF8Encoding(false));
   // Declares supportedRuntime v4.0 with the .NETFramework,Version=v4.8 sku for the copied exe.
   File.WriteAllText(Path.Combine(target,"Meldevio.exe.config"),@"<configuration><startup><supportedRuntime version=""v4.0"" sku="".NETFramework,Version=v4.8""/></startup></configuration>");
   // The readme puts Branding.Version in its first line and uses CRLF line endings.
   File.WriteAllText(Path.Combine(target,"Read me.txt"),"farsill Desktop "+Branding.Version+" - unsigned Windows preview\r\n\r\nOpen Meldevio.exe. Use Set up / reconnect to prepare a new PC or continue your existing installation. Fresh setup downloads verified Node, Python, document preview and connection runtimes. Choose Sign in and connect for direct browser pairing with your Meldevio account. Codex is optional. The ChatGPT plugin needs a separate install/connection. Your files stay in the folder you select.\r\n\r\nFiles opens inside the desktop app. Search approved folders, preview text, and use Show in folder to work with the originals. Open on website is an explicit action for the full website viewer. On your phone, keep using Safari and the same private website.\r\n\r\nClosing the window keeps the desktop app in the tray. Quit desktop app leaves file sharing running. Pause sharing stops the helper and disconnects phones and agents.\r\n\r\nStart with Windows is optional and off by default. When selected during setup, it reconnects your existing approved helper when you sign in.\r\n\r\nTo uninstall the desktop app, quit it from the tray, then run Uninstall.cmd. Your original PC helper, files and credentials remain in place.\r\n\r\nCheck the publisher signature on the installer you downloaded. Automatic updates are on by default. Manage them in Settings. Verified updates install when the companion window is closed and file activity is idle. Runtime changes require the full installer. Your settings are preserved. Keep the existing helper folder in place.\r\n");
   // The script is written beside the exe because it checks that $PSScriptRoot equals the install
   // folder, and a copy anywhere else refuses to run.
   File.WriteAllText(Path.Combine(target,"Uninstall.ps1"),UninstallScript);
   // Doubling % in the PowerShell path keeps cmd from expanding it as a variable. %~dp0 finds the
   // script next to the .cmd from any working directory, and the pause runs only on a non-zero
   // exit so errors stay on screen.
   File.WriteAllText(Path.Combine(target,"Uninstall.cmd"),"@echo off\r\n\""+HelperController.PowerShellPath().Replace("%","%%")+"\" -NoProfile -File \"%~dp0Uninstall.ps1\"\r\nif errorlevel 1 pause\r\n");
  }
  /// <summary>
  /// Creates or updates the .lnk at path to run target with arguments. An existing file is
  /// overwritten only when its target already resolves to the same full path, ignoring case.
  /// </summary>
  public static void Shortcut(string path,string target,string arguments)
  {
   // CreateShortcut loads an existing .lnk or starts a new one in memory, and nothing reaches disk
   // until Save.
   dynamic shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));dynamic link=shell.CreateShortcut(path);
   // The finally releases both COM objects even when the ownership check throws.
   try{
    if(File.Exists(path)){string location=Path.GetFullPath((string)link.TargetPath);if(!string.Equals(location,Path.GetFullPath(target),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("A shortcut with this name already points to another app.");}
    // The working directory is the target's folder, and the icon is the target's first icon
    // resource, at index 0.
    link.TargetPath=target;link.Arguments=arguments;link.WorkingDirectory=Path.GetDirectoryName(target);link.IconLocation=target+",0";link.Description="farsill PC companion";link.Save();
    }finally{System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);}
  }
  /// <summary>
  /// ConfigureInstalled points its shortcuts at the exe and Uninstall.cmd, so WritePackage must put
  /// them in place first.
  /// </summary>
  public static void Install(string helper,bool desktop,bool startup,bool responseLinks)
  {
   WritePackage(InstallFolder,helper);ConfigureInstalled(helper,desktop,startup,responseLinks);
  }
  /// <summary>
  /// Rewrites the marker and rebuilds shortcuts for InstallFolder without copying files, so it can
  /// rerun on an existing install to change the desktop, startup and response-link choices.
  /// </summary>
  public static void ConfigureInstalled(string helper,bool desktop,bool startup,bool responseLinks)
  {
   // ResponseLinks.Configure runs first, so if it throws, neither the marker nor any shortcut is
   // changed.
   ResponseLinks.Configure(helper,responseLinks);
    File.WriteAllText(Path.Combine(InstallFolder,"desktop.json"),Json.Encode(new{product="CyvoRix",version=Branding.Version,helperDirectory=Path.GetFullPath(helper)}),new System.Text.UTF8Encoding(false));
   string exe=Path.Combine(InstallFolder,"Meldevio.exe");
   string meldevioPrograms=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"CyvoRix");string oldPrograms=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","Paliselle Desktop");
   string oldMarker=Path.Combine(oldPrograms,"desktop.json");
   // The other product folder is cleaned up only when its marker names that product and records
   // the same helper folder, ignoring case. The stored helper path is compared without
   // GetFullPath.
   if(File.Exists(oldMarker)&&Json.Text(Json.Read(oldMarker),"product")=="Paliselle Desktop"&&string.Equals(Json.Text(Json.Read(oldMarker),"helperDirectory"),Path.GetFullPath(helper),StringComparison.OrdinalIgnoreCase)){
    string oldExe=Path.Combine(oldPrograms,"Paliselle.exe"),oldMeldevioPrograms=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"CyvoRix");
    // Each RemoveOwnedShortcut call deletes a link only if it targets the other folder's exe or
    // Uninstall.cmd, so links to anything else are left in place.
    RemoveOwnedShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"Meldevio.lnk"),oldExe);RemoveOwnedShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup),"CyvoRix.lnk"),oldExe);RemoveOwnedShortcut(Path.Combine(oldMeldevioPrograms,"Meldevio.lnk"),oldExe);RemoveOwnedShortcut(Path.Combine(oldMeldevioPrograms,"Uninstall Meldevio.lnk"),Path.Combine(oldPrograms,"Uninstall.cmd"));
    // The Start menu folder is deleted only when empty, so any remaining entries keep it.
    if(Directory.Exists(oldMeldevioPrograms)&&Directory.GetFileSystemEntries(oldMeldevioPrograms).Length==0)Directory.Delete(oldMeldevioPrograms);
    string palisellePrograms=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"Paliselle Desktop");RemoveOwnedShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"Paliselle.lnk"),oldExe);RemoveOwnedShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup),"Paliselle Desktop.lnk"),oldExe);RemoveOwnedShortcut(Path.Combine(palisellePrograms,"Paliselle.lnk"),oldExe);RemoveOwnedShortcut(Path.Combine(palisellePrograms,"Uninstall Paliselle.lnk"),Path.Combine(oldPrograms,"Uninstall.cmd"));if(Directory.Exists(palisellePrograms)&&Directory.GetFileSystemEntries(palisellePrograms).Length==0)Directory.Delete(palisellePrograms);}
   // The Start menu folder and its two shortcuts are created whatever the desktop and startup
   // flags say.
   Directory.CreateDirectory(meldevioPrograms);Shortcut(Path.Combine(meldevioPrograms,"Meldevio.lnk"),exe,"");Shortcut(Path.Combine(meldevioPrograms,"Uninstall Meldevio.lnk"),Path.Combine(InstallFolder,"Uninstall.cmd"),"");
   // When desktop is false, an existing desktop shortcut is not removed here.
   if(desktop)Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"Meldevio.lnk"),exe,"");
   // The startup link launches with --background --connect. Turning startup off removes that link
   // only if it points at this install's exe.
   if(startup)Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup),"CyvoRix.lnk"),exe,"--background --connect");else RemoveOwnedShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup),"CyvoRix.lnk"),exe);
   string oldFolder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"Paliselle Desktop");
   // Start menu, desktop and startup links under the other product's names are removed when they
   // target this install, and that Start menu folder is deleted once it is empty.
   RemoveOwnedShortcut(Path.Combine(oldFolder,"Paliselle.lnk"),exe);RemoveOwnedShortcut(Path.Combine(oldFolder,"Uninstall Paliselle.lnk"),Path.Combine(InstallFolder,"Uninstall.cmd"));if(desktop)RemoveOwnedShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"Paliselle.lnk"),exe);RemoveOwnedShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup),"Paliselle Desktop.lnk"),exe);if(Directory.Exists(oldFolder)&&Directory.GetFileSystemEntries(oldFolder).Length==0)Directory.Delete(oldFolder);
  }
  /// <summary>
  /// Deletes the .lnk at path only if its stored TargetPath equals target, ignoring case. A missing
  /// file returns before any COM object is created.
  /// </summary>
  private static void RemoveOwnedShortcut(string path,string target)
  {
   if(!File.Exists(path))return;dynamic shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));dynamic link=shell.CreateShortcut(path);
   // Unlike Shortcut, TargetPath is compared as stored, without GetFullPath, and the finally
   // releases both COM objects whether or not the file was deleted.
   try{if(string.Equals((string)link.TargetPath,target,StringComparison.OrdinalIgnoreCase))File.Delete(path);}finally{System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);}
  }
 }
}
