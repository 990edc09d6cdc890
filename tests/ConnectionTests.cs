/*
 * Runs the installer's connection check against a newly prepared helper at three stages: stopped,
 * running, and paired then restarted. It reads the JSON report each time. The stages run in order,
 * so each report's flags can be compared with the one before.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace CyvoRix.Tests {
  /// <summary>The connection check and the account pairing, through the installer's own code.</summary>
  public class ConnectionTests {
    /// <summary>
    /// Each call writes its report into a new folder, so an earlier report cannot be read by
    /// mistake. A nonzero exit fails the test before the file is read.
    /// </summary>
    static System.Collections.Generic.Dictionary<string, object> VerifyConnection(TestHelper helper) {
      string output = Path.Combine(Host.Folder(), "connection.json");
      Assert.Equal(0, Host.Run("Setup.exe", out _, "--verify-connection", helper.Directory, output));
      return Json.Read(output);
    }

    [Fact]
    public void VerifyConnectionReportsAStoppedARunningAndAConnectedHelper() {
      using (var helper = new TestHelper()) {
        var stopped = VerifyConnection(helper);
        Assert.False(Json.Flag(stopped, "localReady"));
        Assert.False(Json.Flag(stopped, "websiteReady"));
        // Starting the helper sets localReady, but websiteReady stays false and phoneUrl stays
        // empty until pairing succeeds.
        helper.Started();
        var running = VerifyConnection(helper);
        Assert.True(Json.Flag(running, "localReady"));
        Assert.False(Json.Flag(running, "websiteReady"));
        Assert.Equal("", Json.Text(running, "phoneUrl"));
        FirstRun.Direct(helper.Directory, "begin");
        FirstRun.Direct(helper.Directory, "poll");
        // The helper is started again after the begin and poll steps, so the next report sees it
        // running with the paired settings.
        helper.Started();
        var connected = VerifyConnection(helper);
        Assert.True(Json.Flag(connected, "websiteReady"));
        Assert.Equal(helper.Settings.PhoneUrl, Json.Text(connected, "phoneUrl"));
        // SetRows throws on a grid that is not a square of a QR size, so this line proves the
        // reported rows can be drawn.
        new WorkspaceQr().SetRows(Json.Items(connected, "qrRows").Cast<string>().ToArray());
        Assert.True(new HelperController(helper.Settings).Read(false).RemoteOnline);
      }
    }

    [Fact]
    public void PairingApprovesThisPcAndNamesItsWebsite() {
      using (var helper = new TestHelper()) {
        var pending = FirstRun.Direct(helper.Directory, "begin");
        Assert.Equal("pending", Json.Text(pending, "status"));
        Assert.StartsWith("https://pairing.example/", Json.Text(pending, "verificationUrl"));
        Assert.NotEqual("", Json.Text(pending, "code"));
        Assert.Equal("approved", Json.Text(FirstRun.Direct(helper.Directory, "poll"), "status"));
        var settings = helper.Settings;
        Assert.True(HelperSettings.IsSiteOrigin(settings.SiteOrigin));
        // The device prefix is /pc/ followed by exactly 32 lowercase hex characters.
        Assert.Matches("^/pc/[a-f0-9]{32}$", settings.DevicePrefix);
        // Once the PC is approved, a second begin reports "configured" instead of starting a new
        // pairing.
        Assert.Equal("configured", Json.Text(FirstRun.Direct(helper.Directory, "begin"), "status"));
      }
    }
  }
}
