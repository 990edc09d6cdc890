/*
 * A WinForms main window that shows the helper's sharing state, a paged file browser, a skills
 * page and preferences, and hands all real work to a HelperController built from the given
 * settings. Slow calls run through Task.Run, and their results are applied back on the UI thread.
 * The busy flag keeps connection reads and start/stop from overlapping, while loadingFiles and
 * filesRefreshPending merge overlapping file-list reloads. Outside preview mode the constructor
 * claims a single-instance lease file, adds a tray icon and, once the window is shown, refreshes
 * the connection, launches the update script and starts a 7-second timer that polls connection and
 * update status. A user close only hides the window to the tray, and a ready update found while
 * hidden closes it for real.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CyvoRix {
    public sealed class DesktopWindow : Form {
        readonly HelperController controller;
        readonly bool preview;
        /// <summary>
        /// Path of the JSON lease that records which process owns the window. It is rebuilt from
        /// controller.Settings.DirectoryPath on every access, and ClaimLease and the FormClosed
        /// handler must resolve the same file.
        /// </summary>
        string Lease {
            get { return Path.Combine(controller.Settings.DirectoryPath, ".runtime", "desktop-ui.json"); }
        }
        readonly Panel content;
        readonly Panel sidebar;
        /// <summary>
        /// Index order is 0 Files, 1 Connections, 2 Skills, 3 Settings. It matches the navigation
        /// labels, the Alt+1..4 shortcuts and the tray menu's SelectPage calls.
        /// </summary>
        readonly Panel[] pages = new Panel[4];
        readonly Button[] navigation = new Button[4];
        readonly Label footer;
        readonly Label connection;
        readonly Label detail;
        readonly Label activity;
        readonly Label phone;
        readonly Label updateText;
        readonly Button connect;
        readonly Button pause;
        readonly Button searchButton;
        readonly Button copy;
        readonly Button recentOpen;
        readonly ListView recent;
        readonly Label empty;
        readonly CheckBox automatic;
        readonly ComboBox appearance;
        readonly NotifyIcon tray;
        readonly System.Windows.Forms.Timer timer;
        readonly TextBox fileSearch;
        readonly ComboBox rootFilter;
        readonly Button previousFiles;
        readonly Button nextFiles;
        readonly Label fileCount;
        /// <summary>
        /// First row of the page being requested. Previous moves it back by 50, and Next copies
        /// nextFileOffset, which is null when the last result reported no further page.
        /// </summary>
        int fileOffset;
        int? nextFileOffset;
        /// <summary>
        /// loadingFiles allows only one Library call at a time. filesRefreshPending records that
        /// another reload was asked for meanwhile, so RefreshFiles runs once more when the current
        /// load ends.
        /// </summary>
        bool loadingFiles;
        bool filesRefreshPending;
        /// <summary>
        /// The last snapshot passed to Apply. It stays null until the first connection read, so the
        /// list selection handler keeps Preview disabled until then.
        /// </summary>
        Snapshot current;
        /// <summary>
        /// Shared by RefreshConnection and ChangeConnection so that a status read and a start/stop
        /// never run together. ReadUpdate also checks it before closing for an update.
        /// </summary>
        bool busy;
        bool quitting;
        /// <summary>
        /// Raised while ReadUpdate sets the checkbox from disk, so the CheckedChanged handler does
        /// not echo that value back to the update script as "on" or "off".
        /// </summary>
        bool settingPreferences;
        int selectedPage;

        /// <summary>
        /// Builds all four pages up front. When not in preview it may throw from ClaimLease if
        /// another live window holds the lease or an install keeps running; the tray icon is
        /// disposed before that exception leaves.
        /// </summary>
        public DesktopWindow(HelperSettings settings, bool isPreview) {
            preview = isPreview;
            controller = new HelperController(settings);
            Text = "farsill";
            Icon = Branding.AppIcon();
            ClientSize = new Size(1020, 690); MinimumSize = new Size(840, 620);
            StartPosition = FormStartPosition.CenterScreen; AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 10);
            KeyPreview = true;

            sidebar = new Panel { Dock = DockStyle.Left, Width = 190, Padding = new Padding(18, 28, 18, 20), Tag = "sidebar" };
            Controls.Add(sidebar);
            FlowLayoutPanel brand = new FlowLayoutPanel { Location = new Point(18, 28), Size = new Size(158, 50), WrapContents = false };
            PictureBox logo = new PictureBox { Image = Icon.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(34, 34), Margin = new Padding(0, 0, 10, 0) };
            brand.Controls.Add(logo);
            brand.Controls.Add(new Label { Text = "farsill", AutoSize = true, Font = new Font("Segoe UI", 19, FontStyle.Bold), Margin = new Padding(0) });
            FlowLayoutPanel nav = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(0, 8, 0, 0) };
            string[] labels = { "Files", "Connections", "Skills", "Settings" };
            // index is a fresh copy on each pass, so each button's click delegate selects its own
            // page rather than the loop's final value of 4.
            for (int n = 0; n < labels.Length; n++) { int index = n; Button nb = new Button();
                nb.Text = labels[n]; nb.AccessibleName = labels[n]; nb.TextAlign = ContentAlignment.MiddleLeft; nb.Width = 154; nb.Height = 42; nb.FlatStyle = FlatStyle.Flat; nb.Padding = new Padding(12,0,0,0); nb.Margin = new Padding(0,0,0,5);
                nb.FlatAppearance.BorderSize = 0; nb.Click += delegate { SelectPage(index); };
                navigation[n] = nb; nav.Controls.Add(nb); }
            Label version = Label("Desktop " + Branding.Version, 9, false);
            version.Dock = DockStyle.Bottom; version.Height = 25; version.Tag = "muted";
            TableLayoutPanel brandStack = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            brandStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 82)); brandStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); brandStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            brand.Dock = DockStyle.Fill; brand.Margin = Padding.Empty; brandStack.Controls.Add(brand, 0, 0); brandStack.Controls.Add(nav, 0, 1); brandStack.Controls.Add(version, 0, 2);
            sidebar.Controls.Add(brandStack);

            Panel shell = new Panel { Dock = DockStyle.Fill, Padding = new Padding(30, 26, 30, 16) };
            // WinForms docks controls in reverse z-order. Bringing the Fill panel to the front
            // makes it dock last, so it takes only the space the sidebar leaves. The same
            // reasoning applies to content and the footer below.
            Controls.Add(shell); shell.BringToFront();
            footer = Label("Only your approved folders are shared.", 9, false);
            footer.Dock = DockStyle.Bottom; footer.Height = 32; footer.Tag = "muted"; shell.Controls.Add(footer);
            content = new Panel { Dock = DockStyle.Fill }; shell.Controls.Add(content); content.BringToFront();
            // Every page except Files scrolls as a whole. Files uses a filling table whose list
            // scrolls itself.
            for (int n = 0; n < 4; n++) pages[n] = new Panel { Dock = DockStyle.Fill, AutoScroll = n != 0, Visible = false };
            foreach (Panel p in pages) content.Controls.Add(p);

            // Files
            TableLayoutPanel files = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
            // Rows: heading 90 px, search controls 94 px, the list takes the rest, and the paging
            // commands 82 px.
            files.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            files.RowStyles.Add(new RowStyle(SizeType.Absolute, 90));
            files.RowStyles.Add(new RowStyle(SizeType.Absolute, 94));
            files.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            files.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));
            pages[0].Controls.Add(files);
            Panel filesHeading = Heading("Files", "Browse your approved folders on this computer.");
            files.Controls.Add(filesHeading, 0, 0);
            FlowLayoutPanel fileActions = Row();
            fileSearch = new TextBox { Width = 220, MaxLength = 160, AccessibleName = "Search files", Margin = new Padding(0, 9, 10, 0) };
            fileSearch.KeyDown += async delegate(object sender, KeyEventArgs e) {
                // Enter starts a new search from the first page. SuppressKeyPress keeps the key
                // out of the text box.
                if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; fileOffset = 0; await RefreshFiles(); }
            };
            Panel searchPanel = new Panel { Width = 220, Height = 58, Margin = new Padding(0, 0, 10, 0) };
            Label searchLabel = Label("Search files", 9, false); searchLabel.Location = Point.Empty; fileSearch.Location = new Point(0, 22);
            searchPanel.Controls.Add(searchLabel); searchPanel.Controls.Add(fileSearch);
            fileActions.Controls.Add(searchPanel);
            rootFilter = new ComboBox { Width = 180, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Shared folder", Margin = new Padding(0, 9, 10, 0) };
            rootFilter.Items.Add("All shared folders");
            // Item i (i ≥ 1) stands for settings.Roots[i - 1] and item 0 means every root.
            // RefreshFiles depends on this mapping when it turns the selection into a root Id.
            foreach (SharedRoot root in settings.Roots) rootFilter.Items.Add(root.Name);
            rootFilter.SelectedIndex = 0;
            rootFilter.SelectedIndexChanged += async delegate { fileOffset = 0; await RefreshFiles(); };
            fileActions.Controls.Add(rootFilter);
            searchButton = Branding.Button("Search / refresh", true);
            searchButton.Click += async delegate { fileOffset = 0; await RefreshFiles(); };
            fileActions.Controls.Add(searchButton);
            files.Controls.Add(fileActions, 0, 1);
            recent = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, BorderStyle = BorderStyle.None, HeaderStyle = ColumnHeaderStyle.Nonclickable, AccessibleName = "Shared files", Font = new Font("Segoe UI", 10) };
            recent.Columns.Add("Name", 400); recent.Columns.Add("Folder", 160); recent.Columns.Add("Type", 85);
            // Keeps the Name column filling the width left after about 270 px for the other
            // columns, with a floor of 170. For example, a width of 800 gives 530, and 400 gives
            // max(170, 130) = 170. Widths of 330 or less leave the column as it is.
            recent.Resize += delegate { if (recent.ClientSize.Width > 330) recent.Columns[0].Width = Math.Max(170, recent.ClientSize.Width - 270); };
            recent.DoubleClick += async delegate { await OpenSelected(); };
            recent.KeyDown += async delegate(object sender, KeyEventArgs e) {
                if (e.KeyCode == Keys.Enter) { e.Handled = true; await OpenSelected(); }
            };
            // Preview needs a selected row, a snapshot already read and the local helper online.
            // recentOpen is assigned further down, before this handler can run.
            recent.SelectedIndexChanged += delegate { recentOpen.Enabled = recent.SelectedItems.Count > 0 && current != null && current.LocalOnline; };
            Panel listHost = new Panel { Dock = DockStyle.Fill };
            listHost.Controls.Add(recent);
            // Shares listHost with the list. Callers bring it to the front when it must cover an
            // empty or paused list.
            empty = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Text = "Your shared files will appear here.\nOpen Connections to start sharing.", Tag = "muted", AccessibleName = "No shared files" };
            listHost.Controls.Add(empty);
            files.Controls.Add(listHost, 0, 2);
            FlowLayoutPanel fileCommands = Row(); fileCommands.Padding = new Padding(0, 12, 0, 0);
            recentOpen = Branding.Button("Preview file", true); recentOpen.Enabled = false; recentOpen.Click += async delegate { await OpenSelected(); };
            recentOpen.MinimumSize = new Size(108, 36);
            fileCommands.Controls.Add(recentOpen);
            previousFiles = Branding.Button("Previous", false); previousFiles.MinimumSize = new Size(80, 36); previousFiles.Padding = new Padding(4); previousFiles.Enabled = false;
                // Steps back a fixed 50 rows, clamped at 0. For example, offset 30 goes to 0
                // rather than -20.
                previousFiles.Click += async delegate { fileOffset = Math.Max(0, fileOffset - 50); await RefreshFiles(); }; fileCommands.Controls.Add(previousFiles);
            nextFiles = Branding.Button("Next", false); nextFiles.MinimumSize = new Size(60, 36); nextFiles.Padding = new Padding(4); nextFiles.Enabled = false;
                // Moves to the offset the last result reported instead of adding 50. The handler
                // does nothing when there is no next page.
                nextFiles.Click += async delegate { if (nextFileOffset.HasValue) { fileOffset = nextFileOffset.Value; await RefreshFiles(); } }; fileCommands.Controls.Add(nextFiles);
            fileCount = Label("", 9, false); fileCount.Margin = new Padding(0, 12, 0, 0); fileCommands.Controls.Add(fileCount);
            files.Controls.Add(fileCommands, 0, 3);

            // Connections
            FlowLayoutPanel connections = Stack(pages[1]);
            connections.Controls.Add(Heading("Connections", "Control this computer’s connection to your account."));
            connection = Label("Checking connection…", 17, true);
            detail = Label("Your existing setup is being checked.", 10, false);
            activity = Label("", 10, false); activity.Tag = "muted";
            connections.Controls.Add(connection); connections.Controls.Add(detail); connections.Controls.Add(activity);
            // Connect starts the helper and Pause stops it. Both go through ChangeConnection,
            // which also refreshes the status afterwards.
            FlowLayoutPanel buttons = Row(); connect = Branding.Button("Connect computer", true); connect.Click += async delegate { await ChangeConnection(false); };
            pause = Branding.Button("Pause sharing", false); pause.Click += async delegate { await ChangeConnection(true); };
            buttons.Controls.Add(connect); buttons.Controls.Add(pause); connections.Controls.Add(buttons);
            Section(connections, "Approved folders");
            foreach (SharedRoot root in settings.Roots) {
                connections.Controls.Add(Label(root.Name, 11, true));
                Label access = Label(root.OutputsOnly ? "Files inside outputs folders only" : "Files inside this approved folder", 10, false); access.Tag = "muted"; connections.Controls.Add(access);
            }
            Section(connections, "On your other devices");
            phone = Label("Connect your account to get a private link.", 10, false); connections.Controls.Add(phone);
            copy = Branding.Button("Copy private link", false); copy.Click += delegate {
                // Copies the phone URL from settings. Clipboard failures, such as another process
                // holding the clipboard, become a message instead of an exception.
                try { Clipboard.SetText(controller.Settings.PhoneUrl); footer.Text = "Private link copied."; }
                catch { ShowError("The clipboard is unavailable. Try again."); } };
            connections.Controls.Add(copy);
            Section(connections, "Account setup");
            // Opens the setup dialog modally over this window and disposes it when it closes.
            Button setup = Branding.Button("Manage connection…", false); setup.Click += delegate { using (FirstRunWindow setupWindow = new FirstRunWindow(settings.DirectoryPath, false)) setupWindow.ShowDialog(this); };
            connections.Controls.Add(setup);

            // Skills
            FlowLayoutPanel skills = Stack(pages[2]);
            skills.Controls.Add(Heading("Your skills, everywhere", "Keep your personal Codex and Claude Code skills together."));
            skills.Controls.Add(Label("Changes sync privately between approved computers.\nIf a skill changes in two places, both versions are kept for review.", 11, false));
            Button skillsButton = Branding.Button("Manage skills", true);
            // The button stays disabled while the skills URL is fetched off the UI thread. finally
            // re-enables it whether or not opening the URL failed.
            skillsButton.Click += async delegate {
                skillsButton.Enabled = false;
                try { Branding.OpenUrl(await Task.Run(delegate { return controller.SkillsUrl(); })); }
                catch (Exception error) { ShowError(error.Message); }
                finally { skillsButton.Enabled = true; }
            };
            skills.Controls.Add(skillsButton);
            Section(skills, "Included with Free");
            skills.Controls.Add(Label("Personal skills on up to five computers.\nSystem skills and plugin caches stay on their original device.", 10, false));

            // Settings
            FlowLayoutPanel preferences = Stack(pages[3]);
            preferences.Controls.Add(Heading("Settings", "Preferences for this computer."));
            Section(preferences, "Appearance");
            appearance = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220, AccessibleName = "Appearance" };
            appearance.Items.AddRange(new object[] { "Follow Windows", "Light", "Dark" });
            string mode = FirstRun.Appearance(settings.DirectoryPath);
            // Maps the stored mode to a list index: "dark" to 2, "light" to 1, and any other
            // value, including a missing one, to 0 (Follow Windows). The save handler maps back,
            // writing "auto" for index 0.
            appearance.SelectedIndex = mode == "dark" ? 2 : mode == "light" ? 1 : 0;
            appearance.SelectedIndexChanged += delegate {
                FirstRun.SaveAppearance(settings.DirectoryPath, appearance.SelectedIndex == 2 ? "dark" : appearance.SelectedIndex == 1 ? "light" : "auto");
                PaintTheme(); };
            preferences.Controls.Add(appearance);
            Section(preferences, "Software updates");
            automatic = new CheckBox { Text = "Download and install updates automatically", AutoSize = true, Checked = true, Margin = new Padding(0,2,0,10) };
            // Only user changes reach the update script. Changes made by ReadUpdate are filtered
            // out by settingPreferences.
            automatic.CheckedChanged += async delegate { if (!settingPreferences) await UpdateAction(automatic.Checked ? "on" : "off"); };
            preferences.Controls.Add(automatic);
            updateText = Label("Checking for updates…", 10, false); updateText.AccessibleName = "Update status"; preferences.Controls.Add(updateText);
            Button check = Branding.Button("Check now", false); check.Click += async delegate { await UpdateAction("check"); }; preferences.Controls.Add(check);
            Label updateNote = Label("Updates are verified before installation. They wait for active files\nand install after this window closes. Your settings are kept.", 10, false);
            updateNote.Tag = "muted"; preferences.Controls.Add(updateNote);
            Section(preferences, "Privacy");
            preferences.Controls.Add(Label("Only approved folders are available to your account.\nNo advertising trackers or automatic diagnostic uploads.", 10, false));
            Button privacy = Branding.Button("Privacy details", false);
            privacy.Click += delegate { Branding.OpenUrl("https://www.product-site.example/privacy.html"); };
            preferences.Controls.Add(privacy);

            // Started only by the Shown handler, so a preview window never polls.
            timer = new System.Windows.Forms.Timer { Interval = 7000 };
            // Each tick re-reads the connection, which returns at once while busy, and then the
            // update status files.
            timer.Tick += async delegate { await RefreshConnection(); ReadUpdate(); };
            if (!preview) {
                ContextMenuStrip menu = new ContextMenuStrip();
                menu.Items.Add("Open farsill", null, delegate { RestoreWindow(); });
                menu.Items.Add("Open files", null, async delegate { RestoreWindow(); SelectPage(0); await RefreshFiles(); });
                menu.Items.Add("Settings", null, delegate { RestoreWindow(); SelectPage(3); });
                menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add("Quit app (keep sharing)", null, delegate { quitting = true; Close(); });
                tray = new NotifyIcon { Icon = Icon, Text = "farsill", Visible = true, ContextMenuStrip = menu };
                tray.DoubleClick += delegate { RestoreWindow(); };
                // A lease held by another window leaves no tray icon behind.
                try { ClaimLease(); } catch { tray.Dispose(); throw; }
                // Order matters. Connection status is read first, the update script is launched
                // with "start" (sent as "run" and not waited for), status is read again, and only
                // then does polling begin.
                Shown += async delegate { await RefreshConnection(); ReadUpdate(); await UpdateAction("start"); ReadUpdate(); timer.Start(); };
                FormClosing += delegate(object sender, FormClosingEventArgs e) {
                    // Only a user close hides the window to the tray. Other reasons, such as a
                    // system shutdown, close it normally. The ReadUpdate call here can close the
                    // now-hidden window if an update is ready.
                    if (!quitting && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); ReadUpdate(); }
                };
                // Deletes the lease only when it still names this process, so a lease already
                // taken by another instance stays. Read and delete errors are ignored during
                // shutdown.
                FormClosed += delegate { timer.Stop(); try { if (Json.Number(Json.Read(Lease), "pid") == System.Diagnostics.Process.GetCurrentProcess().Id) File.Delete(Lease); } catch { } tray.Visible = false; };
            }
            KeyDown += delegate(object sender, KeyEventArgs e) {
                // Works from any focused control because KeyPreview is set. Alt+digit maps by
                // key-code distance, so Alt+3 gives D3 - D1 = 2, the Skills page.
                if (e.Control && e.KeyCode == Keys.Oemcomma) { SelectPage(3); e.Handled = true; }
                if (e.Alt && e.KeyCode >= Keys.D1 && e.KeyCode <= Keys.D4) { SelectPage(e.KeyCode - Keys.D1); e.Handled = true; }
            };
            Resize += delegate { FitContent(); };
            SelectPage(0);
            FitContent();
        }

        /// <summary>
        /// Caps the width at 670 px so text wraps until FitContent replaces the cap with the page
        /// width.
        /// </summary>
        static Label Label(string text, float size, bool bold) {
            Label result = Branding.Text(text, size, bold); result.MaximumSize = new Size(670, 0); result.Margin = new Padding(0,0,0,12); return result; }
        static FlowLayoutPanel Row() { return new FlowLayoutPanel { AutoSize = true, WrapContents = true, MaximumSize = new Size(720,0), Margin = new Padding(0,4,0,12) }; }
        static FlowLayoutPanel Stack(Control parent) { FlowLayoutPanel result = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false }; parent.Controls.Add(result); return result; }
        static Panel Heading(string title, string subtitle) { Panel p = new Panel { Width = 710, Height = 90, Margin = Padding.Empty };
            Label h = Label(title, 24, true); h.Location = new Point(0,0); p.Controls.Add(h);
            Label s = Label(subtitle, 10, false); s.Location = new Point(0,46); s.Tag = "muted"; p.Controls.Add(s);
            return p; }
        static void Section(Control p, string title) { Label l = Label(title, 12, true); l.Margin = new Padding(0,24,0,14); p.Controls.Add(l); }
        /// <summary>
        /// Walks every page's control tree, not only the visible one. It caps labels and
        /// left-to-right flow rows at the page width less 20 px, with a minimum of 280, so text and
        /// button rows wrap instead of widening the page. For example, a 760 px page gives 740 and
        /// a 250 px page gives 280.
        /// </summary>
        void FitContent() {
            foreach (Panel page in pages) {
                int width = Math.Max(280, page.ClientSize.Width - 20);
                // Declared as null first so the anonymous delegate can call itself for child
                // controls.
                Action<Control> fit = null;
                fit = delegate(Control control) {
                    if (control is Label) control.MaximumSize = new Size(width, 0);
                    if (control is FlowLayoutPanel && ((FlowLayoutPanel)control).FlowDirection == FlowDirection.LeftToRight) control.MaximumSize = new Size(width, 0);
                    foreach (Control child in control.Controls) fit(child); };
                fit(page);
            }
        }
        /// <summary>
        /// page must be 0–3, because pages[page] is indexed directly. The theme is repainted so the
        /// sidebar highlight moves to the new page.
        /// </summary>
        public void SelectPage(int page) {
            selectedPage = page;
            for (int n = 0; n < 4; n++) pages[n].Visible = n == page;
            pages[page].BringToFront(); FitContent(); PaintTheme();
        }
        /// <summary>
        /// Applies the saved appearance through FirstRun.Paint, then decides dark or light from the
        /// form's resulting BackColor (brightness below 0.5) rather than from the stored setting,
        /// so "Follow Windows" resolves too. It then overrides the page, sidebar and list
        /// backgrounds and bolds the selected navigation button.
        /// </summary>
        void PaintTheme() {
            FirstRun.Paint(this, FirstRun.Appearance(controller.Settings.DirectoryPath));
            bool dark = BackColor.GetBrightness() < .5f;
            Color surface = dark ? Color.FromArgb(21,43,62) : Color.White;
            Color side = dark ? Color.FromArgb(15,31,45) : Color.FromArgb(237,242,246);
            content.BackColor = surface; foreach (Panel p in pages) SetSurface(p, surface); SetSurface(sidebar, side);
            for (int n=0;n<4;n++) { navigation[n].BackColor = n==selectedPage ? (dark ? Color.FromArgb(48,75,96) : Color.FromArgb(215,227,237)) : side; navigation[n].Font = new Font("Segoe UI",10,n==selectedPage?FontStyle.Bold:FontStyle.Regular); }
            recent.BackColor = surface;
        }
        /// <summary>
        /// Recolors a control tree but does not descend into buttons, combo boxes or text boxes,
        /// which keep their painted look. Controls tagged "muted" still get the secondary text
        /// color: grey-blue when the form's text is dark, pale blue when it is light.
        /// </summary>
        void SetSurface(Control root, Color color) {
            root.BackColor = color;
            foreach (Control control in root.Controls) {
                if (!(control is Button) && !(control is ComboBox) && !(control is TextBox)) SetSurface(control, color);
                if (control.Tag as string == "muted") control.ForeColor = ForeColor.GetBrightness() < .5f ? Color.FromArgb(80,100,119) : Color.FromArgb(187,204,220);
            }
        }
        public void RestoreWindow() { Show(); WindowState = FormWindowState.Normal; Activate(); }
        /// <summary>
        /// Reads a snapshot off the UI thread, ignoring the call if another connection operation is
        /// running or the form is gone. The file list reloads only when the helper is local-online
        /// and the Files page is showing.
        /// </summary>
        public async Task RefreshConnection() {
            if (busy || IsDisposed) return;
            busy = true;
            try { Snapshot next = await Task.Run(delegate { return controller.Read(false); }); if (!IsDisposed) { Apply(next); if (next.LocalOnline && selectedPage == 0) await RefreshFiles(); } }
            finally { busy = false; }
        }
        public async Task ChangeConnection(bool stop) {
            // Both buttons stay disabled until Apply re-enables them from the next snapshot.
            if (busy) return; busy = true; connect.Enabled = pause.Enabled = false; detail.Text = stop ? "Pausing sharing…" : "Connecting…";
            try { await Task.Run(delegate { if (stop) controller.Stop(); else controller.Start(); }); }
            catch (Exception error) { ShowError(error.Message); }
            finally { busy = false; }
            await RefreshConnection();
        }
        public void Apply(Snapshot next) {
            // The private link can only be copied once settings hold a site origin.
            current = next; copy.Enabled = !string.IsNullOrEmpty(controller.Settings.SiteOrigin);
            phone.Text = copy.Enabled ? controller.Settings.PhoneUrl : "Connect your account to get a private link.";
            connection.Text = next.RemoteOnline ? "Connected to your account" : next.LocalOnline ? "Computer ready · website offline" : "Sharing paused";
            detail.Text = next.Message;
            // Example: local online, activity known and 3 editors gives "3 active edits.";
            // activity unknown gives "Checking file activity…".
            activity.Text = next.LocalOnline ? (next.ActivityKnown ? (next.ActiveEditors == 0 ? "No files are being edited." : next.ActiveEditors + " active edits.") : "Checking file activity…") : "Files stay on this computer.";
            // Connect hides once the remote side is online. It stays disabled, labelled
            // "Reconnecting…", only while the connector runs and the local side is online.
            connect.Visible = !next.RemoteOnline; connect.Enabled = !next.ConnectorRunning || !next.LocalOnline;
            // Pause is enabled only when activity is known and no file is being edited.
            connect.Text = connect.Enabled ? "Connect computer" : "Reconnecting…"; pause.Visible = next.LocalOnline || next.ConnectorRunning; pause.Enabled = next.ActivityKnown && next.ActiveEditors == 0;
            searchButton.Enabled = next.LocalOnline;
            // When the helper is offline, stale rows are cleared and the paused message covers the
            // list.
            if (!next.LocalOnline) { recent.Items.Clear(); empty.Text = "Sharing is paused. Open Connections to start it."; empty.Visible = true; empty.BringToFront(); }
            recentOpen.Enabled = recent.SelectedItems.Count > 0 && next.LocalOnline;
            footer.Text = next.RemoteOnline ? "Connected · Only your approved folders are shared." : next.LocalOnline ? "Computer ready · Open Connections to finish account setup." : "Sharing paused · Your files are unchanged.";
            PaintTheme();
        }
        /// <summary>
        /// Makes up to 90 attempts. A lease naming a live process aborts with an error, and a stale
        /// or unreadable one is deleted. A new lease is then created with CreateNew, which throws
        /// if another process wrote one in between. If a live installer holds
        /// desktop-installing.json, the lease is withdrawn and the method waits 1 s before trying
        /// again, so an install gets about 90 s before the final error.
        /// </summary>
        void ClaimLease() {
            Directory.CreateDirectory(Path.GetDirectoryName(Lease)); FirstRun.NoLinks(Lease);
            for (int attempt = 0; attempt < 90; attempt++) {
                if (File.Exists(Lease)) {
                    Dictionary<string, object> old = Json.Read(Lease); bool live = false;
                    // GetProcessById throws for a process id that no longer exists, and a bad pid
                    // value also lands in this catch. live then stays false and the old lease
                    // counts as stale.
                    try { live = !System.Diagnostics.Process.GetProcessById(Json.Number(old, "pid")).HasExited; } catch {}
                    if (live) throw new InvalidOperationException("farsill is already open."); File.Delete(Lease);
                }
                using (FileStream stream = new FileStream(Lease, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) using (StreamWriter writer = new StreamWriter(stream)) writer.Write(Json.Encode(new { pid = System.Diagnostics.Process.GetCurrentProcess().Id }));
                string lockPath = Path.Combine(Path.GetDirectoryName(Lease), "desktop-installing.json"); bool installing = false;
                if (File.Exists(lockPath)) try { installing = !System.Diagnostics.Process.GetProcessById(Json.Number(Json.Read(lockPath), "pid")).HasExited; } catch {}
                if (!installing) return;
                File.Delete(Lease); Thread.Sleep(1000);
            }
            throw new InvalidOperationException("The desktop update is still installing.");
        }
        /// <summary>
        /// Does nothing in preview. Any launch failure, or a wait longer than 10 s, shows "Updates
        /// unavailable" rather than raising an exception.
        /// </summary>
        async Task UpdateAction(string action) {
            if (preview) return;
            try {
                await Task.Run(delegate {
                    // Runs the executable from ResponseLinks.NodePath with the quoted script path
                    // and the action. "start" is sent as "run", and the other actions pass through
                    // unchanged.
                    string script = Path.Combine(controller.Settings.DirectoryPath, "auto-update.mjs"); System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo(ResponseLinks.NodePath(controller.Settings.DirectoryPath), HelperController.Quote(script) + " " + (action == "start" ? "run" : action));
                    startInfo.UseShellExecute = false; startInfo.CreateNoWindow = true; startInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden; startInfo.WorkingDirectory = controller.Settings.DirectoryPath;
                    // Only "start" is left running in the background. Other actions must exit
                    // within 10 s, or the wait is reported as a failure.
                    using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(startInfo)) if (action != "start" && !p.WaitForExit(10000)) throw new InvalidOperationException("Update check is still running.");
                });
                ReadUpdate();
            } catch { updateText.Text = "Updates unavailable. Try Check now."; }
        }
        void ReadUpdate() {
            try {
                string folder = Path.Combine(controller.Settings.DirectoryPath, ".runtime"); string path = Path.Combine(folder, "update-preferences.json"); settingPreferences = true;
                // A missing preferences file means automatic updates are on.
                automatic.Checked = !File.Exists(path) || Json.Flag(Json.Read(path), "enabled"); settingPreferences = false;
                string statePath = Path.Combine(folder, "update-status.json"); if (!File.Exists(statePath)) return; Dictionary<string, object> state = Json.Read(statePath); updateText.Text = Json.Text(state, "message");
                // Closes for real, bypassing hide-to-tray through quitting, only while the window
                // is hidden, no connection operation is running, automatic updates are on and the
                // status file reports "ready".
                if (!Visible && !busy && automatic.Checked && Json.Text(state, "state") == "ready") { quitting = true; Close(); }
            } catch { settingPreferences = false; }
        }
        /// <summary>
        /// Captures the search text, root Id and offset before the background Library call. If any
        /// of them changed by the time it returns, the result is dropped and a rerun is queued.
        /// Calls made during a load only set filesRefreshPending.
        /// </summary>
        public async Task RefreshFiles() {
            if (IsDisposed) return;
            if (loadingFiles) { filesRefreshPending = true; return; }
            loadingFiles = true;
            string search = fileSearch.Text.Trim();
            string root = rootFilter.SelectedIndex <= 0 ? "" : controller.Settings.Roots[rootFilter.SelectedIndex - 1].Id;
            int offset = fileOffset;
            searchButton.Enabled = false;
            try {
                FilePage result = await Task.Run(delegate { return controller.Library(search, root, offset); });
                if (IsDisposed) return;
                if (search != fileSearch.Text.Trim() || offset != fileOffset || root != (rootFilter.SelectedIndex <= 0 ? "" : controller.Settings.Roots[rootFilter.SelectedIndex - 1].Id)) { filesRefreshPending = true; return; }
                // Remembers the selection as "root/path" so the same file stays selected after the
                // list is rebuilt.
                string selected = recent.SelectedItems.Count == 0 ? "" : ((RecentFile)recent.SelectedItems[0].Tag).Root + "/" + ((RecentFile)recent.SelectedItems[0].Tag).Path;
                recent.BeginUpdate(); recent.Items.Clear();
                // The Folder column shows the directory part of the relative path, so
                // "docs/a/b.txt" shows "docs/a". A path with no '/' falls back to file.Folder.
                foreach (RecentFile file in result.Files) { ListViewItem item = new ListViewItem(new[] { file.Name, file.Path.Contains("/") ? file.Path.Substring(0, file.Path.LastIndexOf('/')) : file.Folder, file.Kind }); item.Tag = file; recent.Items.Add(item); if (file.Root + "/" + file.Path == selected) item.Selected = true; }
                recent.EndUpdate();
                nextFileOffset = result.NextOffset;
                previousFiles.Enabled = offset > 0; nextFiles.Enabled = nextFileOffset.HasValue;
                // Example: offset 50 with 20 files of 70 shows "51–70 of 70". A total of 0 shows
                // "No matches".
                fileCount.Text = result.Total == 0 ? "No matches" : (offset + 1) + "–" + (offset + result.Files.Count) + " of " + result.Total;
                empty.Text = search.Length > 0 ? "No files match your search." : "No files in this shared folder yet.";
                empty.Visible = result.Files.Count == 0; if (empty.Visible) empty.BringToFront();
                recentOpen.Enabled = recent.SelectedItems.Count > 0;
                footer.Text = result.Limited ? "Some folders could not be indexed. Your access settings are unchanged." : "Newest files first · Only your approved folders are shown.";
            } catch { if (!IsDisposed) { fileCount.Text = "Could not load files"; footer.Text = "Check Connections, then try Search / refresh."; } }
            finally { loadingFiles = false; if (!IsDisposed) { searchButton.Enabled = true; if (filesRefreshPending) { filesRefreshPending = false; BeginInvoke(new Action(async delegate { await RefreshFiles(); })); } } }
        }
        /// <summary>
        /// Reads the preview text off the UI thread and shows it in a modal window. Preview stays
        /// disabled until the window closes.
        /// </summary>
        async Task OpenSelected() {
            if (recent.SelectedItems.Count == 0) return;
            RecentFile fileTag = (RecentFile)recent.SelectedItems[0].Tag;
            recentOpen.Enabled = false;
            try {
                string text = await Task.Run(delegate { return controller.ReadPreview(fileTag); });
                if (IsDisposed) return;
                using (Form window = new Form()) {
                    window.Text = fileTag.Name + " · farsill"; window.Size = new Size(800, 620); window.MinimumSize = new Size(540, 380);
                    window.StartPosition = FormStartPosition.CenterParent; window.Font = Font; window.Icon = Icon;
                    FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 58, Padding = new Padding(12,7,12,7) };
                    Button show = Branding.Button("Show in folder", false); show.Click += async delegate {
                        // Resolves the file's path through the controller off the UI thread before
                        // asking Explorer to select it. Any failure is reported as the file no
                        // longer being available.
                        try { string file = await Task.Run(delegate { return controller.VerifiedFilePath(fileTag); }); FirstRun.NoLinks(file); System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select," + HelperController.Quote(file)) { UseShellExecute = true }); }
                        catch { ShowError("This file is no longer available in its approved folder."); }
                    }; actions.Controls.Add(show);
                    Button website = Branding.Button("Open on website", false); website.Click += delegate { Branding.OpenUrl(controller.Settings.FileUrl(fileTag)); }; actions.Controls.Add(website);
                    Button close = Branding.Button("Close", false); close.Click += delegate { window.Close(); }; actions.Controls.Add(close);
                    TextBox content = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false };
                    // Converts CRLF and lone CR to LF, then every LF to Environment.NewLine,
                    // because a multiline TextBox breaks lines only on CRLF.
                    content.Text = text.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", Environment.NewLine); content.Font = new Font("Consolas", 10); content.AccessibleName = "File preview";
                    window.Controls.Add(content); window.Controls.Add(actions); FirstRun.Paint(window, FirstRun.Appearance(controller.Settings.DirectoryPath));
                    // Places the caret at the start so the text is not shown fully selected when
                    // the window opens.
                    window.Shown += delegate { content.Select(0, 0); }; window.ShowDialog(this);
                }
            } catch { ShowError("This file could not be previewed. It may have changed or exceed the text preview limit."); }
            finally { if (!IsDisposed) recentOpen.Enabled = recent.SelectedItems.Count > 0; }
        }
        /// <summary>
        /// Messages are dropped in preview mode and once the form is disposed.
        /// </summary>
        void ShowError(string text) { if (!preview && !IsDisposed) MessageBox.Show(this, text, "farsill", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        /// <summary>
        /// tray is null in preview mode, since it is created only outside preview.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) { timer.Dispose(); if (tray != null) tray.Dispose(); } base.Dispose(disposing); }
    }
}
