/*
 * Builds the entire main window in code and wires every control event to handlers elsewhere in
 * this partial class. The root has a header (branding, Save Configuration and upgrade buttons) and
 * a notice row that starts collapsed. Below it sits a page holding the toolbar, a navigation row,
 * the graph and dashboard tabs beside a channel sidebar, a collapsed alignment row and a status
 * line. Controls live in readonly fields so other members can reach them. Many handlers defer work
 * through Schedule and return early while `updating` is set. Restoring configuration and files
 * waits for the Shown event.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace AutomotiveLogViewer
{
    public sealed partial class MainForm : Form
    {
        private readonly MotorsportButton upgradeButton = new MotorsportButton { Name = "UpgradeLicense", AccessibleName = "Free version upgrade and serial activation" };
        /// <summary>
        /// Two slots, matching the size of the other two-element arrays below.
        /// </summary>
        private readonly string[] sourcePaths = new string[2];
        /// <summary>
        /// The initial and maximum counts are both one, so at most one caller holds the gate at a
        /// time.
        /// </summary>
        private readonly SemaphoreSlim configurationSaveGate = new SemaphoreSlim(1, 1);
        private readonly List<string> restoreNotices = new List<string>();
        /// <summary>
        /// A Windows Forms timer, so its Tick runs on the UI thread; once started it fires every
        /// 2000 ms.
        /// </summary>
        private readonly System.Windows.Forms.Timer configurationTimer = new System.Windows.Forms.Timer { Interval = 2000 };
        private readonly MotorsportButton saveConfigurationButton = new MotorsportButton { Name = "SaveConfiguration", Text = "Save Configuration", AccessibleName = "Save Configuration" };
        /// <summary>
        /// Sits in configurationNoticeRow, which starts at zero height, so the notice takes no
        /// space until that row's height is changed.
        /// </summary>
        private readonly Label configurationNotice = new Label { Name = "ConfigurationNotice", Dock = DockStyle.Fill, AutoEllipsis = true, Padding = new Padding(12, 4, 12, 0) };
        /// <summary>
        /// The root table holds this same RowStyle instance, so changing its Height later resizes
        /// the live row without rebuilding the layout.
        /// </summary>
        private readonly RowStyle configurationNoticeRow = new RowStyle(SizeType.Absolute, 0);
        /// <summary>
        /// graphs, graphChannels, graphOverlays and graphGroups are parallel arrays indexed by
        /// graph number 0 to 3; every graph starts in overlay mode.
        /// </summary>
        private readonly GraphView[] graphs = { new GraphView(), new GraphView(), new GraphView(), new GraphView() };
        private readonly HashSet<int>[] graphChannels = { new HashSet<int>(), new HashSet<int>(), new HashSet<int>(), new HashSet<int>() };
        private readonly bool[] graphOverlays = { true, true, true, true };
        private readonly GroupBox[] graphGroups = new GroupBox[4];
        private readonly Panel graphHost = new Panel();
        private readonly HScrollBar timeScroll = new HScrollBar();
        private readonly TableLayoutPanel graphStack = new TableLayoutPanel();
        private readonly NumericUpDown graphCount = new NumericUpDown();
        private readonly CheckedListBox secondChannels = new CheckedListBox();
        private readonly List<int>[] channelIndices = { new List<int>(), new List<int>() };
        private readonly GroupBox[] channelBoxes = new GroupBox[2];
        private readonly Label channelEditorLabel = new Label { Dock = DockStyle.Fill };
        private readonly CheckedListBox channels = new CheckedListBox();
        private readonly CheckBox overlay = new CheckBox();
        private readonly CheckBox autoY = new CheckBox();
        private readonly Label summary = new Label();
        private readonly Label cursorLabel = new Label();
        private readonly Label status = new Label();
        private readonly DataGridView values = new DataGridView();
        private readonly MotorsportButton openButton = new MotorsportButton();
        private readonly MotorsportButton demoButton = new MotorsportButton();
        private readonly MotorsportButton referenceButton = new MotorsportButton { Name = "AttachCsvReference", Text = "Attach second log...", Dock = DockStyle.Fill, Enabled = false };
        private readonly MotorsportButton removeReferenceButton = new MotorsportButton { Name = "RemoveCsvReference", Text = "Remove second log", Dock = DockStyle.Fill, Enabled = false };
        /// <summary>
        /// Starts hidden, and its row (alignmentRow) starts at zero height, so the alignment
        /// controls take no space until both are changed.
        /// </summary>
        private readonly TableLayoutPanel alignmentPanel = new TableLayoutPanel { Name = "LogAlignment", Dock = DockStyle.Fill, Visible = false };
        private readonly RowStyle alignmentRow = new RowStyle(SizeType.Absolute, 0);
        private readonly NumericUpDown[] alignmentSeconds = new NumericUpDown[2];
        private readonly TrackBar[] alignmentSliders = new TrackBar[2];
        private readonly TrackBar[] logZoomSliders = new TrackBar[2];
        private readonly Label[] logZoomLabels = new Label[2];
        private readonly ComboBox[] timeScaleOptions = new ComboBox[2];
        private readonly ComboBox[] xAxisOptions = new ComboBox[2];
        private readonly string[] selectedXAxis = new string[2];
        private readonly LogData[] xAxisSources = new LogData[2];
        private readonly Button resetLogZoom = new Button { Name = "ResetLogZoom", Text = "Reset zoom", Dock = DockStyle.Fill };
        /// <summary>
        /// NaN marks a window as not yet set; the time scroll handler writes real values when
        /// comparison graphs are shifted together.
        /// </summary>
        private readonly double[] comparisonStarts = { double.NaN, double.NaN };
        private readonly double[] comparisonEnds = { double.NaN, double.NaN };
        /// <summary>
        /// Used as a one-shot delay: its Tick stops the timer before calling ApplyAlignment, so
        /// each start produces exactly one apply 180 ms later.
        /// </summary>
        private readonly System.Windows.Forms.Timer alignmentTimer = new System.Windows.Forms.Timer { Interval = 180 };
        /// <summary>
        /// Repeats every 100 ms while an alignment arrow key is held; it is started by KeyDown and
        /// stopped through StopAlignmentKey.
        /// </summary>
        private readonly System.Windows.Forms.Timer alignmentKeyTimer = new System.Windows.Forms.Timer { Interval = 100 };
        /// <summary>
        /// -1 means no row is selected.
        /// </summary>
        private int selectedRow = -1;
        /// <summary>
        /// The time scroll handler reads entries graphIndex * 2 + index for graphIndex 0 to 3 and
        /// index 0 to 1, so this list holds eight graphs interleaved by log. For example, graph 3
        /// of the second log sits at 2 * 2 + 1 = 5.
        /// </summary>
        private readonly List<GraphView> comparisonGraphs = new List<GraphView>();
        private readonly MotorsportButton compareButton = new MotorsportButton { Name = "CompareCsv", Text = "Side by side", Width = 120, Height = 32, Enabled = false };
        private readonly MotorsportButton overlayButton = new MotorsportButton { Name = "ShowOverlay", Text = "Overlay", Width = 120, Height = 32, Enabled = false };
        /// <summary>
        /// The tab strip is shrunk to 1x1 below, so pages are switched through the navigation
        /// buttons rather than visible tabs.
        /// </summary>
        private readonly WorkspaceTabs views = new WorkspaceTabs();
        private readonly TabPage dashboardPage = new TabPage("Dashboard");
        private readonly MotorsportButton graphsNavigation = new MotorsportButton { Name = "OpenGraphs", Text = "Graphs" };
        private readonly MotorsportButton dashboardNavigation = new MotorsportButton { Name = "OpenDashboard", Text = "Dashboard" };
        private readonly Panel dashboardHost = new Panel { Dock = DockStyle.Fill };
        private readonly Button detachDashboard = new Button { Name = "DetachDashboard", Text = "Detach dashboard", Dock = DockStyle.Top, Height = 32 };

        /// <summary>
        /// A null configurationPath falls back to ConfigurationStore.DefaultPath; the two initial
        /// paths are only used once the form is Shown.
        /// </summary>
        internal MainForm(string initialFile, string initialReference, string configurationPath, LicenseSession license)
        {
            this.license = license;
            this.configurationPath = configurationPath ?? ConfigurationStore.DefaultPath;
            Text = "QuaveTo | Beta";
            // The icon is read from an embedded resource. It is cloned because appIcon is disposed
            // when the using block ends, and the form needs its own copy to outlive it.
            using (Stream iconStream = typeof(MainForm).Assembly.GetManifestResourceStream("QuaveTo.Icon"))
            using (System.Drawing.Icon appIcon = new System.Drawing.Icon(iconStream))
            {
                Icon = (System.Drawing.Icon)appIcon.Clone();
            }
            ClientSize = new Size(1320, 850);
            MinimumSize = new Size(1050, 824);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.FromArgb(239, 243, 248);
            AutoScaleMode = AutoScaleMode.Dpi;
            // AllowDrop is required for the DragEnter and DragDrop handlers below to fire.
            AllowDrop = true;
            // KeyPreview lets the form's KeyDown see keys before the focused control, which the
            // slider arrow handling, Ctrl+O and F1 rely on.
            KeyPreview = true;
            // Three rows: a 50 px header, the shared notice row that starts at zero, and the page,
            // which fills the rest.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            root.RowStyles.Add(configurationNoticeRow);
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(root);
            var branding = new Panel { Dock = DockStyle.Fill };
            branding.Controls.Add(new BrandHeader { Dock = DockStyle.Fill });
            saveConfigurationButton.Dock = DockStyle.Right;
            saveConfigurationButton.Width = 185;
            // The lambda is async so the UI thread is not blocked while the save runs.
            saveConfigurationButton.Click += async (sender, e) => await SaveConfigurationAsync(true);
            branding.Controls.Add(saveConfigurationButton);
            upgradeButton.Dock = DockStyle.Right;
            upgradeButton.Width = 245;
            upgradeButton.Click += delegate { OpenUpgrade(); };
            branding.Controls.Add(upgradeButton);
            root.Controls.Add(branding, 0, 0);
            root.Controls.Add(configurationNotice, 0, 1);

            // Five rows: toolbar 36 px, navigation 36 px, content fills, shared alignment row
            // starting at zero, status 28 px.
            var page = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(12) };
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            page.RowStyles.Add(alignmentRow);
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            root.Controls.Add(page, 0, 2);

            var top = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            openButton.Text = "Open log...";
            openButton.Width = 105; openButton.Height = 28;
            openButton.Click += OpenFile_Click;
            demoButton.Text = "Load demo";
            demoButton.Width = 100; demoButton.Height = 28;
            demoButton.Click += async delegate { await LoadDemoAsync(); };
            // exportButton is assigned here rather than at its declaration because it is built
            // through MakeButton.
            exportButton = MakeButton("Save graphs PNG", delegate { ExportGraph(); });
            exportButton.Name = "SaveGraphsPng";
            var reset = MakeButton("Reset zoom", ResetZoom);
            // Zoom uses a factor of 0.80 and pan uses -0.20 or +0.20. Each acts on whichever graph
            // NavigationGraph returns at click time.
            var zoomIn = MakeButton("Zoom +", delegate { NavigationGraph.Zoom(0.80); });
            var zoomOut = MakeButton("Zoom out 25%", delegate { ZoomOutBoth(NavigationGraph); });
            var left = MakeButton("< Pan", delegate { NavigationGraph.Pan(-0.20); });
            var right = MakeButton("Pan >", delegate { NavigationGraph.Pan(0.20); });
            top.Controls.AddRange(new Control[] { openButton, demoButton, exportButton, new Label { Text = "|", AutoSize = true, Padding = new Padding(8, 6, 8, 0) }, reset, zoomIn, zoomOut, left, right });
            autoY.Name = "AutoY";
            autoY.Text = "Auto Y (visible data)";
            autoY.AutoSize = true;
            autoY.Padding = new Padding(0, 5, 0, 0);
            autoY.Checked = true;
            // Applies the checkbox to every graph in AllGraphs, so main and comparison graphs stay
            // consistent.
            autoY.CheckedChanged += delegate { foreach (var graph in AllGraphs) graph.AutoScaleVisible = autoY.Checked; UpdateStatus(); };
            top.Controls.Add(autoY);
            var helpMenu = new ToolStrip { Name = "HelpMenu", GripStyle = ToolStripGripStyle.Hidden, AutoSize = false, Dock = DockStyle.Fill, BackColor = BackColor, Margin = new Padding(3), Padding = new Padding(6, 6, 0, 0) };
            var help = new ToolStripDropDownButton("&Help");
            // currentTopic is a fresh copy for each pass. A C# for-loop variable is shared across
            // iterations, so capturing `topic` directly would leave every item calling
            // ShowHelpTopic(HelpTopics.Length).
            for (var topic = 0; topic < HelpTopics.Length; topic++) { var currentTopic = topic; help.DropDownItems.Add(HelpTopics[topic], null, delegate { ShowHelpTopic(currentTopic); }); }
            helpMenu.Items.Add(help);
            // The separator and the two extra items come after the loop, so they appear below all
            // help topics.
            help.DropDownItems.Add(new ToolStripSeparator());
            help.DropDownItems.Add("Inspect native log (.kdlg)...", null, InspectNativeFile_Click);
            help.DropDownItems.Add("Import notices...", null, delegate { ShowImportNotices(); });

            summary.Dock = DockStyle.Fill;
            summary.AutoEllipsis = true;
            summary.Text = "Local CSV analysis | No account, adapter, ECU connection, or network access required.";
            summary.Padding = new Padding(2, 5, 0, 0);
            page.Controls.Add(top, 0, 0);
            // A one-row, eight-column table. Controls added without a cell fill columns left to
            // right: summary takes the 100% column, then reference 170, remove 155, compare 120,
            // overlay 100, Graphs 100, Dashboard 132 and help 88 px.
            var navigation = new TableLayoutPanel { Name = "WorkspaceNavigation", Dock = DockStyle.Fill, ColumnCount = 8, RowCount = 1, Margin = Padding.Empty };
            navigation.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            navigation.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
            navigation.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 155));
            navigation.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            navigation.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            navigation.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            navigation.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132));
            navigation.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 88));
            graphsNavigation.Dock = dashboardNavigation.Dock = DockStyle.Fill;
            // Index 0 is the Graphs page, because it is added to views before dashboardPage.
            graphsNavigation.Click += delegate { views.SelectedIndex = 0; };
            dashboardNavigation.Click += delegate { ShowDashboard(); };
            navigation.Controls.Add(summary);
            referenceButton.Click += AttachSecondLog_Click;
            navigation.Controls.Add(referenceButton);
            removeReferenceButton.Click += delegate { RemoveCsvReference(); };
            navigation.Controls.Add(removeReferenceButton);
            compareButton.Dock = overlayButton.Dock = DockStyle.Fill;
            compareButton.Click += delegate { ShowCsvComparison(false); };
            overlayButton.Click += delegate { ShowOverlay(); };
            navigation.Controls.Add(compareButton);
            navigation.Controls.Add(overlayButton);
            // Stopping before ApplyAlignment turns the timer into a single delayed call instead of
            // a repeating one.
            alignmentTimer.Tick += delegate { alignmentTimer.Stop(); ApplyAlignment(); };
            alignmentKeyTimer.Tick += delegate { AdvanceHeldAlignment(); };
            // Only releasing the key that started the repeat stops it. Another key's KeyUp leaves
            // the held slider running.
            KeyUp += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == heldAlignmentKey) { StopAlignmentKey(); e.SuppressKeyPress = true; } };
            // A key released while the form is inactive never reaches KeyUp, so the repeat is also
            // stopped on deactivation.
            Deactivate += delegate { StopAlignmentKey(); };
            FormClosed += delegate { alignmentTimer.Dispose(); alignmentKeyTimer.Dispose(); };
            navigation.Controls.Add(graphsNavigation);
            navigation.Controls.Add(dashboardNavigation);
            navigation.Controls.Add(helpMenu);
            page.Controls.Add(navigation, 0, 1);

            // Column 0 has zero width, so the plot area in column 1 takes the whole split.
            var split = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 0));
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            views.Name = "ViewerTabs";
            views.Dock = DockStyle.Fill;
            // Flat buttons with a fixed 1x1 item size leave the tab headers practically invisible.
            // Padding is cleared so pages use the full area.
            views.Appearance = TabAppearance.FlatButtons;
            views.SizeMode = TabSizeMode.Fixed;
            views.ItemSize = new Size(1, 1);
            views.Padding = Point.Empty;
            var graphsPage = new TabPage("Graphs");
            graphsPage.Controls.Add(split);
            views.TabPages.Add(graphsPage);
            views.TabPages.Add(dashboardPage);
            dashboardPage.Controls.Add(dashboardHost);
            // floatingDashboard being null means the dashboard is docked, so one button toggles
            // between detaching and docking it back.
            detachDashboard.Click += delegate { if (floatingDashboard == null) DetachDashboard(); else DockDashboard(true); };
            // Entering the dashboard page through any route calls ShowDashboard, then navigation
            // state and zoom controls are refreshed for the new page.
            views.SelectedIndexChanged += delegate { if (views.SelectedTab == dashboardPage) ShowDashboard(); UpdateNavigation(); UpdateZoomControls(); };
            // The sidebar gets a fixed 270 px column on the left; the tab host fills the rest.
            var bottom = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 270));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bottom.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            bottom.Controls.Add(views, 1, 0);
            page.Controls.Add(bottom, 0, 2);
            var sidebar = new Panel { Name = "ChannelSidebar", Dock = DockStyle.Fill, AutoScroll = false, Padding = new Padding(8, 0, 4, 0) };
            // Eleven rows. 0 graph picker, 1 editor label, 2 overlay checkbox, 4 channel lists
            // (fills), 5 X axis host, 6 cursor label, 8 values grid and 10 help hint. Rows 3, 7, 8
            // and 9 start at zero height.
            var inner = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 11, Padding = new Padding(0, 0, 10, 0) };
            sidebar.Controls.Add(inner);
            inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
            inner.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            bottom.Controls.Add(sidebar, 0, 0);
            var graphPicker = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            graphPicker.Controls.Add(new Label { Text = "GRAPH WORKSPACE", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
            graphCount.Name = "GraphCount";
            graphCount.Minimum = 1;
            // The upper limit follows the graph array, so the picker can never ask for more than
            // four graphs.
            graphCount.Maximum = graphs.Length;
            graphCount.Value = 1;
            graphCount.Width = 55;
            // The handler is attached after Value is set to 1, so that assignment does not call
            // SetGraphCount. It is called explicitly once the graphs are built.
            graphCount.ValueChanged += delegate { SetGraphCount(); };
            graphPicker.Controls.Add(graphCount);
            inner.Controls.Add(graphPicker, 0, 0);
            inner.Controls.Add(channelEditorLabel, 0, 1);
            overlay.Text = "Overlay / independent scales";
            overlay.Name = "OverlayLines";
            overlay.Dock = DockStyle.Fill;
            // Ignored while `updating` is set, so filling the editor from code doesn't write back.
            // Otherwise the flag is stored for the active graph only.
            overlay.CheckedChanged += delegate { if (updating) return; graphOverlays[activeGraph] = overlay.Checked; UpdateSelection(); };
            inner.Controls.Add(overlay, 0, 2);
            // The second row is zero height, so the second channel list is laid out but takes no
            // space until that row is resized.
            channelLists = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
            channelLists.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            channelLists.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            channelLists.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
            for (var index = 0; index < 2; index++)
            {
                var list = index == 0 ? channels : secondChannels;
                list.Name = index == 0 ? "PrimaryChannels" : "SecondChannels";
                list.Dock = DockStyle.Fill;
                list.IntegralHeight = false;
                list.CheckOnClick = true;
                list.HorizontalScrollbar = true;
                // A per-iteration copy, so each list's handlers and buttons act on their own index
                // (0 primary, 1 second) rather than the final loop value.
                var currentIndex = index;
                // ItemCheck is raised before the list reports the new checked state, so the save
                // goes through Schedule instead of running inline. Changes made while `updating`
                // is set are skipped.
                list.ItemCheck += delegate { if (!updating) Schedule(delegate { SaveChannels(currentIndex); UpdateSelection(); }); };
                var frame = new GraphPanelFrame { Name = index == 0 ? "PrimaryChannelBox" : "SecondChannelBox", Text = index == 0 ? "PRIMARY  /  CHANNELS" : "SECOND  /  CHANNELS", Dock = DockStyle.Fill, Padding = new Padding(8, 17, 8, 3) };
                channelBoxes[index] = frame;
                var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
                panel.Controls.Add(list, 0, 0);
                var shortcuts = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
                shortcuts.Controls.Add(MakeButton("Select all", delegate { Schedule(delegate { SetSourceChannels(currentIndex, true); }); }));
                shortcuts.Controls.Add(MakeButton("Clear", delegate { Schedule(delegate { SetSourceChannels(currentIndex, false); }); }));
                panel.Controls.Add(shortcuts, 0, 1);
                frame.Controls.Add(panel);
                channelLists.Controls.Add(frame, 0, index);
            }
            inner.Controls.Add(channelLists, 0, 4);
            singleAxisHost = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            singleAxisHost.Controls.Add(new Label { Text = "Primary X axis", AutoSize = true, Padding = new Padding(0, 5, 0, 0) });
            inner.Controls.Add(singleAxisHost, 0, 5);
            cursorLabel.Text = "CURSOR  /  click to pin values";
            cursorLabel.Dock = DockStyle.Fill;
            inner.Controls.Add(cursorLabel, 0, 6);
            // The values grid sits in row 8, which has zero height, and is also hidden.
            ConfigureValues();
            values.Visible = false;
            inner.Controls.Add(values, 0, 8);
            inner.Controls.Add(new Label { Text = "Graph gestures and shortcuts: Help", Dock = DockStyle.Fill }, 0, 10);

            graphHost.Dock = DockStyle.Fill;
            graphHost.AutoScroll = false;
            graphStack.Dock = DockStyle.Fill;
            graphStack.ColumnCount = 1;
            // Four rows, each added below at 100 percent, so visible graphs share the height
            // equally.
            graphStack.RowCount = graphs.Length;
            graphStack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            graphStack.Location = Point.Empty;
            graphHost.Controls.Add(graphStack);
            for (var index = 0; index < graphs.Length; index++)
            {
                var graph = graphs[index];
                graph.Name = "Graph" + (index + 1);
                var currentIndex = index;
                graph.Dock = DockStyle.Fill;
                WireGraph(graph, currentIndex);
                // RefreshEditor runs only when the active graph actually changes. The Active
                // flags, group frames, selection and export scope are refreshed on every Enter.
                graph.Enter += delegate { if (activeGraph != currentIndex) { activeGraph = currentIndex; RefreshEditor(); } foreach (var other in graphs) other.Active = other == graph; UpdateGraphGroups(); UpdateSelection(); UpdateExportScopeControl(); };
                // Only a plain left click switches graphs. With Control, Alt or Shift held the
                // click is left to the graph's own gestures, and a click on the already active
                // graph does nothing here.
                graph.MouseDown += delegate(object sender, MouseEventArgs e) { if (e.Button == MouseButtons.Left && (Control.ModifierKeys & (Keys.Control | Keys.Alt)) == Keys.None && (Control.ModifierKeys & Keys.Shift) == Keys.None && activeGraph != currentIndex) SelectGraph(currentIndex); };
                var frame = new GraphPanelFrame { Text = "Graph " + (index + 1), Dock = DockStyle.Fill, Padding = new Padding(4, 17, 4, 4) };
                graphGroups[index] = frame;
                frame.Controls.Add(graph);
                graphStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                graphStack.Controls.Add(frame, 0, index);
            }
            graphHost.Resize += delegate { AdjustGraphLayout(); };
            var plotArea = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
            plotArea.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            plotArea.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
            plotArea.Controls.Add(graphHost, 0, 0);
            timeScroll.Name = "TimeScroll";
            timeScroll.AccessibleName = "Visible time interval";
            timeScroll.Dock = DockStyle.Fill;
            timeScroll.Enabled = false;
            timeScroll.ValueChanged += delegate
            {
                // Skipped while the scroll bar is being set from code (updatingScroll), with no
                // log, or while disabled, so programmatic updates don't feed back into the view.
                if (updatingScroll || log == null || !timeScroll.Enabled) return;
                if (comparisonReady && log.ComparisonPairs != null)
                {
                    // The base window is the union of the first pair of comparison graphs, which
                    // are graph 1 of each log.
                    var visibleStartBase = Math.Min(comparisonGraphs[0].ViewStart, comparisonGraphs[1].ViewStart);
                    var visibleEndBase = Math.Max(comparisonGraphs[0].ViewEnd, comparisonGraphs[1].ViewEnd);
                    // The scroll range covers the active graph's full range widened to include the
                    // base window, so a window shifted past the data stays reachable.
                    var scrollMinimum = Math.Min(graphs[activeGraph].FullStart, visibleStartBase);
                    var scrollMaximum = Math.Max(graphs[activeGraph].FullEnd, visibleEndBase);
                    var scrollRange = scrollMaximum - scrollMinimum - (visibleEndBase - visibleStartBase);
                    // Maximum - LargeChange + 1 is one past the highest Value the user can drag
                    // to, so Value / scrollSpace stays below 1.
                    var scrollSpace = timeScroll.Maximum - timeScroll.LargeChange + 1;
                    // offset is how far the base window must move. For example, with a range of 0
                    // to 100 s, a 10 s window at 20 s, Maximum 1000, LargeChange 100 and Value
                    // 450: start = 90 * 450 / 901, about 44.95, so the offset is about 24.95.
                    var offset = scrollMinimum + (scrollRange * timeScroll.Value / scrollSpace) - visibleStartBase;
                    // The previous syncingView value is restored in finally, so a nested or
                    // failing update cannot leave it stuck on.
                    var oldSync = syncingView;
                    syncingView = true;
                    // Both logs move by the same offset, keeping their relative alignment. Every
                    // one of the four rows for a log receives that log's window.
                    try { for (var index = 0; index < 2; index++) { comparisonStarts[index] = comparisonGraphs[index].ViewStart + offset; comparisonEnds[index] = comparisonGraphs[index].ViewEnd + offset; for (var graphIndex = 0; graphIndex < 4; graphIndex++) comparisonGraphs[graphIndex * 2 + index].RestoreVisibleRange(comparisonStarts[index], comparisonEnds[index]); } }
                    finally { syncingView = oldSync; }
                    ApplyOverlayWindows();
                    UpdateStatus();
                    UpdateZoomControls();
                }
                else
                {
                    var graph = graphs[activeGraph];
                    // Same mapping as above, for a single graph. The window width is kept, and
                    // Value 0 puts the window at FullStart while the top reachable Value puts its
                    // end near FullEnd.
                    var total = graph.FullEnd - graph.FullStart;
                    var width = graph.ViewEnd - graph.ViewStart;
                    var space = timeScroll.Maximum - timeScroll.LargeChange + 1;
                    var start = graph.FullStart + (total - width) * timeScroll.Value / space;
                    graph.SetVisibleRange(start, start + width);
                }
            };
            plotArea.Controls.Add(timeScroll, 0, 1);
            split.Controls.Add(plotArea, 1, 0);
            // Called once explicitly because setting graphCount.Value earlier happened before its
            // ValueChanged handler existed.
            SetGraphCount();
            status.Dock = DockStyle.Fill;
            status.Padding = new Padding(0, 5, 0, 0);
            BuildAlignmentControls();
            page.Controls.Add(alignmentPanel, 0, 3);
            page.Controls.Add(status, 0, 4);
            status.Text = "Ready. Open a CSV file or try the included demo.";
            // Files are refused while a load is in progress; Effect then stays None, so DragDrop
            // does not fire.
            DragEnter += delegate(object sender, DragEventArgs e) { if (!loading && e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
            DragDrop += async delegate(object sender, DragEventArgs e)
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Only the first dropped file is loaded; any others are ignored.
                if (files.Length > 0) await LoadFile(files[0]);
            };
            KeyDown += delegate(object sender, KeyEventArgs e)
            {
                // Plain Left or Right on a focused alignment slider is handled here instead of by
                // the TrackBar itself.
                if (!e.Control && !e.Alt && (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right))
                {
                    foreach (var slider in alignmentSliders)
                    {
                        if (slider.Focused)
                        {
                            // Auto-repeated KeyDown for the same slider and key does nothing more,
                            // leaving alignmentKeyTimer in charge of the pace.
                            if (heldAlignmentSlider != slider || heldAlignmentKey != e.KeyCode)
                            {
                                StopAlignmentKey();
                                heldAlignmentSlider = slider;
                                heldAlignmentKey = e.KeyCode;
                                // Steps by one and clamps to the slider's range. For example,
                                // Right at Maximum leaves Value at Maximum.
                                slider.Value = Math.Max(slider.Minimum, Math.Min(slider.Maximum, slider.Value + (e.KeyCode == Keys.Right ? 1 : -1)));
                                alignmentKeyTimer.Start();
                            }
                            // Suppressed so the TrackBar does not also apply its own arrow step on
                            // top of this one.
                            e.SuppressKeyPress = true;
                            return;
                        }
                    }
                }
                if (e.Control && e.KeyCode == Keys.O) { OpenFile_Click(this, EventArgs.Empty); e.SuppressKeyPress = true; }
                if (e.KeyCode == Keys.F1) { ShowHelpTopic(0); e.SuppressKeyPress = true; }
            };
            // Restoring waits for Shown so it runs once the window is on screen, and receives the
            // paths given to the constructor.
            Shown += async delegate { await RestoreConfigurationAsync(initialFile, initialReference); };
            ConfigurePersistence();
            AppTheme.Apply(this);
            // Set after AppTheme.Apply, so these are the colors left on the Open button.
            openButton.BackColor = AppTheme.Accent;
            openButton.FlatAppearance.BorderColor = AppTheme.Accent;
            UpdateNavigation();
            ApplyLicenseTier();
        }

        /// <summary>
        /// The handlers every graph shares, main or comparison; comparison graphs count on from
        /// the four main ones.
        /// </summary>
        private void WireGraph(GraphView graph, int currentIndex)
        {
            // Every handler except ResetZoomRequested defers its work through Schedule; reset runs
            // inline. currentIndex is passed on so SelectSample and AssignGraphColor know which
            // graph raised the event.
            graph.SampleChanged += delegate(int row) { Schedule(delegate { SelectSample(currentIndex, row); }); };
            graph.ViewChanged += delegate { Schedule(delegate { SynchronizeView(graph); }); };
            graph.HighlightZoom += delegate(double start, double end) { Schedule(delegate { ZoomHighlighted(graph, start, end); }); };
            graph.ZoomOutRequested += delegate { Schedule(delegate { ZoomOutBoth(graph); }); };
            graph.WheelZoomRequested += delegate(double factor) { Schedule(delegate { ZoomBoth(graph, factor); }); };
            graph.ResetZoomRequested += delegate { ResetZoom(); };
            graph.ChannelColorChanged += delegate(int channel, Color color) { Schedule(delegate { AssignGraphColor(currentIndex, channel, color); }); };
        }
    }
}
