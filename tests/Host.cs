using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyvoRix.Tests {
  /// <summary>
  /// What the tests share: the built programs in out/, folders under the temporary HOME that
  /// make.sh gives the test run, and the message pump that the windows' handlers need.
  /// </summary>
  static class Host {
    public static readonly string Out = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../out"));

    public static string Folder() {
      string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(path);
      return path;
    }

    public static ProcessStartInfo Program(string program, params string[] args) {
      return new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(Out, program) }.Concat(args).Select(HelperController.Quote))) { UseShellExecute = false };
    }

    public static int Run(string program, out string error, params string[] args) {
      var info = Program(program, args);
      info.RedirectStandardError = true;
      using (var process = Process.Start(info)) {
        error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode;
      }
    }

    public static void Pump(Func<bool> done) {
      for (var wait = Stopwatch.StartNew(); !done(); Thread.Sleep(20)) {
        if (wait.Elapsed.TotalSeconds > 30) throw new TimeoutException();
        Application.DoEvents();
      }
    }

    public static T Find<T>(Control root, Func<T, bool> match) where T : Control {
      if (root is T && match((T)root)) return (T)root;
      return root.Controls.Cast<Control>().Select(child => Find(child, match)).FirstOrDefault(found => found != null);
    }
  }

  /// <summary>
  /// A helper prepared by FirstRun.Prepare from the setup package, sharing its own files folder; the
  /// processes it starts are stopped at the end of the test.
  /// </summary>
  sealed class TestHelper : IDisposable {
    public readonly string Directory, Files;

    public TestHelper() {
      string root = Host.Folder();
      Files = Path.Combine(root, "files");
      System.IO.Directory.CreateDirectory(Files);
      Directory = FirstRun.Prepare(Path.Combine(root, "workspace"), Files, false, "Test PC");
    }

    public HelperSettings Settings => HelperSettings.Load(Directory);

    public HelperController Started() {
      var controller = new HelperController(Settings);
      controller.Start();
      return controller;
    }

    public string Write(string path, string text) {
      string full = Path.Combine(Files, path);
      System.IO.Directory.CreateDirectory(Path.GetDirectoryName(full));
      File.WriteAllText(full, text);
      return full;
    }

    public void Dispose() {
      foreach (string state in new[] { "server.json", "remote-state.json" }) {
        try { Process.GetProcessById(Json.Number(Json.Read(Path.Combine(Directory, ".runtime", state)), "pid")).Kill(); } catch { }
      }
    }
  }
}
