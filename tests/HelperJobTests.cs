/*
 * Exercises the helper's jobs through the built setup and desktop programs, which Host.Run starts
 * under mono, and through HelperController and the windows in this process. Each test takes its
 * own folders from Host.Folder. Where a helper is needed, the test uses a TestHelper whose Dispose
 * kills the processes named in the .runtime state files. Results are read back from files the
 * programs write, such as reports, settings and leases. Window work is awaited with Host.Pump,
 * which throws after 30 seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CyvoRix.Tests {
  /// <summary>The jobs that run on the helper stand-in, through the programs' own code.</summary>
  public class HelperJobTests {
    [Fact]
    public void VerifyFreshPreparesAWorkspaceWhoseHelperShareTheFolder() {
      string root = Host.Folder(), files = Path.Combine(root, "files"), workspace = Path.Combine(root, "workspace");
      // The arguments are the workspace, the files folder and the sharing mode. "outputs-only"
      // yields one shared root with OutputsOnly set and an outputs subfolder created inside it.
      Assert.Equal(0, Host.Run("Setup.exe", out _, "--verify-fresh", workspace, files, "outputs-only"));
      var shared = Assert.Single(HelperSettings.Load(Path.Combine(workspace, "helper")).Roots);
      Assert.Equal(files, shared.Path);
      Assert.True(shared.OutputsOnly);
      Assert.True(Directory.Exists(Path.Combine(files, "outputs")));
      Assert.True(File.Exists(Path.Combine(workspace, "FIRST-RUN.md")));
      // Running it again on the same workspace exits 1 and writes the message to standard error
      // instead of replacing the setup.
      Assert.Equal(1, Host.Run("Setup.exe", out string error, "--verify-fresh", workspace, files, "all"));
      Assert.Contains("A setup already exists", error);
    }

    [Fact]
    public void AFreshFilesFolderTakesTheNextFreeName() {
      string root = Host.Folder();
      // Every call passes the same files folder, and the lambda returns the path of the single
      // shared root that Prepare chose.
      Func<string, string> prepare = name => Assert.Single(HelperSettings.Load(FirstRun.Prepare(Path.Combine(root, name), Path.Combine(root, "files"), true, "Test PC", true)).Roots).Path;
      string first = prepare("first");
      // The second preparation finds the first folder in use and takes the first name with " 2"
      // appended. For example, "files" becomes "files 2". That new folder also gets its own
      // outputs subfolder.
      Assert.Equal(first + " 2", prepare("second"));
      Assert.True(Directory.Exists(Path.Combine(first + " 2", "outputs")));
    }

    [Fact]
    public void VerifyPackageInstallsTheEmbeddedDesktopApp() {
      using (var helper = new TestHelper()) {
        string target = Path.Combine(Host.Folder(), "CyvoRix");
        Assert.Equal(0, Host.Run("Setup.exe", out _, "--verify-package", target, helper.Directory));
        // The byte comparison shows the installed executable is an exact copy of the one built
        // into out/.
        Assert.Equal(File.ReadAllBytes(Path.Combine(Host.Out, "Meldevio.exe")), File.ReadAllBytes(Path.Combine(target, "Meldevio.exe")));
        // IsCurrent is true for the helper the package was installed with and false for an
        // unrelated empty folder.
        Assert.True(InstallEngine.IsCurrent(helper.Directory, target));
        Assert.False(InstallEngine.IsCurrent(Host.Folder(), target));
      }
    }

    [Fact]
    public void VerifyUpdateGivesTheHelperTheAppThatTheDesktopAppHandsOffTo() {
      using (var helper = new TestHelper()) {
        // The update copies the desktop program into the helper's desktop folder. It also records
        // that file in package-manifest.json, which sits beside the helper folder.
        Assert.Equal(0, Host.Run("Setup.exe", out _, "--verify-update", helper.Directory));
        string copy = Path.Combine(helper.Directory, "desktop", "Meldevio.exe");
        Assert.Equal(File.ReadAllBytes(Path.Combine(Host.Out, "Meldevio.exe")), File.ReadAllBytes(copy));
        Assert.True(Json.Read(Path.Combine(Path.GetDirectoryName(helper.Directory), "package-manifest.json")).ContainsKey("helper/desktop/Meldevio.exe"));
        // Started from out/ with --background, the program hands off to another process and exits
        // 0. The new process records its pid in the desktop-ui.json lease.
        using (var original = Process.Start(Host.Program("Meldevio.exe", "--background", "--helper", helper.Directory))) {
          original.WaitForExit();
          Assert.Equal(0, original.ExitCode);
        }
        string lease = Path.Combine(helper.Directory, ".runtime", "desktop-ui.json");
        int pid = 0;
        // The lease may be missing or half-written while the app starts. IOException is therefore
        // swallowed, and polling continues until a nonzero pid is read.
        Host.Pump(() => { try { pid = Json.Number(Json.Read(lease), "pid"); } catch (IOException) { } return pid != 0; });
        using (var app = Process.GetProcessById(pid)) {
          // On Linux, /proc/<pid>/cmdline holds the process's arguments. The app is killed before
          // the assertion so it cannot outlive a failing check.
          string command = File.ReadAllText("/proc/" + app.Id + "/cmdline");
          app.Kill();
          // The command line names the helper's copy, so the running app was launched from the
          // helper and not from out/.
          Assert.Contains(copy, command);
        }
        // A step that runs past its minute is stopped before the package it reads is deleted.
        string node = Path.Combine(helper.Directory, "tools", "node.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(node));
        // The runtime is replaced by a shell script that writes its own pid beside itself and then
        // sleeps 70 seconds.
        File.WriteAllText(node, "#!/bin/sh\necho $$ > \"$0.pid\"\nexec sleep 70\n");
        // The script needs the execute bit to be launched as the runtime.
        Process.Start("chmod", "+x " + node).WaitForExit();
        Assert.Equal(1, Host.Run("Setup.exe", out string error, "--verify-update", helper.Directory));
        Assert.Contains("The update is still running", error);
        // GetProcessById throws ArgumentException when no process has that pid, which proves the
        // sleeping script was killed.
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(int.Parse(File.ReadAllText(node + ".pid"))));
      }
    }

    [Fact]
    public void CheckReportsARunningHelperAndExitsTwoOnceItStops() {
      using (var helper = new TestHelper()) {
        // One file sits at the top and one in a subfolder, so a Files count of 2 shows that nested
        // files are counted.
        helper.Write("a.txt", "a");
        helper.Write("notes/b.md", "b");
        var controller = helper.Started();
        string output = Path.Combine(Host.Folder(), "check.json");
        Assert.Equal(0, Host.Run("Meldevio.exe", out _, "--check", output, "--helper", helper.Directory));
        var snapshot = Json.Read(output);
        Assert.True(Json.Flag(snapshot, "LocalOnline"));
        Assert.Equal(2, Json.Number(snapshot, "Files"));
        Assert.Equal("0.8.19", Json.Text(snapshot, "Version"));
        controller.Stop();
        // After Stop, --check still writes its snapshot but exits 2, and the snapshot marks the
        // helper offline.
        Assert.Equal(2, Host.Run("Meldevio.exe", out _, "--check", output, "--helper", helper.Directory));
        Assert.False(Json.Flag(Json.Read(output), "LocalOnline"));
      }
    }

    [Fact]
    public void LibrarySearchesFiltersAndPagesTheSharedFiles() {
      using (var helper = new TestHelper()) {
        // The 54 top-level files plus one nested file make 55 in total. Pages hold 50, so offset 0
        // returns 50 with NextOffset 50, and offset 50 returns the last 5 with no next offset.
        for (int n = 0; n < 54; n++) helper.Write("file " + n + ".txt", "");
        helper.Write("notes/Report & plan.md", "");
        var controller = helper.Started();
        var first = controller.Library("", "files", 0);
        Assert.Equal(55, first.Total);
        Assert.Equal(50, first.Files.Count);
        Assert.Equal(50, first.NextOffset);
        var last = controller.Library("", "", 50);
        Assert.Equal(5, last.Files.Count);
        Assert.Null(last.NextOffset);
        // The search matches "Report &" regardless of case and keeps the ampersand, so only the
        // nested file is found.
        var found = Assert.Single(controller.Library("report &", "", 0).Files);
        Assert.Equal("notes/Report & plan.md", found.Path);
        // An empty root means every shared folder; a root name that is not shared matches nothing.
        Assert.Equal(0, controller.Library("", "elsewhere", 0).Total);
      }
    }

    [Fact]
    public void PreviewShowsTextAndAPlaceholderForOtherKinds() {
      using (var helper = new TestHelper()) {
        helper.Write("notes.txt", "first line\nsecond line");
        helper.Write("photo.png", "not text");
        var controller = helper.Started();
        // Text is returned unchanged. Other kinds get a placeholder that starts with the name and
        // the kind, joined by CRLF.
        Assert.Equal("first line\nsecond line", controller.ReadPreview(new RecentFile { Name = "notes.txt", Root = "files", Path = "notes.txt" }));
        Assert.StartsWith("photo.png\r\nimage file\r\n", controller.ReadPreview(new RecentFile { Name = "photo.png", Root = "files", Path = "photo.png" }));
      }
    }

    [Fact]
    public void ShowInFolderResolvesOnlyFilesInsideTheirSharedFolder() {
      using (var helper = new TestHelper()) {
        string file = helper.Write("notes/a.txt", "a");
        var controller = helper.Started();
        Assert.Equal(file, controller.VerifiedFilePath(new RecentFile { Root = "files", Path = "notes/a.txt" }));
        // A path that climbs out of its shared folder with ".." throws instead of resolving.
        Assert.ThrowsAny<Exception>(() => controller.VerifiedFilePath(new RecentFile { Root = "files", Path = "../files2/a.txt" }));
      }
    }

    [Fact]
    public void OpenOnWebsiteWithoutASiteUsesAOneTimeLocalSession() {
      using (var helper = new TestHelper()) {
        helper.Started();
        var settings = helper.Settings;
        // With no site, the address uses the local port and form-encodes the path, turning the
        // space into "+". It carries a 64-hex-digit session in the fragment.
        Assert.Matches("^http://127\\.0\\.0\\.1:" + settings.Port + "/\\?root=files&path=a\\+b\\.txt#meldevio-session=[a-f0-9]{64}$",
          settings.FileUrl(new RecentFile { Root = "files", Path = "a b.txt" }));
      }
    }

    [Fact]
    public void PauseStopsTheHelperButNotWhileAnEditIsActive() {
      using (var helper = new TestHelper()) {
        var controller = helper.Started();
        Assert.True(controller.Read(false).LocalOnline);
        string reservations = Path.Combine(helper.Directory, ".runtime", "coordination.json");
        // One reservation entry counts as an active edit. Stop refuses while it exists, and the
        // snapshot reports one active editor.
        File.WriteAllText(reservations, "{\"reservations\":[{\"path\":\"a.txt\"}]}");
        Assert.Contains("An edit is active", Assert.Throws<InvalidOperationException>(() => controller.Stop()).Message);
        Assert.Equal(1, controller.Read(false).ActiveEditors);
        File.Delete(reservations);
        controller.Stop();
        Assert.False(controller.Read(false).LocalOnline);
      }
    }

    [Fact]
    public void ManageSkillsGetsTheLocalSkillsAddress() {
      using (var helper = new TestHelper()) {
        string script = Path.Combine(helper.Directory, "skills-open.mjs");
        // The real skills script is moved aside so a wrapper can import it after filling the error
        // stream.
        File.Move(script, Path.Combine(helper.Directory, "skills-real.mjs"));
        // A script that writes more to its error stream than a pipe holds, before the address.
        File.WriteAllText(script, "process.stderr.write('x'.repeat(1 << 20));\nawait import('./skills-real.mjs');\n");
        // This runs on a task with a 60-second wait, so a SkillsUrl that stalls on a full error
        // pipe fails the test instead of hanging it.
        var url = System.Threading.Tasks.Task.Run(() => new HelperController(helper.Settings).SkillsUrl());
        Assert.True(url.Wait(60000));
        Assert.Matches("^http://127\\.0\\.0\\.1:\\d+/skills\\.html#meldevio-session=[a-f0-9]{64}$", url.Result);
      }
    }

    [Fact]
    public void SettingsTurnAutomaticUpdatesOffAndOnAndCheckNow() {
      using (var helper = new TestHelper())
      using (var window = new DesktopWindow(helper.Settings, false)) {
        string runtime = Path.Combine(helper.Directory, ".runtime"), preferences = Path.Combine(runtime, "update-preferences.json");
        window.Show();
        window.SelectPage(3);
        // The test waits for the window to write update-status.json before touching the settings.
        Host.Pump(() => File.Exists(Path.Combine(runtime, "update-status.json")));
        var automatic = Host.Find<CheckBox>(window, box => box.Text == "Download and install updates automatically");
        automatic.Checked = false;
        // Each pump lets the window's handlers run until update-preferences.json shows the new
        // enabled value.
        Host.Pump(() => File.Exists(preferences) && !Json.Flag(Json.Read(preferences), "enabled"));
        automatic.Checked = true;
        Host.Pump(() => Json.Flag(Json.Read(preferences), "enabled"));
        // Deleting the status file and clearing the label means the expected text can only come
        // from the new check.
        File.Delete(Path.Combine(runtime, "update-status.json"));
        var status = Host.Find<Label>(window, label => label.AccessibleName == "Update status");
        status.Text = "";
        Host.Find<Button>(window, button => button.Text == "Check now").PerformClick();
        Host.Pump(() => status.Text == "Meldevio 0.8.19 is up to date.");
      }
    }

    [Fact]
    public void ReplyLinksAreConfiguredAndShownByTheInstallWindow() {
      using (var helper = new TestHelper())
      using (var window = new SetupWindow()) {
        ResponseLinks.Configure(helper.Directory, false);
        Assert.False(ResponseLinks.DefaultEnabled(helper.Directory));
        var replies = Host.Find<CheckBox>(window, box => box.Text == "Include Meldevio preview links in Codex replies");
        var folder = Host.Find<TextBox>(window, box => box.AccessibleName == "Existing Meldevio helper folder");
        // The checkbox follows the folder box. With replies configured off, entering the helper
        // folder shows it unchecked.
        folder.Text = helper.Directory;
        Assert.False(replies.Checked);
        ResponseLinks.Configure(helper.Directory, true);
        // The trailing slash changes the text so the box is read again, and the folder is still
        // taken as the same helper, now configured on.
        folder.Text = helper.Directory + "/";
        Assert.True(replies.Checked);
      }
    }

    [Fact]
    public void VerifyRuntimeKeepsACustomisedRuntime() {
      using (var helper = new TestHelper()) {
        string node = Path.Combine(helper.Directory, "tools", "node.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(node));
        File.WriteAllText(node, "customised");
        // A runtime that differs from the installer's copy is left as it is, and the check exits 1
        // with the message.
        Assert.Equal(1, Host.Run("Setup.exe", out string error, "--verify-runtime", helper.Directory));
        Assert.Contains("was customized or is newer than this installer", error);
        Assert.Equal("customised", File.ReadAllText(node));
      }
    }
  }
}
