/*
 * Supplies the shared look of the desktop windows: fixed colors, the app icon from an embedded
 * resource, factories for labels and buttons, and a checked opener for web links. Buttons made by
 * Button are FeedbackButton instances, which on click draw a border that fades over 140 ms,
 * repainted by a 20 ms timer, but only when the system setting read through SystemParametersInfoW
 * is on and high contrast is off.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace CyvoRix {
  /// <summary>
  /// Keeps click feedback as paint state: OnClick restarts the stopwatch and timer, each tick
  /// repaints, and OnPaint turns the time left into the border's opacity.
  /// </summary>
  internal sealed class FeedbackButton : Button {
    /// <summary>
    /// When the call fails it returns false, so OnClick skips the feedback just as when the setting
    /// is off.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SystemParametersInfoW")]
    private static extern bool ReadSystemSetting(
      uint setting, uint size, out int value, uint flags
    );
    readonly Stopwatch elapsed = new Stopwatch();
    /// <summary>
    /// Created on the first animated click and reused afterwards; it stays null until then and is
    /// set back to null in Dispose, which OnPaint treats as nothing to draw.
    /// </summary>
    Timer fade;
    const uint GetClientAreaAnimation = 0x1042;
    const int FeedbackMilliseconds = 140;

    protected override void OnClick(EventArgs e) {
      int animate;
      // All four tests must pass; a hidden or disabled button, high contrast, a failed setting
      // read or a zero value all skip the feedback.
      if (Visible && Enabled
        && !SystemInformation.HighContrast
        && ReadSystemSetting(GetClientAreaAnimation, 0, out animate, 0)
        && animate != 0) {
        if (fade == null) {
          fade = new Timer { Interval = 20 };
          fade.Tick += (c, r) => {
            // The tick that stops the timer still invalidates once, and OnPaint then sees the
            // timer disabled and draws no border, so the last frame clears it.
            if (!Visible || elapsed.ElapsedMilliseconds >= FeedbackMilliseconds) {
              fade.Stop();
            }
            Invalidate();
          };
        }
        elapsed.Restart();
        fade.Start();
        Invalidate();
      }
      // Runs whether or not feedback was shown, so Click handlers always fire.
      base.OnClick(e);
    }

    protected override void OnPaint(PaintEventArgs e) {
      base.OnPaint(e);
      if (fade == null || !fade.Enabled || !Enabled || SystemInformation.HighContrast) {
        return;
      }
      // Example: 70 ms after a click, remaining is 140 - 70 = 70 and the alpha is 96 * 70 / 140 =
      // 48; at the click it is 96, and from 140 ms on Math.Max holds it at 0.
      int remaining = Math.Max(0, FeedbackMilliseconds - (int)elapsed.ElapsedMilliseconds);
      using (Pen pen = new Pen(Color.FromArgb(96 * remaining / FeedbackMilliseconds, ForeColor))) {
        // A one-pixel pen covers width + 1 pixels, so Width - 5 spans x = 2 to Width - 3, leaving
        // a 2-pixel gap on each side.
        e.Graphics.DrawRectangle(pen, 2, 2, Width - 5, Height - 5);
      }
    }

    protected override void Dispose(bool disposing) {
      if (disposing && fade != null) {
        fade.Dispose();
        fade = null;
      }
      base.Dispose(disposing);
    }
  }

  public static class Branding {
    public const string Version = "0.8.19";
    public const string ReleaseStatus = "Unsigned preview 0.8.19";
    public static readonly Color Ink = Color.FromArgb(27, 34, 54);
    public static readonly Color Blue = Color.FromArgb(40, 79, 109);
    public static readonly Color Muted = Color.FromArgb(92, 102, 125);
    public static readonly Color Paper = Color.FromArgb(245, 247, 251);

    public static Icon AppIcon() {
      // A missing resource gives a clone of the system icon, so the caller gets its own icon
      // either way.
      using (var stream = Assembly.GetExecutingAssembly()
        .GetManifestResourceStream("Meldevio.ico")) {
        return stream == null
          ? (Icon)SystemIcons.Application.Clone()
          : new Icon(stream);
      }
    }

    public static Label Text(string text, float size = 10, bool bold = false) {
      return new Label {
        Text = text,
        AutoSize = true,
        ForeColor = Ink,
        BackColor = Color.Transparent,
        Font = new Font("Segoe UI", size,
          (bold ? FontStyle.Bold : FontStyle.Regular)),
        Margin = new Padding(0, 0, 0, 8)
      };
    }

    /// <summary>
    /// The primary flag picks the fill, text and border colors and is also stored in Tag.
    /// </summary>
    public static Button Button(string text, bool primary = false) {
      return new FeedbackButton {
        Text = text,
        AutoSize = true,
        MinimumSize = new Size(108, 36),
        Padding = new Padding(12, 4, 12, 4),
        FlatStyle = FlatStyle.Flat,
        BackColor = primary ? Color.FromArgb(157, 102, 55) : Color.White,
        ForeColor = primary ? Color.White : Ink,
        Font = new Font("Segoe UI", 10F, FontStyle.Bold),
        Cursor = Cursors.Hand,
        Margin = new Padding(0, 0, 10, 0),
        FlatAppearance = {
          BorderColor = primary ? Blue : Color.FromArgb(216, 222, 233)
        },
        Tag = primary
      };
    }

    public static void OpenUrl(string url) {
      // Only absolute http or https addresses reach the shell; relative text, file paths and other
      // schemes throw before any process starts.
      Uri uri;
      if (!Uri.TryCreate(url, UriKind.Absolute, out uri)
        || (uri.Scheme != "http" && uri.Scheme != "https")) {
        throw new InvalidOperationException("This link is unavailable.");
      }
      Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
  }
}
