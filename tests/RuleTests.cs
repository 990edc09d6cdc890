/*
 * Checks the rules the jobs depend on by calling static members and small objects directly, with
 * no helper running. Folder builds a minimal helper with empty scripts, a package.json name and a
 * config.json port. Remote adds .runtime/remote.json, so a test can alter one part and see whether
 * HelperSettings.Load accepts it. The window tests create forms in this process, and the preview
 * test runs the setup program.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CyvoRix.Tests {
  /// <summary>The rules that the jobs rest on and that need no helper running.</summary>
  public class RuleTests {
    /// <summary>
    /// Pairing is 32 lowercase hex digits, the only form a device id is accepted in.
    /// </summary>
    const string Site = "https://pc-1.meldevio.chatgpt.site", Pairing = "0123456789abcdef0123456789abcdef";

    /// <summary>
    /// The default arguments give a folder that Load accepts, and the parameters let a test make
    /// the package name or port invalid.
    /// </summary>
    static string Folder(string package = "meldevio", int port = 4100) {
      string folder = Host.Folder();
      foreach (string name in new[] { "server.mjs", "remote.mjs", "Start.ps1", "Start-Website.ps1", "Stop.ps1" }) File.WriteAllText(Path.Combine(folder, name), "");
      File.WriteAllText(Path.Combine(folder, "package.json"), "{\"name\":\"" + package + "\"}");
      File.WriteAllText(Path.Combine(folder, "config.json"), "{\"port\":" + port + "}");
      return folder;
    }

    /// <summary>
    /// The folder is returned unchanged so the result can be passed straight to Load.
    /// </summary>
    static string Remote(string folder, object remote) {
      Directory.CreateDirectory(Path.Combine(folder, ".runtime"));
      File.WriteAllText(Path.Combine(folder, ".runtime", "remote.json"), Json.Encode(remote));
      return folder;
    }

    [Fact]
    public void LoadRefusesFoldersThatAreNotACompleteMeldevioHelper() {
      // Load refuses a missing folder, one without Stop.ps1, a wrong package name, and ports 0 or
      // 65536. Port 65535 loads, so the upper bound is inclusive, and a second package name is
      // also accepted.
      Assert.Throws<InvalidDataException>(() => HelperSettings.Load(Path.Combine(Host.Folder(), "missing")));
      string incomplete = Folder();
      File.Delete(Path.Combine(incomplete, "Stop.ps1"));
      Assert.Throws<InvalidDataException>(() => HelperSettings.Load(incomplete));
      Assert.Throws<InvalidDataException>(() => HelperSettings.Load(Folder("other")));
      Assert.Throws<InvalidDataException>(() => HelperSettings.Load(Folder(port: 0)));
      Assert.Throws<InvalidDataException>(() => HelperSettings.Load(Folder(port: 65536)));
      Assert.Equal(65535, HelperSettings.Load(Folder("dornerel", 65535)).Port);
    }

    [Fact]
    public void LoadAcceptsOnlySiteOriginsAndHexPairingIds() {
      // The refused origins are another domain, the http scheme, a path after the origin, and an
      // extra subdomain level.
      foreach (string origin in new[] { "https://files.example", "http://pc-1.meldevio.chatgpt.site", Site + "/x", "https://a.b.c.chatgpt.site" }) {
        Assert.Throws<InvalidDataException>(() => HelperSettings.Load(Remote(Folder(), new { siteOrigin = origin })));
      }
      // The same id in upper case is refused. Without connect mode the prefix stays empty.
      Assert.Throws<InvalidDataException>(() => HelperSettings.Load(Remote(Folder(), new { siteOrigin = Site, mode = "connect", deviceId = Pairing.ToUpperInvariant() })));
      var plain = HelperSettings.Load(Remote(Folder(), new { siteOrigin = Site }));
      Assert.Equal(Site, plain.SiteOrigin);
      Assert.Equal("", plain.DevicePrefix);
      Assert.Equal("/pc/" + Pairing, HelperSettings.Load(Remote(Folder(), new { siteOrigin = Site, mode = "connect", deviceId = Pairing })).DevicePrefix);
    }

    [Fact]
    public void PhoneAndFileAddressesFollowTheSiteAndThePairing() {
      var settings = new HelperSettings { SiteOrigin = Site, Port = 4100 };
      // Without a prefix the phone address is the site plus "/". With a prefix it becomes site,
      // prefix and "/files".
      Assert.Equal(Site + "/", settings.PhoneUrl);
      settings.DevicePrefix = "/pc/" + Pairing;
      Assert.Equal(Site + "/pc/" + Pairing + "/files", settings.PhoneUrl);
      // Root and path are form-encoded: the space becomes +, / becomes %2F, & becomes %26 and #
      // becomes %23. This keeps the separators as data.
      Assert.Equal(Site + "/pc/" + Pairing + "/?root=my+files&path=a%2Fb+%26+%23c.txt", settings.FileUrl(new RecentFile { Root = "my files", Path = "a/b & #c.txt" }));
      // The hosted origin gives the public origin's address instead of its own.
      Assert.Equal(HelperSettings.PublicOrigin + "/files", new HelperSettings { SiteOrigin = HelperSettings.HostedOrigin }.PhoneUrl);
    }

    [Fact]
    public void LibraryQueryEncodesAndBoundsItsValues() {
      // The query has a fixed order: limit 50, offset, search, then root.
      Assert.Equal("/api/files?limit=50&offset=100&search=a+%26+b&root=files", HelperController.LibraryQuery("a & b", "files", 100));
      // Search may hold at most 160 characters and root at most 80. A negative offset or a null
      // search throws.
      Assert.Throws<InvalidOperationException>(() => HelperController.LibraryQuery(new string('a', 161), "", 0));
      Assert.Throws<InvalidOperationException>(() => HelperController.LibraryQuery("", new string('a', 81), 0));
      Assert.Throws<InvalidOperationException>(() => HelperController.LibraryQuery("", "", -1));
      Assert.Throws<InvalidOperationException>(() => HelperController.LibraryQuery(null, "", 0));
    }

    [Fact]
    public void QuoteRefusesQuotesAndLineBreaksAndDropsATrailingBackslash() {
      // A trailing backslash is dropped because it would escape the closing quote on a Windows
      // command line.
      Assert.Equal("\"C:\\Shared files\"", HelperController.Quote("C:\\Shared files\\"));
      Assert.Throws<ArgumentException>(() => HelperController.Quote("a\" & calc \""));
      Assert.Throws<ArgumentException>(() => HelperController.Quote("a\nb"));
    }

    [Fact]
    public void FreshOnlineNeedsALiveConnectorForTheSiteWithinItsTimeWindow() {
      // Here "now" is 12:02:30. The fresh window runs from 12:00:00 to 12:02:40, which is 150
      // seconds back and 10 seconds ahead. So 11:59:59 (151 seconds old) and 12:02:41 (11 seconds
      // ahead) fail, while the timestamp without a zone passes like the Z form.
      var now = new DateTimeOffset(2026, 1, 1, 12, 2, 30, TimeSpan.Zero);
      Func<string, bool, string, bool, bool> fresh = (updated, alive, site, online) => HelperController.IsFreshOnline(
        new Dictionary<string, object> { { "online", online }, { "site", Site }, { "updated", updated } }, now, alive, site);
      Assert.True(fresh("2026-01-01T12:00:00Z", true, Site, true));
      Assert.True(fresh("2026-01-01T12:00:00", true, Site, true));
      Assert.True(fresh("2026-01-01T12:02:40Z", true, Site, true));
      Assert.False(fresh("2026-01-01T11:59:59Z", true, Site, true));
      Assert.False(fresh("2026-01-01T12:02:41Z", true, Site, true));
      // A dead connector, another site or online false each fail, even inside the window.
      Assert.False(fresh("2026-01-01T12:02:00Z", false, Site, true));
      Assert.False(fresh("2026-01-01T12:02:00Z", true, "https://pc-2.meldevio.chatgpt.site", true));
      Assert.False(fresh("2026-01-01T12:02:00Z", true, Site, false));
    }

    [Fact]
    public void WorkspaceQrTakesOnlySquareGridsOfQrSizes() {
      Func<int, int, char, string[]> grid = (rows, width, bit) => Enumerable.Repeat(new string(bit, width), rows).ToArray();
      var qr = new WorkspaceQr();
      // QR grids are squares whose side is 21 plus a multiple of 4, up to 177. So 25 passes, while
      // 23, 17, 181, 21 by 25 and the digit 2 are refused.
      qr.SetRows(grid(25, 25, '1'));
      Assert.True(qr.Visible);
      foreach (var rows in new[] { grid(23, 23, '1'), grid(17, 17, '1'), grid(181, 181, '0'), grid(21, 25, '1'), grid(21, 21, '2') }) {
        Assert.Throws<ArgumentException>(() => qr.SetRows(rows));
      }
      // An empty array hides the control instead of throwing.
      qr.SetRows(new string[0]);
      Assert.False(qr.Visible);
    }

    [Fact]
    public void ValidateFolderRefusesDrivesAccountAndApplicationFoldersAndTheWorkspace() {
      string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), workspace = Path.Combine(home, "Meldevio");
      // Refused are: empty, relative, a network share, a path with a quote, the home folder, the
      // workspace and its helper, anything under local app data, and roaming app data.
      foreach (string folder in new[] { "", "relative", "\\\\server\\share", home + "/a\"b", home, workspace, Path.Combine(workspace, "helper"),
          Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "x"), Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) }) {
        Assert.Throws<InvalidOperationException>(() => FirstRun.ValidateFolder(folder, workspace));
      }
      // A trailing slash is trimmed. A sibling whose name merely begins with the workspace name is
      // accepted, so the check compares whole folders and not text prefixes.
      Assert.Equal(Path.Combine(home, "Documents", "Shared"), FirstRun.ValidateFolder(Path.Combine(home, "Documents", "Shared") + "/", workspace));
      Assert.Equal(workspace + " Files", FirstRun.ValidateFolder(workspace + " Files", workspace));
    }

    [Fact]
    public void CheckDestinationRefusesAFolderHoldingOtherFiles() {
      string target = Host.Folder();
      // An empty folder passes, and so does a desktop.json naming the expected product. Another
      // product, or any other file, is refused.
      InstallEngine.CheckDestination(target);
      File.WriteAllText(Path.Combine(target, "desktop.json"), "{\"product\":\"Paliselle Desktop\"}");
      InstallEngine.CheckDestination(target);
      File.WriteAllText(Path.Combine(target, "desktop.json"), "{\"product\":\"Other\"}");
      Assert.Throws<InvalidOperationException>(() => InstallEngine.CheckDestination(target));
      File.Delete(Path.Combine(target, "desktop.json"));
      File.WriteAllText(Path.Combine(target, "notes.txt"), "");
      Assert.Throws<InvalidOperationException>(() => InstallEngine.CheckDestination(target));
    }

    [Fact]
    public void OpenUrlRefusesAddressesThatAreNotWebAddresses() {
      foreach (string url in new[] { "file:///etc/passwd", "javascript:alert(1)", "codex://new", "/files", "" }) {
        // Every rejected address gets the same short message.
        Assert.Equal("This link is unavailable.", Assert.Throws<InvalidOperationException>(() => Branding.OpenUrl(url)).Message);
      }
    }

    [Fact]
    public void InstallDesktopOpensTheInstallWindow() {
      string title = null;
      var timer = new Timer { Interval = 500 };
      // The timer closes the only open form after half a second, so Main's message loop returns.
      // The title is captured first to show which window was opened.
      timer.Tick += delegate { timer.Stop(); var window = Application.OpenForms.Cast<Form>().Single(); title = window.Text; window.Close(); };
      timer.Start();
      Assert.Equal(0, SetupProgram.Main(new[] { "--install-desktop" }));
      Assert.Equal("Install dornerel", title);
    }

    [Fact]
    public void RenderPreviewDrawsTheSampleWorkspacePage() {
      string image = Path.Combine(Host.Folder(), "page.png");
      // Page 2 is drawn to a PNG, and the test checks only that the image file is not empty.
      Assert.Equal(0, Host.Run("Setup.exe", out _, "--render-preview", image, "--page", "2"));
      Assert.True(new FileInfo(image).Length > 0);
    }
  }
}
