/*
 * Runs a three-step setup window: prepare this PC, pair it with an account, then show a phone
 * link. The constructor builds three pages inside a SetupPages control, and every change of its
 * SelectedIndex runs ShowStep, which swaps the visible primary button and restyles the step
 * labels. Continue runs Prepare, which copies the chosen options off the controls, does the slow
 * install work on a worker thread, and then calls Check. Connect account runs DirectConnect, which
 * starts a pairing timer whose ticks run PollPairing until Check reports the website ready. The
 * flags working and polling keep these async handlers from overlapping, and helperPath, set by
 * Prepare or the constructor, is the folder that every later step passes on.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace CyvoRix {
public sealed class FirstRunWindow : Form {
    private readonly TextBox files, device, existing;
    private readonly CheckBox outputs, reuse, startup, replies, updateHelper;
    private readonly Button install, codexHelp, direct, check, open, copy, skills;
    private readonly Timer pairingTimer;
    /// <summary>
    /// polling guards PollPairing against overlapping timer ticks. waitingRemote marks that
    /// approval arrived and only Check is still pending. websiteReady is set solely by SetWorkspace
    /// and decides whether the last page can be shown.
    /// </summary>
    private bool polling, waitingRemote, websiteReady;
    private string verificationUrl;
    private readonly Label status, sharing, agentNote;
    private readonly WorkspaceQr workspaceQr;
    private string workspaceLink;
    private readonly ComboBox appearance, agents;
    private readonly SetupPages steps;
    private readonly TableLayoutPanel frame;
    private readonly FlowLayoutPanel summary, setupOptions, connectionHelp, actions;
    /// <summary>
    /// One label per step, "This PC", "Account" and "Ready"; the label at the current step index is
    /// drawn bold and in the main ink colour.
    /// </summary>
    private readonly Label[] milestones = new Label[3];
    private readonly Label summaryText, summaryDetail, pairingCode;
    private readonly Button optionsToggle, browse, browseExisting;
    private readonly ProgressBar progressBar;
    /// <summary>
    /// Folder of the prepared or selected helper; null until Prepare succeeds or the constructor
    /// receives a helper, and the skills and check buttons only re-enable while it is set.
    /// </summary>
    private string helperPath;
    /// <summary>
    /// True while Prepare runs; it blocks closing the form, a second Prepare, pairing, and polling.
    /// </summary>
    private bool working;

    public bool OpenFilesRequested { get; private set; }
    public string SelectedHelperDirectory { get { return helperPath; } }

    public FirstRunWindow(string selectedHelper = null, bool automatic = false) {
        // A helper passed in takes priority over one found on disk; when neither exists, current
        // stays null, the first page says "Set up this PC" and reuse starts unchecked.
        string current = selectedHelper ?? FirstRun.ExistingHelper();
        Text = "Set up Farsill";
        Icon = Branding.AppIcon();
        ClientSize = new Size(720, 600);
        MinimumSize = new Size(660, 560);
        Font = new Font("Segoe UI", 11);
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;

        // Five rows: header (66), step labels (42), the page area taking all remaining height, an
        // auto-sized status line, and the action row (66).
        frame = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(36, 28, 36, 20),
            ColumnCount = 1, RowCount = 5 };
        frame.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        frame.RowStyles.Add(new RowStyle(SizeType.Absolute, 66));
        frame.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        frame.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        frame.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        frame.RowStyles.Add(new RowStyle(SizeType.Absolute, 66));
        Controls.Add(frame);

        var product = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
        product.Controls.Add(new PictureBox { Image = Icon.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(32, 32), Margin = new Padding(0, 3, 10, 0) });
        product.Controls.Add(TextLabel("farsill", 23, true));
        frame.Controls.Add(product, 0, 0);

        var progress = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
        string[] milestoneTitles = { "This PC", "Account", "Ready" };
        for (int i = 0; i < 3; i++) {
            var milestone = TextLabel(milestoneTitles[i], 10, false);
            milestone.Margin = new Padding(0, 0, 28, 0);
            milestones[i] = milestone;
            progress.Controls.Add(milestone);
        }
        frame.Controls.Add(progress, 0, 1);

        // Pages are added in the order Page() is called, so index 0 is setup, 1 is account pairing
        // and 2 is the phone page; ShowStep, Check and PreviewStep rely on these indexes.
        steps = new SetupPages { Dock = DockStyle.Fill, Margin = Padding.Empty };
        frame.Controls.Add(steps, 0, 2);

        var page1 = Page();
        summary = Stack();
        page1.Controls.Add(summary);
        summary.Controls.Add(TextLabel(current == null ? "Set up this PC" : "Continue your setup", 24, true));
        summaryText = TextLabel("", 12, false);
        summaryText.Margin = new Padding(0, 12, 0, 20);
        summary.Controls.Add(summaryText);
        summaryDetail = TextLabel("", 11, false);
        summaryDetail.Tag = "muted";
        summary.Controls.Add(summaryDetail);
        progressBar = new ProgressBar { Width = 600, Height = 5, Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 35, Visible = false, Margin = new Padding(0, 20, 0, 8),
            AccessibleName = "Setup progress" };
        summary.Controls.Add(progressBar);

        optionsToggle = TextButton("Setup options");
        optionsToggle.Margin = new Padding(0, 20, 0, 0);
        page1.Controls.Add(optionsToggle);
        setupOptions = Stack();
        setupOptions.Visible = false;
        setupOptions.AccessibleName = "Setup options";
        page1.Controls.Add(setupOptions);
        // The summary and the options panel are shown alternately, so opening the options hides
        // the summary text on the same page.
        optionsToggle.Click += (c, e) => {
            setupOptions.Visible = !setupOptions.Visible;
            summary.Visible = !setupOptions.Visible;
            optionsToggle.Text = setupOptions.Visible ? "Hide setup options" : "Setup options";
            FitContent();
        };
        reuse = new CheckBox { Text = "Use an existing setup", AutoSize = true, Checked = current != null,
            Margin = new Padding(0, 18, 0, 12) };
        setupOptions.Controls.Add(reuse);
        existing = new TextBox { Width = 596, Text = current ?? "", AccessibleName = "Existing helper folder" };
        setupOptions.Controls.Add(existing);
        browseExisting = TextButton("Choose a different setup folder");
        browseExisting.Click += (c, e) => {
            using (var picker = new FolderBrowserDialog()) {
                picker.Description = "Choose your existing Farsill helper folder";
                // Picking a folder also checks reuse, and that CheckedChanged runs LoadPreferences
                // so the fields reload from the chosen helper.
                if (picker.ShowDialog(this) == DialogResult.OK) { existing.Text = picker.SelectedPath; reuse.Checked = true; }
            }
        };
        setupOptions.Controls.Add(browseExisting);
        FieldLabel(setupOptions, "PC name");
        device = new TextBox { Width = 596, Text = Environment.MachineName, MaxLength = 60, AccessibleName = "PC name" };
        setupOptions.Controls.Add(device);
        FieldLabel(setupOptions, "Shared folders");
        files = new TextBox { Width = 596, Text = FirstRun.DefaultFiles,
            AccessibleName = "Shared files folder" }; setupOptions.Controls.Add(files);
        browse = TextButton("Choose a files folder");
        browse.Click += (c, e) => {
            using (var picker = new FolderBrowserDialog()) {
                picker.Description = "Choose the folder to share"; picker.ShowNewFolderButton = true;
                if (picker.ShowDialog(this) == DialogResult.OK) files.Text = picker.SelectedPath;
            }
        };
        setupOptions.Controls.Add(browse);
        outputs = new CheckBox { Text = "Share only outputs subfolders", Checked = true, AutoSize = true,
            Margin = new Padding(0, 12, 0, 8) };
        setupOptions.Controls.Add(outputs);
        sharing = TextLabel("", 10, false);
        sharing.Tag = "muted"; setupOptions.Controls.Add(sharing);
        FieldLabel(setupOptions, "Agent integration");
        agents = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, AccessibleName = "Agent integration" };
        agents.Items.AddRange(new object[] { "Website only", "Codex", "Claude Code", "Both" }); agents.SelectedIndex = 0;
        setupOptions.Controls.Add(agents);
        agentNote = TextLabel("", 10, false); agentNote.Tag = "muted"; setupOptions.Controls.Add(agentNote);
        replies = new CheckBox { Text = "Include phone previews in Codex replies", Checked = true, AutoSize = true,
            Margin = new Padding(0, 16, 0, 10) };
        startup = new CheckBox { Text = "Start Farsill when I sign in to Windows", AutoSize = true,
            Margin = new Padding(0, 0, 0, 10) }; setupOptions.Controls.Add(replies); setupOptions.Controls.Add(startup);
        updateHelper = new CheckBox { Text = "Update the helper, keeping my account and folders", Checked = true, AutoSize = true,
            Margin = new Padding(0, 0, 0, 18) }; setupOptions.Controls.Add(updateHelper);
        appearance = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        appearance.Items.AddRange(new object[] { "Auto", "Light", "Dark" }); appearance.SelectedIndex = 0;
        // The appearance box is read by ApplyTheme and Prepare; changing it repaints the whole
        // form at once.
        appearance.SelectedIndexChanged += (c, e) => ApplyTheme();

        var page2 = Page();
        page2.Controls.Add(TextLabel("Connect your account", 24, true));
        page2.Controls.Add(TextLabel("Sign in in your browser, then approve this PC.", 12, false));
        pairingCode = TextLabel("", 22, true);
        pairingCode.AccessibleName = "Pairing code";
        pairingCode.Margin = new Padding(0, 22, 0, 18); pairingCode.Visible = false;
        page2.Controls.Add(pairingCode);
        var help = TextButton("Connection help");
        help.Margin = new Padding(0, 24, 0, 8);
        page2.Controls.Add(help);
        connectionHelp = Stack();
        connectionHelp.Visible = false;
        connectionHelp.AccessibleName = "Connection help";
        page2.Controls.Add(connectionHelp);
        help.Click += (c, e) => {
            connectionHelp.Visible = !connectionHelp.Visible;
            help.Text = connectionHelp.Visible ? "Hide connection help" : "Connection help";
            FitContent();
        };
        check = TextButton("Check connection again"); check.Enabled = false;
        check.Click += async (c, e) => await Check();
        connectionHelp.Controls.Add(check);
        codexHelp = TextButton("Get help from Codex"); codexHelp.Enabled = false;
        // Both help buttons pass helperPath, which may still be null before preparation; failures
        // only change the status text.
        codexHelp.Click += (c, e) => { try { FirstRun.OpenSetup(helperPath); status.Text = "Send the setup request in Codex, then return here."; }
            catch { status.Text = "Open Codex and try again, or copy the setup request."; } };
        connectionHelp.Controls.Add(codexHelp);
        var prompt = TextButton("Copy setup request");
        // The copied text ends with the workspace folder: the default workspace when nothing is
        // prepared yet, otherwise the parent of helperPath.
        prompt.Click += (c, e) => { try { Clipboard.SetText(FirstRun.SetupPrompt(helperPath) + " Workspace: " + (helperPath == null ? FirstRun.Workspace : System.IO.Path.GetDirectoryName(helperPath))); status.Text = "Setup request copied."; }
            catch { status.Text = "Windows could not copy the request. Read FIRST-RUN.md for setup help."; } };
        connectionHelp.Controls.Add(prompt);

        var page3 = Page();
        page3.Controls.Add(TextLabel("You're connected", 24, true));
        var launch = new FlowLayoutPanel { AutoSize = true, WrapContents = false,
            Margin = new Padding(0, 4, 0, 8) };
        page3.Controls.Add(launch);
        workspaceQr = new WorkspaceQr();
        launch.Controls.Add(workspaceQr);
        var mobile = Stack(); mobile.Margin = new Padding(0, 15, 0, 0); launch.Controls.Add(mobile);
        mobile.Controls.Add(TextLabel("Open on your phone", 13, true));
        mobile.Controls.Add(TextLabel("Scan with your camera to open your files.", 11, false));
        copy = TextButton("Copy link for another device"); copy.Enabled = false;
        copy.Click += (c, e) => { try { Clipboard.SetText(workspaceLink); status.Text = "Link copied. Open it on your other device and sign in."; }
            catch { status.Text = "Windows could not copy the link. Scan the code or choose Open Farsill."; } };
        mobile.Controls.Add(copy);
        skills = TextButton("Sync your agent skills"); skills.Enabled = false;
        // The skills URL is fetched on a worker thread because loading settings and building the
        // controller may touch disk; the button stays disabled during the request and afterwards
        // only returns when a helper is known.
        skills.Click += async (c, e) => { skills.Enabled = false; try { Branding.OpenUrl(await System.Threading.Tasks.Task.Run(delegate { return new HelperController(HelperSettings.Load(helperPath)).SkillsUrl(); })); }
            catch (Exception error) { status.Text = FirstRun.SetupError(error, "opening skill sync"); } finally { skills.Enabled = helperPath != null; } };
        page3.Controls.Add(skills);

        status = TextLabel("", 11, false);
        status.AccessibleName = "Setup status";
        status.Dock = DockStyle.Fill;
        status.Margin = new Padding(0, 14, 0, 12);
        status.AutoSize = true;
        frame.Controls.Add(status, 0, 3);

        var actionRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        actionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        actionRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        frame.Controls.Add(actionRow, 0, 4);
        var version = TextLabel("Windows preview " + Branding.Version, 9, false);
        version.Tag = "muted";
        version.Anchor = AnchorStyles.Left;
        actionRow.Controls.Add(version, 0, 0);
        actions = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Right, FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false, Margin = Padding.Empty };
        actionRow.Controls.Add(actions, 1, 0);
        install = Primary("Continue");
        install.Click += async (c, e) => await Prepare();
        actions.Controls.Add(install);
        direct = Primary("Connect account"); direct.Enabled = false;
        direct.Click += async (c, e) => await DirectConnect();
        actions.Controls.Add(direct);
        open = Primary("Open Farsill"); open.Enabled = false; open.Click += (c, e) => OpenDesktopFiles();
        actions.Controls.Add(open);

        // Each tick runs PollPairing, which returns at once if the previous tick is still
        // awaiting, so a slow poll never overlaps the next one.
        pairingTimer = new Timer { Interval = 3500 };
        pairingTimer.Tick += async (c, e) => await PollPairing();
        // Closing is refused while Prepare is running, so the worker task is never left writing
        // into a closed form.
        FormClosing += (sender, e) => { if (working) { e.Cancel = true; status.Text = "Please wait for the current setup step to finish."; } };
        FormClosed += (c, e) => { pairingTimer.Stop(); pairingTimer.Dispose(); };

        reuse.CheckedChanged += (c, e) => LoadPreferences();
        existing.TextChanged += (c, e) => { if (reuse.Checked) LoadPreferences(); };
        files.TextChanged += (c, e) => UpdateSummary();
        device.TextChanged += (c, e) => UpdateSummary();
        outputs.CheckedChanged += (c, e) => UpdateSummary();
        steps.Changed += (c, e) => ShowStep();
        Resize += (c, e) => FitContent();
        // LoadPreferences runs once here because the handlers above only fire on later changes;
        // ShowStep then applies the first step's buttons and theme.
        LoadPreferences();
        ShowStep();
        // An automatic run turns phone previews off for a new setup and starts Prepare as soon as
        // the window is first shown.
        if (automatic) Shown += async (c, e) => { if (!reuse.Checked) replies.Checked = false; await Prepare(true); };
        // When a helper is supplied, preparation is treated as done: the window opens on the
        // account step and checks the connection after it is shown.
        if (selectedHelper != null) {
            helperPath = selectedHelper;
            direct.Enabled = codexHelp.Enabled = check.Enabled = skills.Enabled = true;
            steps.SelectedIndex = 1;
            Shown += async (c, e) => await Check();
        }
    }

    /// <summary>
    /// All labels get a 596-pixel width cap so text wraps; FitContent later replaces the cap to
    /// match the window width.
    /// </summary>
    private static Label TextLabel(string text, float size, bool bold) {
        var label = Branding.Text(text, size, bold);
        label.MaximumSize = new Size(596, 0);
        label.Margin = new Padding(0, 0, 0, 12);
        return label;
    }

    private static FlowLayoutPanel Stack() {
        return new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, Margin = Padding.Empty, Padding = Padding.Empty };
    }

    /// <summary>
    /// Wraps a top-docked stack in an auto-scrolling panel so a long page scrolls instead of
    /// clipping, registers it as the next step, and returns the stack for adding content.
    /// </summary>
    private FlowLayoutPanel Page() {
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true,
            Margin = Padding.Empty };
        var panel = Stack(); panel.Dock = DockStyle.Top;
        scroll.Controls.Add(panel); steps.Add(scroll);
        return panel;
    }

    private static Button TextButton(string text) {
        var button = Branding.Button(text, false);
        button.FlatAppearance.BorderSize = 0;
        button.Font = new Font("Segoe UI", 11);
        button.TextAlign = ContentAlignment.MiddleLeft;
        button.Padding = new Padding(0, 4, 8, 4);
        button.MinimumSize = new Size(0, 36);
        button.Margin = new Padding(0, 0, 0, 6);
        // The string tag makes ApplyTheme colour this as a link-style button rather than a filled
        // primary one.
        button.Tag = "text-action";
        return button;
    }

    private static Button Primary(string text) {
        var button = Branding.Button(text, true);
        button.MinimumSize = new Size(158, 44);
        button.Margin = Padding.Empty;
        return button;
    }

    private static void FieldLabel(Control parent, string text) {
        var label = TextLabel(text, 11, true); label.Margin = new Padding(0, 20, 0, 8); parent.Controls.Add(label);
    }

    private void UpdateSummary() {
        // Returns early while any of these fields is still unassigned, so a call before the
        // constructor has built them has no effect.
        if (summaryText == null || summaryDetail == null || files == null || device == null) return;
        // In reuse mode the device box holds the name loaded from the existing helper;
        // LoadPreferences empties it when loading fails, which shows the prompt to choose a setup
        // instead.
        summaryText.Text = reuse.Checked ? (String.IsNullOrWhiteSpace(device.Text) ? "Choose your existing setup in Setup options."
            : "Existing setup: " + device.Text) : "We'll prepare a private folder for your files.";
        // Because + binds tighter than ?:, the line about changing the folder is only appended on
        // the new-setup branch; the reuse text stands alone.
        summaryDetail.Text = reuse.Checked ? "Your account, shared folders and preferences will be kept."
            : (outputs.Checked ? "Only files in the selected outputs folder are shared." : "The selected folder is shared with your account.")
            + "\nYou can change the folder in Setup options.";
    }

    /// <summary>
    /// Exactly one primary button is visible per step, and AcceptButton follows it so Enter
    /// triggers the action of the current step.
    /// </summary>
    private void ShowStep() {
        int index = steps.SelectedIndex;
        install.Visible = index == 0; direct.Visible = index == 1; open.Visible = index == 2;
        AcceptButton = index == 0 ? install : (index == 1 ? direct : open);
        for (int i = 0; i < 3; i++) {
            milestones[i].Font = new Font("Segoe UI", 10, i == index ? FontStyle.Bold : FontStyle.Regular);
        }
        FitContent(); ApplyTheme();
    }

    private void FitContent() {
        if (steps == null) return;
        // Usable width is the page area minus a vertical scrollbar and 4 pixels, never below 280;
        // for a 648-pixel area with a 17-pixel scrollbar that is 627, and text boxes become 617
        // wide.
        int width = Math.Max(280, steps.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4);
        Action<Control> fit = null;
        // Walks every control recursively: labels and flow panels get the width cap so they wrap,
        // and text boxes are resized directly with a 260-pixel floor.
        fit = delegate(Control c) {
            var label = c as Label; if (label != null) label.MaximumSize = new Size(width, 0);
            if (c is TextBox) c.Width = Math.Max(260, width - 10);
            if (c is FlowLayoutPanel) c.MaximumSize = new Size(width, 0);
            foreach (Control child in c.Controls) fit(child);
        };
        foreach (Control page in steps.Controls) fit(page);
        // The status row spans the whole frame rather than the page area, so its cap is the frame
        // width minus its horizontal padding.
        if (status != null) status.MaximumSize = new Size(Math.Max(280, frame.ClientSize.Width - frame.Padding.Horizontal), 0);
        if (progressBar != null) progressBar.Width = width;
    }

    /// <summary>
    /// Only the setup page's own controls are locked; the pairing and phone buttons keep their
    /// state.
    /// </summary>
    private void SetWorking(bool value) {
        progressBar.Visible = value;
        optionsToggle.Enabled = !value;
        setupOptions.Enabled = !value; install.Enabled = !value;
        install.Text = value ? "Preparing…" : "Continue";
        // While work runs, the options panel is closed and the summary shown, because the progress
        // bar sits inside the summary.
        if (value) { setupOptions.Visible = false; summary.Visible = true; optionsToggle.Text = "Setup options"; }
        FitContent();
    }

    public void PreviewStep(int page) {
        // Pages 3 and 4 are variants of the first step: 3 opens the options panel, 4 shrinks the
        // window and shows the message about the running app.
        steps.SelectedIndex = page > 2 ? 0 : page;
        if (page == 3) optionsToggle.PerformClick();
        if (page == 4) {
            ClientSize = new Size(644, 520);
            status.Text = "Farsill is still open. Quit the desktop app from its tray icon, then continue setup. File sharing can keep running.";
        }
        // Shows a sample pairing code and enables the connect button without starting any pairing.
        if (page == 1) { pairingCode.Text = "ABCD 1234"; pairingCode.Visible = true; direct.Enabled = true; }
        if (page == 2) {
            // The phone page is filled from a JSON resource embedded in this assembly, through the
            // same SetWorkspace path that Check uses.
            using (var reader = new System.IO.StreamReader(System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("Farsill.workspace-preview.json"))) SetWorkspace(Json.Parse(reader.ReadToEnd()));
        }
        ShowStep();
    }

    private void LoadPreferences() {
        // Reuse mode shows the helper folder picker and locks the name, folder and outputs fields,
        // since those values are loaded from the existing helper.
        existing.Visible = browseExisting.Visible = reuse.Checked;
        files.Enabled = device.Enabled = outputs.Enabled = !reuse.Checked;
        browse.Visible = outputs.Visible = !reuse.Checked;
        // When a helper is reused, agent setup needs windows-agents.mjs in that helper folder.
        // Without it the choice is forced back to "Website only".
        // A path that cannot be combined counts as an older helper as well.
        try { agents.Enabled = !reuse.Checked || System.IO.File.Exists(System.IO.Path.Combine(existing.Text, "windows-agents.mjs")); }
        catch { agents.Enabled = false; }
        if (!agents.Enabled) agents.SelectedIndex = 0;
        agentNote.Text = agents.Enabled ? "" : "This older helper keeps its existing agent connections. New agent setup requires a current managed helper.";
        agentNote.Visible = !agents.Enabled;
        sharing.Text = reuse.Checked ? "Your existing approved folders and their permissions are kept."
            : "Only this folder will be available for reading and editing. Hidden files, secrets and linked folders stay excluded.";
        // In reuse mode the files box becomes a taller multiline box so each shared root of the
        // existing helper appears on its own line.
        files.Multiline = reuse.Checked; files.Height = reuse.Checked ? 52 : 26;
        if (reuse.Checked) {
            try {
                var settings = FirstRun.ExistingSettings(existing.Text);
                device.Text = settings.DeviceName;
                files.Text = String.Join(Environment.NewLine, settings.Roots.Select(x => x.Path));
                // The outputs option is checked only if every loaded root is outputs-only; a
                // helper with no roots also yields true, since All is true on an empty list.
                outputs.Checked = settings.Roots.All(x => x.OutputsOnly);
            } catch { device.Text = ""; files.Text = "Choose a valid existing helper folder."; }
        } else { device.Text = Environment.MachineName; files.Text = FirstRun.DefaultFiles; outputs.Checked = true; }
        if (updateHelper != null) {
            // Updating is offered only when reusing and a package-manifest.json sits in the parent
            // of the helper folder's full path; an invalid path leaves it disabled.
            try { updateHelper.Enabled = reuse.Checked && System.IO.File.Exists(System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(existing.Text)), "package-manifest.json")); }
            catch { updateHelper.Enabled = false; }
            // The update option is checked exactly when it is available.
            updateHelper.Checked = updateHelper.Enabled;
        }
        // New setups default to phone previews on; for an existing helper its stored default is
        // used, and a read failure falls back to on.
        try { replies.Checked = !reuse.Checked || ResponseLinks.DefaultEnabled(existing.Text); }
        catch { replies.Checked = true; }
        // Start at sign-in is pre-checked only when reusing and one of two known shortcut names
        // already exists in the user's Startup folder.
        startup.Checked = reuse.Checked && (System.IO.File.Exists(System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Startup), "CyvoRix.lnk"))
            || System.IO.File.Exists(System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Startup), "Paliselle Desktop.lnk")));
        string mode = reuse.Checked ? FirstRun.Appearance(existing.Text) : "auto";
        // Any stored value other than "dark" or "light" maps to Auto.
        appearance.SelectedIndex = mode == "dark" ? 2 : mode == "light" ? 1 : 0;
        updateHelper.Visible = updateHelper.Enabled;
        UpdateSummary();
        FitContent();
    }

    private void ApplyTheme() {
        if (appearance == null) return;
        // FirstRun.Paint sets the form's colours first; the brightness of the resulting BackColor
        // then picks the dark or light palette for every child control.
        FirstRun.Paint(this, appearance.SelectedIndex == 2 ? "dark" : (appearance.SelectedIndex == 1 ? "light" : "auto"));
        bool dark = BackColor.GetBrightness() < .5f;
        // High contrast mode replaces every custom colour with system colours so the window
        // follows the user's contrast theme.
        var surface = SystemInformation.HighContrast ? SystemColors.Window : (dark ? Color.FromArgb(19, 34, 48) : Color.White);
        var ink = SystemInformation.HighContrast ? SystemColors.WindowText : (dark ? Color.FromArgb(238, 243, 247) : Branding.Ink);
        var muted = SystemInformation.HighContrast ? SystemColors.GrayText : (dark ? Color.FromArgb(174, 191, 205) : Branding.Muted);
        Action<Control> paint = null;
        paint = delegate(Control c) {
            // Controls tagged "muted" get the secondary text colour; every other control gets the
            // main ink, and buttons are then overridden below.
            c.BackColor = surface; c.ForeColor = c.Tag as string == "muted" ? muted : ink;
            // Buttons whose Tag holds the boolean true are painted as filled buttons; the text
            // buttons carry a string tag and take the link colour instead.
            var button = c as Button; if (button != null) { if (button.Tag is bool && (bool)button.Tag) {
                    button.BackColor = SystemInformation.HighContrast ? SystemColors.Highlight : Branding.Blue;
                    button.ForeColor = SystemInformation.HighContrast ? SystemColors.HighlightText : Color.White;
                    button.FlatAppearance.BorderColor = button.BackColor;
                } else button.ForeColor = dark ? Color.FromArgb(166, 202, 230) : Branding.Blue; }
            foreach (Control child in c.Controls) paint(child);
        };
        paint(this);
        // Runs after the recursive paint, which gave the step labels the plain ink colour, so that
        // only the current step stays in ink and the others are muted.
        for (int i = 0; i < 3; i++) milestones[i].ForeColor = i == steps.SelectedIndex ? ink : muted;
    }

    private async System.Threading.Tasks.Task Prepare(bool automatic = false) {
        // A second Continue click, or an automatic start during a manual run, is ignored while a
        // run is in progress.
        if (working) return;
        working = true; SetWorking(true); status.Text = "Preparing Farsill…";
        // stage is updated before each phase, so an exception reports the phase that failed
        // through FirstRun.SetupError.
        string stage = "checking the selected setup";
        string preparedHelper = null;
        // Progress messages come from the worker thread, so they are posted to the UI thread with
        // BeginInvoke and dropped once the form is disposed.
        Action<string> progress = delegate(string message) {
            if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(delegate { if (!IsDisposed) status.Text = message; }));
        };
        var selectedAgent = agents.SelectedItem as string;
        // Updating an existing helper is never done in automatic runs, and only when the option is
        // both checked and enabled.
        bool useExisting = reuse.Checked, updateExisting = !automatic
            && updateHelper.Checked && updateHelper.Enabled;
        // Every control value is copied into locals here on the UI thread, because the worker
        // delegate below must not read the controls.
        string root = files.Text, name = device.Text, prior = existing.Text;
        bool only = outputs.Checked, reply = replies.Checked, boot = startup.Checked;
        string mode = appearance.SelectedIndex == 2 ? "dark" : (appearance.SelectedIndex == 1 ? "light" : "auto");
        try {
            helperPath = await System.Threading.Tasks.Task.Run(delegate {
                string selected = useExisting ? FirstRun.ExistingSettings(prior).DirectoryPath : null;
                // This is true when the running executable is already the installed Meldevio.exe.
                // In that case the install folder is not checked, and the app is only reconfigured
                // instead of installed.
                bool desktopCurrent = String.Equals(System.IO.Path.GetFullPath(System.Reflection.Assembly.GetExecutingAssembly().Location),
                    System.IO.Path.Combine(InstallEngine.InstallFolder, "Meldevio.exe"), StringComparison.OrdinalIgnoreCase);
                // In automatic reuse runs, a helper that InstallEngine already reports as current
                // skips both the destination check and the install step.
                bool alreadyCurrent = automatic && useExisting && InstallEngine.IsCurrent(selected, null);
                stage = "checking the desktop app";
                if (!desktopCurrent && !alreadyCurrent) InstallEngine.CheckDestination(InstallEngine.InstallFolder);
                stage = useExisting ? "updating the helper" : "preparing the selected folder";
                progress(useExisting ? "Checking your existing setup…" : "Preparing your selected folder…");
                if (useExisting) { if (updateExisting) FirstRun.UpdateHelper(selected); }
                else selected = FirstRun.Prepare(FirstRun.Workspace, root, only, name, automatic);
                // Recorded before later phases so the catch block can still point the form at a
                // helper that was created before a failure.
                preparedHelper = selected;
                stage = "preparing the required runtimes";
                // Runtimes are only prepared for helpers that contain windows-connect.mjs.
                if (System.IO.File.Exists(System.IO.Path.Combine(selected, "windows-connect.mjs"))) RuntimeSetup.Ensure(selected, progress);
                stage = "installing the desktop app";
                progress("Installing the desktop app…");
                if (!alreadyCurrent) {
                    // When the running executable is the installed one it is reconfigured in
                    // place; otherwise the app is installed with the start-at-sign-in and preview
                    // options.
                    if (desktopCurrent) InstallEngine.ConfigureInstalled(selected, true, boot, reply);
                    else InstallEngine.Install(selected, true, boot, reply);
                }
                stage = "connecting your agent";
                if (selectedAgent != "Website only") {
                    // Runs the agent script in the helper folder with the chosen integration name,
                    // passing a limit of 60000.
                    RuntimeSetup.RunHelper(selected, "windows-agents.mjs", selectedAgent, 60000);
                }
                stage = "starting file sharing";
                progress("Starting file sharing…");
                // Automatic reuse runs keep the helper's stored appearance; every other run saves
                // the current choice.
                if (!automatic || !useExisting) FirstRun.SaveAppearance(selected, mode);
                new HelperController(HelperSettings.Load(selected)).Start();
                return selected;
            });
            status.Text = "PC ready. Sign in and connect to your account next.";
            direct.Enabled = codexHelp.Enabled = check.Enabled = skills.Enabled = true;
            install.Text = "PC prepared";
            // Switching to reuse of the new helper fires LoadPreferences, so the options now
            // reflect the prepared setup, and moving to step 1 fires ShowStep.
            reuse.Checked = true; existing.Text = helperPath; steps.SelectedIndex = 1;
            await Check();
            // working is cleared first because DirectConnect returns at once while it is true; an
            // automatic run with no website yet goes on to pairing without a click.
            if (automatic && !websiteReady && !IsDisposed) { working = false; await DirectConnect(); }
        } catch (Exception error) {
            // If a new helper was created before the failure, the form switches to reusing it so a
            // retry continues with that folder rather than preparing another.
            if (!useExisting && preparedHelper != null) {
                existing.Text = preparedHelper; reuse.Checked = true;
            }
            status.Text = FirstRun.SetupError(error, stage);
            install.Enabled = true;
        } finally { working = false; SetWorking(false); }
    }

    private async System.Threading.Tasks.Task DirectConnect() {
        // Refuses to start while preparing, polling, or while a pairing is already waiting for
        // approval.
        if (working || polling || pairingTimer.Enabled) return;
        direct.Enabled = false;
        try {
            status.Text = "Starting secure pairing…";
            var result = await System.Threading.Tasks.Task.Run(delegate { return FirstRun.Direct(helperPath, "begin"); });
            if (IsDisposed) return;
            // A helper that is already configured keeps its connection; no code is shown and Check
            // decides the next page.
            if (Json.Text(result, "status") == "configured") { status.Text = "Your existing connection has been preserved."; await Check(); return; }
            verificationUrl = Json.Text(result, "verificationUrl");
            Uri uri = new Uri(verificationUrl);
            // The address must be https with no user info on the default port, and its authority
            // must be one of the two allowed pairing hosts; anything else throws, and that message
            // is shown to the user.
            if (uri.Scheme != "https" || !String.IsNullOrEmpty(uri.UserInfo) || !uri.IsDefaultPort
                || (uri.GetLeftPart(UriPartial.Authority) != "https://pairing.example"
                    && uri.GetLeftPart(UriPartial.Authority) != "https://pairing-preview.example"))
                throw new InvalidOperationException("Unexpected pairing address.");
            // Only the path and query are kept, rebuilt on the main pairing host, so an address
            // from the preview host still opens on the main one.
            verificationUrl = "https://pairing.example" + uri.PathAndQuery;
            pairingCode.Text = Json.Text(result, "code"); pairingCode.Visible = true;
            status.Text = "Approve this matching code in your browser. Keep setup open.";
            pairingTimer.Start(); Branding.OpenUrl(verificationUrl);
        } catch (Exception error) {
            // Validation messages are shown as they are; every other failure, including a missing
            // or malformed address, gives the generic message.
            status.Text = error is InvalidOperationException ? error.Message
                : "Direct setup is unavailable. Try again or use Set up with Codex.";
        } finally { if (!IsDisposed) { direct.Enabled = !pairingTimer.Enabled; direct.Text = pairingTimer.Enabled ? "Waiting for approval" : "Connect account"; } }
    }

    private async System.Threading.Tasks.Task PollPairing() {
        if (polling || working || IsDisposed) return;
        polling = true;
        try {
            // After approval the helper is polled no further; each tick only rechecks until the
            // website is ready, then the timer stops.
            if (waitingRemote) {
                await Check();
                if (websiteReady) { pairingTimer.Stop(); waitingRemote = false; }
                return;
            }
            var result = await System.Threading.Tasks.Task.Run(delegate { return FirstRun.Direct(helperPath, "poll"); });
            if (IsDisposed) return;
            string state = Json.Text(result, "status");
            // A "configured" status is treated like approval, since the PC already has credentials
            // and only needs its helper started.
            if (state == "approved" || state == "configured") {
                waitingRemote = true; status.Text = "Account approved. Connecting this PC…";
                await System.Threading.Tasks.Task.Run(delegate { new HelperController(HelperSettings.Load(helperPath)).Start(); });
                if (!IsDisposed) await Check();
            }
        } catch (Exception error) {
            // Any failure stops the timer and re-enables the connect button so the user can start
            // pairing again.
            if (!IsDisposed) { pairingTimer.Stop(); direct.Enabled = true; direct.Text = "Connect account"; status.Text = error is InvalidOperationException ? error.Message : "Pairing stopped. Select Connect account to retry."; }
        } finally { polling = false; }
    }

    private void OpenDesktopFiles() {
        // Loading the helper settings serves as a check that the setup can be opened; if it
        // throws, the window stays open with a status message.
        try { HelperSettings.Load(helperPath); var desktop = Owner as DesktopWindow;
            if (desktop != null) { desktop.RestoreWindow(); desktop.SelectPage(0); }
            // OpenFilesRequested and an OK result tell the caller to show the files page after
            // this window closes.
            OpenFilesRequested = true; DialogResult = DialogResult.OK; Close(); }
        catch { status.Text = "Your local setup could not be opened. Check the selected installation and try again."; }
    }

    private void SetWorkspace(System.Collections.Generic.Dictionary<string, object> result) {
        var link = result == null ? null : Json.Text(result, "phoneUrl");
        // Non-string QR rows become null entries; a null result clears the code and the link.
        var rows = result == null ? new string[0] : Array.ConvertAll(Json.Items(result, "qrRows").ToArray(), x => x as string);
        workspaceQr.SetRows(rows); workspaceLink = link;
        // The website counts as ready only with both a phone link and at least one QR row, and
        // copying the link is allowed only then.
        websiteReady = !String.IsNullOrEmpty(link) && rows.Length != 0;
        copy.Enabled = websiteReady;
    }

    /// <summary>
    /// Re-runs the helper status check off the UI thread, fills the phone page and moves between
    /// the account and ready steps to match.
    /// </summary>
    private async System.Threading.Tasks.Task Check() {
        check.Enabled = false;
        try {
            var result = await System.Threading.Tasks.Task.Run(delegate { return FirstRun.Check(helperPath); });
            if (IsDisposed) return;
            // The result goes to SetWorkspace only when it is flagged ready, so a link in an
            // unready result is never shown.
            SetWorkspace(Json.Flag(result, "websiteReady") ? result : null);
            open.Enabled = Json.Flag(result, "localReady");
            status.Text = Json.Text(result, "message");
            // A ready website hides the pairing code and moves to the last step; a lost connection
            // moves back from the last step to pairing.
            if (websiteReady) { pairingCode.Visible = false; steps.SelectedIndex = 2; }
            else if (steps.SelectedIndex == 2) steps.SelectedIndex = 1;
        } catch { if (!IsDisposed) { SetWorkspace(null); if (steps.SelectedIndex == 2) steps.SelectedIndex = 1; status.Text = "Connection check did not finish. Keep Farsill open and try again."; } }
        finally { if (!IsDisposed) check.Enabled = helperPath != null; }
    }
}
}
