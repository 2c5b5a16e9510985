using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace AutomotiveLogViewer
{
    public sealed partial class MainForm : Form
    {
        private static readonly double[] TimeScaleSeconds = { 1, 2, 5, 10, 20, 30, 60, 120, 300, 600 };

        /// <summary>
        /// Runs the work after the current event. A change raised while a sync, a colour echo or a
        /// rebuild is under way schedules nothing, so linked graphs do not set each other's ranges
        /// forever.
        /// </summary>
        private void Schedule(Action action)
        {
            if (syncingView || syncingColors || updating || IsDisposed || !IsHandleCreated) return;
            BeginInvoke((MethodInvoker)delegate { if (!IsDisposed) action(); });
        }

        private Button MakeButton(string text, Action action)
        {
            var button = new MotorsportButton { Text = text, Height = 28, Width = TextRenderer.MeasureText(text, Font).Width + 26 };
            button.Click += delegate { action(); };
            return button;
        }

        private void ShowHelpTopic(int topic)
        {
            if (helpWindow == null || helpWindow.IsDisposed)
            {
                helpText = new TextBox { Name = "HelpText", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
                helpWindow = new Form { Name = "HelpWindow", ClientSize = new Size(640, 560), StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false, Font = Font };
                helpWindow.Controls.Add(helpText);
                AppTheme.Apply(helpWindow);
            }
            helpWindow.Text = "Help | " + HelpTopics[topic];
            helpText.Text = HelpInstructions[topic];
            helpText.Select(0, 0);
            if (!helpWindow.Visible) helpWindow.Show(this);
            helpWindow.Activate();
        }

        private void SetGraphCount()
        {
            // The active graph stays among the panels shown.
            if (activeGraph >= (int)graphCount.Value) { activeGraph = (int)graphCount.Value - 1; RefreshEditor(); }
            AdjustGraphLayout();
            UpdateExportScopeControl();
        }

        /// <summary>
        /// The panels in use share the plot area equally; the others, and their comparison rows,
        /// collapse to nothing.
        /// </summary>
        private void AdjustGraphLayout()
        {
            int count = (int)graphCount.Value;
            for (int index = 0; index < graphs.Length; index++)
            {
                graphGroups[index].Visible = index < count;
                graphStack.RowStyles[index].Height = index < count ? 100F / count : 0;
                if (comparisonLayout == null) continue;
                comparisonLayout.RowStyles[index].Height = index < count ? 100F / count : 0;
                comparisonGraphs[index * 2].Parent.Visible = comparisonGraphs[index * 2 + 1].Parent.Visible = index < count;
            }
        }

        private void UpdateGraphGroups()
        {
            for (int index = 0; index < graphGroups.Length; index++)
                graphGroups[index].Text = "Graph " + (index + 1) + (index == activeGraph ? "  /  EDITING CHANNELS" : "");
        }

        private void UpdateExportScopeControl()
        {
            exportButton.AccessibleDescription = comparisonPage != null && views.SelectedTab == comparisonPage
                ? "Saves the side-by-side comparison as PNG."
                : "Saves the " + (int)graphCount.Value + " displayed graph panel(s) as PNG.";
        }

        /// <summary>
        /// The sidebar edits the active graph. The SECOND list is shown only with a second log's
        /// columns;
        /// channelIndices maps each list row to its column.
        /// </summary>
        private void RefreshEditor()
        {
            bool previous = updating;
            updating = true;
            try
            {
                channelEditorLabel.Text = "Edit channels for: Graph " + (activeGraph + 1);
                overlay.Checked = graphOverlays[activeGraph];
                for (int side = 0; side < 2; side++)
                {
                    CheckedListBox box = side == 0 ? channels : secondChannels;
                    box.BeginUpdate();
                    box.Items.Clear();
                    channelIndices[side].Clear();
                    if (log != null && (side == 0 || log.PrimaryColumnCount > 0))
                        for (int column = 0; column < log.Columns.Count; column++)
                        {
                            if ((log.PrimaryColumnCount > 0 && column >= log.PrimaryColumnCount ? 1 : 0) != side) continue;
                            channelIndices[side].Add(column);
                            box.Items.Add(log.Columns[column].DisplayName, graphChannels[activeGraph].Contains(column));
                        }
                    box.EndUpdate();
                }
                bool second = log != null && log.PrimaryColumnCount > 0;
                channelLists.RowStyles[1].SizeType = second ? SizeType.Percent : SizeType.Absolute;
                channelLists.RowStyles[1].Height = second ? 100 : 0;
            }
            finally { updating = previous; }
            UpdateGraphGroups();
            UpdateSelection();
        }

        /// <summary>
        /// The list's checks become the active graph's channels for that side.
        /// </summary>
        private void SaveChannels(int side)
        {
            if (log == null) return;
            if (side != 0 && !license.IsLicensed) { PaidNotice("Second-source channels"); RefreshEditor(); return; }
            CheckedListBox box = side == 0 ? channels : secondChannels;
            for (int row = 0; row < box.Items.Count; row++)
                if (box.GetItemChecked(row)) graphChannels[activeGraph].Add(channelIndices[side][row]);
                else graphChannels[activeGraph].Remove(channelIndices[side][row]);
            if (!license.IsLicensed && graphChannels[activeGraph].Count > 4)
            {
                LimitGraphChannels(activeGraph);
                PaidNotice("More than four channels per graph");
                RefreshEditor();
            }
            RefreshComparisonChannels();
        }

        /// <summary>
        /// Index 0-3 is a main graph, 4 and up a comparison graph. Every graph in use shows the
        /// source graph's sample, pinned or preview as there.
        /// </summary>
        private void SelectSample(int index, int row)
        {
            if (log == null) return;
            GraphView source = index < graphs.Length ? graphs[index] : comparisonGraphs[index - graphs.Length];
            foreach (GraphView graph in AllGraphs)
                if (!ReferenceEquals(graph, source)) graph.SetCursorSample(row, source.IsCursorPinned);
            UpdateCursor(row);
        }

        /// <summary>
        /// The colour applies to the channel in every graph in use; syncingColors keeps the
        /// resulting ChannelColorChanged events from echoing back here.
        /// </summary>
        private void AssignGraphColor(int index, int channel, Color color)
        {
            if (syncingColors || log == null) return;
            syncingColors = true;
            try
            {
                foreach (GraphView graph in AllGraphs)
                    if (graph.GetChannelColor(channel) != color) graph.SetChannelColor(channel, color);
            }
            finally { syncingColors = false; }
            UpdateSelection();
            if (dashboard != null) dashboard.RefreshColors();
        }

        private GraphView NavigationGraph
        {
            get { return comparisonReady && views.SelectedTab == comparisonPage ? comparisonGraphs[activeGraph * 2 + navigationSide] : graphs[activeGraph]; }
        }

        private void UpdateNavigation()
        {
            bool dashboardOpen = views.SelectedTab == dashboardPage;
            graphsNavigation.BackColor = dashboardOpen ? AppTheme.Surface : AppTheme.Accent;
            dashboardNavigation.BackColor = dashboardOpen ? AppTheme.Accent : AppTheme.Surface;
        }

        /// <summary>
        /// Each list offers "Sample index" and its log's time-named columns, with the chosen axis
        /// (or the log's own time axis) selected.
        /// </summary>
        private void RefreshXAxisOptions()
        {
            syncingXAxis = true;
            try
            {
                for (int side = 0; side < 2; side++)
                {
                    LogData source = side == 0 ? nativeTimeline : secondLog;
                    xAxisSources[side] = source;
                    xAxisOptions[side].Items.Clear();
                    xAxisOptions[side].Enabled = source != null;
                    if (source == null) continue;
                    string current = selectedXAxis[side] ?? (source.SuggestedTimeColumn < 0 ? "Sample index" : source.Columns[source.SuggestedTimeColumn].Name);
                    xAxisOptions[side].Items.Add("Sample index");
                    foreach (LogColumn column in source.Columns.Where(c => CsvLog.IsTimeName(c.Name)))
                    {
                        xAxisOptions[side].Items.Add(column.DisplayName);
                        if (column.Name == current) xAxisOptions[side].SelectedIndex = xAxisOptions[side].Items.Count - 1;
                    }
                    if (xAxisOptions[side].SelectedIndex < 0) xAxisOptions[side].SelectedIndex = 0;
                }
            }
            finally { syncingXAxis = false; }
        }

        /// <summary>
        /// A chosen axis other than the log's own time maps each sample's shifted time to that
        /// axis' value, which labels the X axis of every graph showing that log.
        /// </summary>
        private void ApplyXAxisChoices()
        {
            if (log == null) return;
            var projections = new GraphView.AxisProjection[2];
            for (int side = 0; side < 2; side++)
            {
                LogData source = xAxisSources[side];
                if (source == null || selectedXAxis[side] == null) continue;
                int column = selectedXAxis[side] == "Sample index" ? -1 : source.Columns.FindIndex(c => c.Name == selectedXAxis[side]);
                if (column == source.SuggestedTimeColumn) continue;
                double shift = side == 0 ? primaryShift : secondShift;
                projections[side] = new GraphView.AxisProjection(source.GetAxis(source.SuggestedTimeColumn).Select(t => t + shift).ToArray(),
                    source.GetAxis(column), column < 0 ? "Sample index (0-based)" : source.Columns[column].DisplayName);
            }
            foreach (GraphView graph in graphs)
            {
                graph.SetSourceAxes(projections[0], projections[1], 0);
                graph.AxisLabel = projections[0] == null ? timeAxisLabel : projections[0].Label;
            }
            for (int index = 0; index < comparisonGraphs.Count; index++)
            {
                comparisonGraphs[index].SetSourceAxes(projections[0], projections[1], index % 2);
                comparisonGraphs[index].AxisLabel = projections[index % 2] == null ? timeAxisLabel : projections[index % 2].Label;
            }
        }

        private double[] SourceTimes(int side)
        {
            LogData source = side == 0 ? nativeTimeline : secondLog;
            return source.GetAxis(source.SuggestedTimeColumn);
        }

        private double SourceStart(int side)
        {
            return SourceTimes(side)[0];
        }

        private double SourceDuration(int side)
        {
            double[] times = SourceTimes(side);
            return times[times.Length - 1] - times[0];
        }

        /// <summary>
        /// Shows that many seconds of the log around the current centre: the linked graphs for a
        /// single view, or that side's column of the comparison.
        /// </summary>
        private void SetSourceTimeSpan(int side, double seconds)
        {
            if (log == null || loading || !(seconds > 0)) return;
            if (!comparisonReady || log.ComparisonPairs == null)
            {
                GraphView graph = graphs[activeGraph];
                double middle = (graph.ViewStart + graph.ViewEnd) / 2.0;
                graph.SetVisibleRange(middle - seconds / 2.0, middle + seconds / 2.0);
                return;
            }
            bool previous = syncingView;
            syncingView = true;
            try
            {
                GraphView anchor = comparisonGraphs[side];
                double center = (anchor.ViewStart + anchor.ViewEnd) / 2.0;
                comparisonStarts[side] = center - seconds / 2.0;
                comparisonEnds[side] = center + seconds / 2.0;
                for (int pair = 0; pair < 4; pair++) comparisonGraphs[pair * 2 + side].RestoreVisibleRange(comparisonStarts[side], comparisonEnds[side]);
            }
            finally { syncingView = previous; }
            ApplyOverlayWindows();
            UpdateStatus();
            UpdateZoomControls();
        }

        /// <summary>
        /// Puts each log's zoom slider, label and time-scale list in step with the span shown.
        /// </summary>
        private void UpdateZoomControls()
        {
            bool comparing = comparisonReady && log != null && log.ComparisonPairs != null;
            syncingZoom = true;
            try
            {
                for (int side = 0; side < 2; side++)
                {
                    bool available = log != null && (side == 0 ? nativeTimeline : secondLog) != null;
                    double duration = available ? SourceDuration(side) : 0;
                    GraphView view = comparing ? comparisonGraphs[side] : graphs[activeGraph];
                    double span = view.ViewEnd - view.ViewStart;
                    double factor = available && span > 0 && duration > span ? duration / span : 1.0;
                    logZoomSliders[side].Enabled = timeScaleOptions[side].Enabled = available && duration > 0;
                    logZoomSliders[side].Value = Math.Max(0, Math.Min(ZoomSliderMaximum, (int)Math.Round(Math.Log(factor) / Math.Log(500) * ZoomSliderMaximum)));
                    logZoomLabels[side].Text = (side == 0 ? "Primary" : "Second") + " zoom " + factor.ToString("0.0", CultureInfo.InvariantCulture) + "x";
                    ComboBox list = timeScaleOptions[side];
                    list.Items.Clear();
                    if (!available || duration <= 0) continue;
                    list.Items.Add(new TimeScaleOption(duration, "Whole log (" + GraphView.FormatTime(duration) + " s)"));
                    foreach (double seconds in TimeScaleSeconds.Where(s => s < duration))
                        list.Items.Add(new TimeScaleOption(seconds, GraphView.FormatTime(seconds) + " s visible"));
                    int match = list.Items.Cast<TimeScaleOption>().ToList().FindIndex(o => Math.Abs(o.Seconds - Math.Min(span, duration)) < 0.005);
                    if (match < 0) { list.Items.Insert(0, new TimeScaleOption(span, GraphView.FormatTime(span) + " s visible (current)")); match = 0; }
                    list.SelectedIndex = match;
                }
            }
            finally { syncingZoom = false; }
        }

        /// <summary>
        /// With one log, the primary shift moves its time and the graphs show the shifted log.
        /// With a second log, both logs are combined again with the shifts from the boxes, and an
        /// open comparison takes the windows that ResetZoom gives for those shifts.
        /// </summary>
        private async void ApplyAlignment()
        {
            if (log == null || nativeTimeline == null) return;
            if (applyingAlignment || loading) { if (applyingAlignment) alignmentTimer.Start(); return; }
            double primary = (double)alignmentSeconds[0].Value, second = (double)alignmentSeconds[1].Value;
            applyingAlignment = loading = true;
            try
            {
                if (secondLog == null)
                {
                    LogData shifted = primary == 0 ? nativeTimeline : ShiftSingleLog(nativeTimeline, primary);
                    ApplyLog(shifted, true);
                    primaryShift = primary;
                    ApplyXAxisChoices();
                    status.Text = "Primary log time shifted by " + primary.ToString("0.00", CultureInfo.InvariantCulture) + " s. The file is unchanged; Unalign returns it to zero.";
                    return;
                }
                LogData timeline = nativeTimeline, reference = secondLog;
                LogData combined = await System.Threading.Tasks.Task.Run(() => LogComparison.Combine(timeline, reference, primary, second));
                if (IsDisposed) return;
                primaryShift = primary;
                secondShift = second;
                ApplyLog(combined, true);
                ApplyXAxisChoices();
                if (pendingAlignmentNotice != null) ConfigurationFeedback(pendingAlignmentNotice);
            }
            catch (System.IO.InvalidDataException ex)
            {
                ConfigurationFeedback("Alignment not applied; the previous shifts remain. " + ex.Message);
            }
            finally
            {
                pendingAlignmentNotice = null;
                applyingAlignment = loading = false;
                if (!IsDisposed) { RefreshAlignment(); UpdateReferenceButtons(); if (comparisonReady && secondLog != null) ResetZoom(); }
            }
        }

        /// <summary>
        /// The channel each panel starts with on a native timeline, in the order of Combine's
        /// preferred pairs. An empty prefix when the log lacks that candidate.
        /// </summary>
        private string NativeComparisonPrefix(int graphIndex)
        {
            string[] prefixes = { NativeLogInspector.TurboPressurePrefix, NativeLogInspector.TpsPrefix, NativeLogInspector.KnockControlPrefix, "Native candidate: MAF frequency (Hz) " };
            string prefix = prefixes[graphIndex % prefixes.Length];
            return log.Columns.Any(c => c.Name.StartsWith(prefix, StringComparison.Ordinal)) ? prefix : "";
        }

        /// <summary>
        /// Mono's DrawToBitmap paints a control without its children, so each visible control is
        /// drawn into its own bitmap and placed at its offset.
        /// </summary>
        private static void DrawControlTree(Control control, Graphics target, Point offset)
        {
            using (Bitmap own = new Bitmap(Math.Max(1, control.Width), Math.Max(1, control.Height)))
            {
                control.DrawToBitmap(own, new Rectangle(Point.Empty, own.Size));
                target.DrawImage(own, offset);
            }
            foreach (Control child in control.Controls.Cast<Control>().Reverse())
                if (child.Visible) DrawControlTree(child, target, new Point(offset.X + child.Left, offset.Y + child.Top));
        }
    }
}
