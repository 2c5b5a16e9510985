/*
 * Drives the side-by-side Comparison tab and the dashboard, and creates the synthetic demo log.
 * ShowCsvComparison builds eight comparison graphs once, then refills them from the combined log.
 * Each graph shows its own side's window, kept in comparisonStarts and comparisonEnds.
 * ApplyOverlayWindows hands the same windows to the main graphs, and UpdateComparison removes or
 * rebuilds the tab as the log changes. The dashboard panel and its detach button move as a pair
 * between the tab host and a floating window. DockDashboard clears floatingDashboard first, so the
 * close it triggers does not dock a second time.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AutomotiveLogViewer
{
    public sealed partial class MainForm : Form
    {
        private bool configurationCatchUpRunning;

        /// <summary>
        /// Ends when the restore and any configuration write in flight have ended.
        /// </summary>
        private async Task ConfigurationShutdownTask()
        {
            // Either task may be null when none was started. Awaiting one that has already
            // finished returns at once.
            if (ConfigurationRestoreTask != null) await ConfigurationRestoreTask;
            if (configurationWrite != null) await configurationWrite;
        }

        /// <summary>
        /// Only a failure to match returns null, so callers test for null. Any other exception
        /// still propagates.
        /// </summary>
        private static LogData MatchCsvReference(LogData timeline, LogData reference)
        {
            try { return NativeLogInspector.WithCsvReference(timeline, reference); }
            catch (System.IO.InvalidDataException) { return null; }
        }

        /// <summary>
        /// The Comparison tab: a primary and a second column, one row per graph in use. Each
        /// comparison graph shows its side's channels of that panel over its side's window. A
        /// restore keeps the selected tab.
        /// </summary>
        private void ShowCsvComparison(bool restore)
        {
            // A log without ComparisonPairs returns here, so a log that holds only a CSV reference
            // never opens this tab.
            if (!RequirePaid("Side by side") || log == null || log.ComparisonPairs == null) return;
            // The page and its graphs are built only on the first call. Later calls, including
            // restores, just refill the existing graphs.
            if (comparisonPage == null)
            {
                comparisonPage = new TabPage("Comparison");
                comparisonLayout = new TableLayoutPanel { Name = "ComparisonLayout", Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4 };
                comparisonLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                comparisonLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                // Eight graphs fill a 2-column by 4-row grid. index / 2 gives the panel and row,
                // and index % 2 gives the side. For example, index 5 is panel 3 on the second
                // side.
                for (int index = 0; index < 8; index++)
                {
                    var graph = new GraphView { Name = "Comparison" + (index / 2 + 1) + (index % 2 == 0 ? "Primary" : "Second"), Dock = DockStyle.Fill };
                    // Comparison graph k is wired with the number graphs.Length + k, which follows
                    // the main graphs' numbers.
                    WireGraph(graph, graphs.Length + index);
                    var frame = new GraphPanelFrame { Text = "Graph " + (index / 2 + 1) + (index % 2 == 0 ? " | PRIMARY" : " | SECOND"), Dock = DockStyle.Fill, Padding = new Padding(4, 17, 4, 4) };
                    frame.Controls.Add(graph);
                    // One 100% row is added per pair, on the primary side only, which gives four
                    // equal rows.
                    if (index % 2 == 0) comparisonLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                    comparisonLayout.Controls.Add(frame, index % 2, index / 2);
                    comparisonGraphs.Add(graph);
                }
                comparisonPage.Controls.Add(comparisonLayout);
                AppTheme.Apply(comparisonPage);
            }
            // The prior flag values are saved so a nested call hands them back unchanged. unset
            // records whether either side had no window yet, and only then does ResetZoom run at
            // the end.
            bool previous = syncingView, previousColors = syncingColors, unset = double.IsNaN(comparisonStarts[0]) || double.IsNaN(comparisonStarts[1]);
            syncingView = syncingColors = true;
            try
            {
                for (int index = 0; index < comparisonGraphs.Count; index++)
                {
                    GraphView graph = comparisonGraphs[index];
                    int pair = index / 2, side = index % 2;
                    graph.AxisLabel = timeAxisLabel;
                    graph.AutoScaleVisible = autoY.Checked;
                    graph.SetLog(log, timeAxis);
                    // Channel indexes below PrimaryColumnCount belong to the primary log, so each
                    // side keeps only its own log's channels of the panel, in column order. For
                    // example, with PrimaryColumnCount 6 and a panel set {8, 2}, the primary graph
                    // gets 2 and the second graph gets 8.
                    graph.SetChannels(graphChannels[pair].Where(c => (c < log.PrimaryColumnCount) == (side == 0)).OrderBy(c => c), false);
                    // Colours come from main graph 0, so both tabs draw a channel in the same
                    // colour.
                    for (int column = 0; column < log.Columns.Count; column++) graph.SetChannelColor(column, graphs[0].GetChannelColor(column));
                    // An unset window starts on the side's whole recording, shift included; ResetZoom
                    // below then lines the sides up when a shift is set (not while loading).
                    if (double.IsNaN(comparisonStarts[side]))
                    {
                        // Example: side 1 with SourceStart 0, secondShift 2 and a duration of 10
                        // gets the window 2 to 12.
                        comparisonStarts[side] = SourceStart(side) + (side == 0 ? primaryShift : secondShift);
                        comparisonEnds[side] = comparisonStarts[side] + SourceDuration(side);
                    }
                    graph.RestoreVisibleRange(comparisonStarts[side], comparisonEnds[side]);
                    // A selectedRow outside the log gives -1, which shows no cursor. Pinning
                    // follows the active main graph.
                    graph.SetCursorSample(selectedRow < 0 || selectedRow >= log.RowCount ? -1 : selectedRow, graphs[activeGraph].IsCursorPinned);
                }
            }
            finally { syncingView = previous; syncingColors = previousColors; }
            // This is set before ApplyOverlayWindows, which does nothing while it is false.
            comparisonReady = true;
            if (!views.TabPages.Contains(comparisonPage)) views.TabPages.Add(comparisonPage);
            // A restore keeps whatever tab was selected. Only an explicit request switches to
            // Comparison.
            if (!restore) views.SelectedTab = comparisonPage;
            AdjustGraphLayout();
            ApplyXAxisChoices();
            ApplyOverlayWindows();
            UpdateExportScopeControl();
            UpdateStatus();
            UpdateZoomControls();
            // The zoom reset runs last, after windows, layout and controls are in place, and only
            // when a window was first created above.
            if (unset) ResetZoom();
        }

        private void ShowOverlay()
        {
            if (!RequirePaid("Overlay")) return;
            views.SelectedIndex = 0;
            ApplyOverlayWindows();
            UpdateExportScopeControl();
        }

        /// <summary>
        /// While a comparison exists, the main graphs draw each log over its own comparison window,
        /// so overlay and side by side show the same stretches.
        /// </summary>
        private void ApplyOverlayWindows()
        {
            // Both windows must exist. Until the first ShowCsvComparison fills them they are NaN,
            // and the main graphs keep their own view.
            if (!comparisonReady || log == null || log.ComparisonPairs == null || double.IsNaN(comparisonStarts[0]) || double.IsNaN(comparisonStarts[1])) return;
            bool previous = syncingView;
            syncingView = true;
            try
            {
                foreach (GraphView graph in graphs)
                    graph.SetSourceWindows(comparisonStarts[0], comparisonEnds[0], comparisonStarts[1], comparisonEnds[1]);
            }
            finally { syncingView = previous; }
        }

        /// <summary>
        /// The comparison follows the log: gone without a second log, rebuilt with the new
        /// combined log while it exists.
        /// </summary>
        private void UpdateComparison()
        {
            // If the tab was never built there is nothing to remove or refresh.
            if (comparisonPage == null) return;
            if (log == null || log.ComparisonPairs == null)
            {
                comparisonReady = false;
                // The selection moves off the page before the page is removed, so it lands on the
                // first tab.
                if (views.SelectedTab == comparisonPage) views.SelectedIndex = 0;
                views.TabPages.Remove(comparisonPage);
                UpdateExportScopeControl();
            }
            else if (views.TabPages.Contains(comparisonPage)) ShowCsvComparison(true);
        }

        /// <summary>
        /// The panels start on matched channels of both logs, one pair a panel: Combine's pairs in
        /// their order, or for a CSV reference the CSV column and the native column of the same
        /// channel key.
        /// </summary>
        private void SetComparisonChannels(bool replace)
        {
            // Without Combine's pairs, each "CSV reference: X" column is paired with the first
            // "Native candidate:" column whose ChannelKey equals X, ignoring case. References with
            // no match (FindIndex gives -1) are dropped. For example, a reference RPM at column 7
            // and a native column keyed rpm at column 3 give the pair [7, 3].
            var pairs = log.ComparisonPairs ?? log.Columns
                .Select((column, index) => new { column, index })
                .Where(item => item.column.Name.StartsWith("CSV reference: ", StringComparison.Ordinal))
                .Select(item => new[] { item.index, log.Columns.FindIndex(c => !c.Name.StartsWith("CSV reference: ", StringComparison.Ordinal) && c.Name.StartsWith("Native candidate:", StringComparison.Ordinal) &&
                    string.Equals(LogComparison.ChannelKey(c.Name), item.column.Name.Substring("CSV reference: ".Length), StringComparison.OrdinalIgnoreCase)) })
                .Where(pair => pair[1] >= 0).ToList();
            // At most one pair goes to each graph, and extra pairs are ignored. Without replace
            // the pair joins the panel's current channels, and an index already in the set adds
            // nothing.
            for (int panel = 0; panel < Math.Min(graphs.Length, pairs.Count); panel++)
            {
                if (replace) graphChannels[panel].Clear();
                graphChannels[panel].Add(pairs[panel][0]);
                graphChannels[panel].Add(pairs[panel][1]);
            }
        }

        private void AutoAlignPeaks()
        {
            if (!RequirePaid("Auto align") || log == null || nativeTimeline == null || secondLog == null || loading) return;
            GraphView view = graphs[activeGraph];
            // The anchor is the selected row's time. With no selection it is the middle of the
            // active view, so a view from 2 to 8 gives 5.
            double anchor = selectedRow >= 0 ? timeAxis[selectedRow] : (view.ViewStart + view.ViewEnd) / 2.0;
            try
            {
                LogComparison.PeakAlignment alignment = LogComparison.AutoAlign(nativeTimeline, secondLog, primaryShift, secondShift, anchor);
                // This runs before Value is set, because setting a NumericUpDown value outside
                // Minimum and Maximum throws.
                ExpandAlignmentRange(1, alignment.SecondShift);
                alignmentSeconds[1].Value = (decimal)alignment.SecondShift;
                pendingAlignmentNotice = alignment.Description;
                // Any pending timer tick is dropped and the new shift is applied at once.
                alignmentTimer.Stop();
                ApplyAlignment();
            }
            catch (System.IO.InvalidDataException ex) { ConfigurationFeedback(ex.Message); }
        }

        /// <summary>
        /// Creates the dashboard once, with the graphs' line colours, and shows it: in its tab, or
        /// the detached window brought forward.
        /// </summary>
        private void ShowDashboard()
        {
            // Without a licence the dashboard tab is left, so it never stays selected while empty.
            if (!license.IsLicensed)
            {
                PaidNotice("Dashboard");
                if (views.SelectedTab == dashboardPage) views.SelectedIndex = 0;
                return;
            }
            if (dashboard == null)
            {
                // The colour callback reads graphs[0] at call time, so later colour changes reach
                // the dashboard.
                dashboard = new DashboardPanel(channel => graphs[0].GetChannelColor(channel));
                // The sample selector reads whichever graph is active when it is called, not the
                // one active at creation.
                dashboard.SampleSelector = channel => graphs[activeGraph].ChannelCursor(channel);
                dashboardHost.Controls.Add(dashboard);
                // A control has one parent at a time, so adding the panel and button to another
                // container moves them. Detach and dock rely on this.
                dashboardHost.Controls.Add(detachDashboard);
                AppTheme.Apply(detachDashboard);
            }
            UpdateDashboard();
            if (floatingDashboard != null) floatingDashboard.Activate();
            else views.SelectedTab = dashboardPage;
        }

        private void UpdateDashboard()
        {
            if (dashboard == null) return;
            dashboard.SetLog(log);
            // A negative selectedRow passes through and, like a missing log or a row past the end,
            // gives a blank caption.
            int row = log == null || selectedRow >= log.RowCount ? -1 : selectedRow;
            dashboard.UpdateSample(row, graphs[activeGraph].IsCursorPinned, row < 0 ? "" : "X = " + GraphView.FormatTime(timeAxis[row]));
        }

        private void DetachDashboard()
        {
            if (!RequirePaid("Detach dashboard") || dashboard == null) return;
            // Each detach makes a new window, which is dropped when it is docked or closed.
            floatingDashboard = new Form { Name = "FloatingDashboard", Text = "Dashboard | " + AppTheme.ProductName, ClientSize = new Size(900, 560), StartPosition = FormStartPosition.CenterScreen, Font = Font, BackColor = AppTheme.Background };
            floatingDashboard.Controls.Add(dashboard);
            floatingDashboard.Controls.Add(detachDashboard);
            detachDashboard.Text = "Dock dashboard";
            // The panel is moved out while closing, before the window disposes its controls.
            floatingDashboard.FormClosing += delegate { DockDashboard(false); };
            if (views.SelectedTab == dashboardPage) views.SelectedIndex = 0;
            floatingDashboard.Show(this);
        }

        private void DockDashboard(bool close)
        {
            // floatingDashboard is cleared before window.Close(). The FormClosing handler then
            // calls DockDashboard(false), finds null and returns, so the panel is moved only once.
            if (floatingDashboard == null) return;
            Form window = floatingDashboard;
            floatingDashboard = null;
            dashboardHost.Controls.Add(dashboard);
            dashboardHost.Controls.Add(detachDashboard);
            detachDashboard.Text = "Detach dashboard";
            // When called from FormClosing, the window is already closing and the tab selection is
            // left alone.
            if (!close) return;
            window.Close();
            views.SelectedTab = dashboardPage;
        }

        /// <summary>
        /// Opens a generated log, a minute of synthetic samples, as LoadFile opens a file.
        /// </summary>
        private async Task LoadDemoAsync()
        {
            // A demo request while a load runs is ignored.
            if (loading) return;
            await LoadFile("Demo (synthetic) datalog.csv", CsvLog.Parse(DemoDatalog(), "Demo (synthetic) datalog.csv"));
        }

        private static string DemoDatalog()
        {
            var text = new StringBuilder("Time (s),RPM,MAP(mBar),TPS,AF,ECT\n");
            // The loop writes 601 samples at 0.1 s steps, from 0.0 to 60.0 s.
            for (int sample = 0; sample <= 600; sample++)
            {
                // The throttle is a slow sine with a 20 s period, a faster wobble, and a floor of
                // 0. Each use caps it at 100. At t = 0 it is 50, giving RPM 3900, MAP 1100, TPS
                // 50.0, AF 13.10 and ECT 82.0.
                double time = sample / 10.0, throttle = Math.Max(0, 50 + 50 * Math.Sin(time * Math.PI / 10) + 8 * Math.Sin(time * 1.7));
                // Invariant culture keeps '.' as the decimal mark, so the commas stay field
                // separators.
                text.AppendFormat(CultureInfo.InvariantCulture, "{0:0.0},{1:0},{2:0},{3:0.0},{4:0.00},{5:0.0}\n", time,
                    900 + 60 * Math.Min(100, throttle) + 250 * Math.Sin(time * 0.9), 300 + 16 * Math.Min(100, throttle),
                    Math.Min(100, throttle), 14.7 - 3.2 * Math.Min(100, throttle) / 100, 82 + time / 6);
            }
            return text.ToString();
        }
    }
}
