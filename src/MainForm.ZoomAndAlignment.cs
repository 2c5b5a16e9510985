/*
 * Keeps the viewer's time windows, zoom and log alignment consistent across its graphs, and builds
 * the panel of controls that drives them. In comparison mode the eight comparison graphs form four
 * pairs indexed pair * 2 + side, and every range change copies the new start and end of one side
 * to all four graphs of that side, with comparisonStarts and comparisonEnds holding the current
 * window. Writes that come from code set syncingView, syncingAlignment or syncingZoom first, so
 * the change handlers that the writes trigger return early instead of starting another round of
 * updates. Without a second log, zoom and sync act on the single graphs directly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace AutomotiveLogViewer {
    public sealed partial class MainForm : Form {
        /// <summary>
        /// Restores the default window. In comparison mode it can align both sides on one shared
        /// time range or give each side its own full length.
        /// </summary>
        private void ResetZoom() {
            if (loading || log == null) return;
            // With no comparison view built, only the navigation graph is reset, and the other
            // graphs take their range from it.
            if (!comparisonReady || log.ComparisonPairs == null) { NavigationGraph.ResetView(); return; }
            // The previous flag value is saved and restored in the finally block, so a call made
            // during another synchronised update leaves that update's guard in place.
            bool previous = syncingView; syncingView = true;
            // When either shift is nonzero, both sides get the union of the shifted spans. For
            // example, source 0 at 0 s lasting 100 s and source 1 at 10 s lasting 50 s with a 5 s
            // shift give min(0, 15) = 0 to max(100, 65) = 100 on both sides. With no shift, each
            // side shows exactly its own start to start plus duration.
            try { bool synced = primaryShift != 0.0 || secondShift != 0.0; double start = Math.Min(SourceStart(0) + primaryShift, SourceStart(1) + secondShift); double end = Math.Max(SourceStart(0) + primaryShift + SourceDuration(0), SourceStart(1) + secondShift + SourceDuration(1)); for (int side = 0; side < 2; side++) { comparisonStarts[side] = synced ? start : SourceStart(side); comparisonEnds[side] = synced ? end : comparisonStarts[side] + SourceDuration(side); for (int pair = 0; pair < 4; pair++) comparisonGraphs[pair * 2 + side].RestoreVisibleRange(comparisonStarts[side], comparisonEnds[side]); } } finally { syncingView = previous; }
            ApplyOverlayWindows(); UpdateStatus(); UpdateZoomControls(); }
        /// <summary>
        /// A factor above 1 widens the window, so 1.25 shows 25% more time.
        /// </summary>
        private void ZoomOutBoth(GraphView source) { ZoomBoth(source, 1.25); }
        /// <summary>
        /// Each side zooms about the centre of its first graph. Zooming out is capped at the source
        /// duration, so a 90 s span of a 100 s log becomes min(max(100, 90), 112.5) = 100. A span
        /// already at or beyond the duration stays the same size. Zooming in has no cap.
        /// </summary>
        private void ZoomBoth(GraphView source, double factor) { if (log == null || loading) return; if (!comparisonReady || log.ComparisonPairs == null) { source.Zoom(factor); return; } bool previous = syncingView; syncingView = true; try { for (int side = 0; side < 2; side++) { var anchor = comparisonGraphs[side]; double span = anchor.ViewEnd - anchor.ViewStart; double target = factor > 1.0 ? Math.Min(Math.Max(SourceDuration(side), span), span * factor) : span * factor; double center = (anchor.ViewStart + anchor.ViewEnd) / 2.0; comparisonStarts[side] = center - target / 2.0; comparisonEnds[side] = center + target / 2.0; for (int pair = 0; pair < 4; pair++) comparisonGraphs[pair * 2 + side].RestoreVisibleRange(comparisonStarts[side], comparisonEnds[side]); } } finally { syncingView = previous; } ApplyOverlayWindows(); UpdateStatus(); UpdateZoomControls(); }
        /// <summary>
        /// left and right are fractions of the graph's width. Each side converts them through its
        /// own first graph, so the same highlighted strip selects different times on each side.
        /// </summary>
        private void ZoomHighlighted(GraphView source, double left, double right) { if (log == null || loading) return; if (!comparisonReady || log.ComparisonPairs == null) { source.SetVisibleRange(source.TimeAtFraction(left), source.TimeAtFraction(right)); return; } bool previous = syncingView; syncingView = true; try { for (int side = 0; side < 2; side++) { var anchor = comparisonGraphs[side]; comparisonStarts[side] = anchor.TimeAtFraction(left); comparisonEnds[side] = anchor.TimeAtFraction(right); for (int pair = 0; pair < 4; pair++) comparisonGraphs[pair * 2 + side].RestoreVisibleRange(comparisonStarts[side], comparisonEnds[side]); } } finally { syncingView = previous; } ApplyOverlayWindows(); UpdateStatus(); UpdateZoomControls(); }
        /// <summary>
        /// Guards against re-entry while a synchronised update is running. In comparison mode a
        /// graph outside the comparison set only passes its range to the first comparison graph.
        /// Otherwise the change stays on the side of the graph that moved, and that side becomes
        /// the navigation side. The finally block can set the flag to false because the early
        /// return guarantees it was false on entry.
        /// </summary>
        private void SynchronizeView(GraphView source) { if (updating || syncingView || log == null) return; int anchor = comparisonGraphs.IndexOf(source); bool comparing = log.ComparisonPairs != null && comparisonReady; if (comparing && anchor < 0) { comparisonGraphs[0].SetVisibleRange(source.ViewStart, source.ViewEnd); return; } syncingView = true; try { if (comparing) { int side = anchor % 2; navigationSide = side; comparisonStarts[side] = source.ViewStart; comparisonEnds[side] = source.ViewEnd; for (int pair = 0; pair < 4; pair++) if (!ReferenceEquals(comparisonGraphs[pair * 2 + side], source)) comparisonGraphs[pair * 2 + side].RestoreVisibleRange(source.ViewStart, source.ViewEnd); } else foreach (GraphView graph in AllGraphs) if (!ReferenceEquals(graph, source)) graph.SetVisibleRange(source.ViewStart, source.ViewEnd); } finally { syncingView = false; } if (comparing) ApplyOverlayWindows(); UpdateStatus(); UpdateZoomControls(); }
        /// <summary>
        /// Two fixed columns split 65/35 of the width. Sorting is disabled so rows keep their
        /// channel order.
        /// </summary>
        private void ConfigureValues() { values.Dock = DockStyle.Fill; values.ReadOnly = true; values.AllowUserToAddRows = false; values.AllowUserToDeleteRows = false; values.AllowUserToResizeRows = false; values.RowHeadersVisible = false; values.BackgroundColor = Color.White; values.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; values.SelectionMode = DataGridViewSelectionMode.FullRowSelect; values.Columns.Add("channel", "Channel"); values.Columns.Add("value", "Value"); values.Columns[0].FillWeight = 65f; values.Columns[1].FillWeight = 35f; foreach (DataGridViewColumn column in values.Columns) column.SortMode = DataGridViewColumnSortMode.NotSortable; }
        /// <summary>
        /// The layout has 8 columns and 3 rows. Row 0 holds the two X-axis choosers, and rows 1 and
        /// 2 hold one side each: shift, zoom and time scale, plus the buttons in columns 6 and 7.
        /// </summary>
        private void BuildAlignmentControls() {
            alignmentPanel.ColumnCount = 8; alignmentPanel.RowCount = 3; alignmentPanel.Margin = Padding.Empty;
            alignmentPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110f)); alignmentPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55f)); alignmentPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 95f)); alignmentPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120f)); alignmentPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45f)); alignmentPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 125f)); alignmentPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140f)); alignmentPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100f));
            alignmentPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 33f)); alignmentPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 33f)); alignmentPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 34f));
            for (int side = 0; side < 2; side++) {
                // A for loop shares one variable across all iterations. Without this per-iteration
                // copy, every handler would read side after the loop ended, which is 2, and index
                // past the two-element arrays.
                int index = side;
                // The shift slider counts hundredths of a second, so a slider value of 150 equals
                // a shift of 1.50 s. Its range and the spinner's ±30 s are made to match later by
                // RefreshAlignment.
                alignmentSliders[side] = new TrackBar { Name = side == 0 ? "PrimaryShiftSlider" : "SecondShiftSlider", Minimum = -ZoomSliderMaximum, Maximum = ZoomSliderMaximum, TickFrequency = 1000, SmallChange = 1, LargeChange = 100, Dock = DockStyle.Fill, AutoSize = false, TickStyle = TickStyle.None, Margin = Padding.Empty }; alignmentSeconds[side] = new NumericUpDown { Name = side == 0 ? "PrimaryShiftSeconds" : "SecondShiftSeconds", Minimum = -30M, Maximum = 30M, DecimalPlaces = 2, Increment = 0.01M, Dock = DockStyle.Fill };
                // Losing focus ends any held-key repeat on this slider. The spinner handler sets
                // syncingAlignment while it writes the slider, so the slider's handler does not
                // write back. The (int) cast is exact at two decimal places. The alignment timer
                // is started only if it is not already running.
                alignmentSliders[side].LostFocus += delegate { if (ReferenceEquals(heldAlignmentSlider, alignmentSliders[index])) StopAlignmentKey(); }; alignmentSliders[side].ValueChanged += delegate { if (!syncingAlignment) alignmentSeconds[index].Value = alignmentSliders[index].Value / 100M; }; alignmentSeconds[side].ValueChanged += delegate { if (!syncingAlignment) { syncingAlignment = true; alignmentSliders[index].Value = (int)(alignmentSeconds[index].Value * 100M); syncingAlignment = false; if (!alignmentTimer.Enabled) alignmentTimer.Start(); } };
                alignmentPanel.Controls.Add(new Label { Text = side == 0 ? "Primary shift (s)" : "Second shift (s)", Dock = DockStyle.Fill, Padding = new Padding(0, 5, 0, 0) }, 0, side + 1); alignmentPanel.Controls.Add(alignmentSliders[side], 1, side + 1); alignmentPanel.Controls.Add(alignmentSeconds[side], 2, side + 1);
                logZoomLabels[side] = new Label { Text = side == 0 ? "Primary zoom 1.0x" : "Second zoom 1.0x", Dock = DockStyle.Fill, Padding = new Padding(0, 5, 0, 0) };
                logZoomSliders[side] = new TrackBar { Name = side == 0 ? "PrimaryZoomSlider" : "SecondZoomSlider", Minimum = 0, Maximum = ZoomSliderMaximum, SmallChange = 1, LargeChange = 100, Dock = DockStyle.Fill, AutoSize = false, TickStyle = TickStyle.None, Margin = Padding.Empty, Enabled = false };
                // With one log the span is always applied to side 0. With a second log and no
                // comparison view yet, the view is built first and the user's selected tab is put
                // back. Span equals duration divided by ZoomFactor of the slider position.
                logZoomSliders[side].ValueChanged += delegate { if (syncingZoom || !logZoomSliders[index].Enabled) return; int position = logZoomSliders[index].Value; if (secondLog == null) { SetSourceTimeSpan(0, SourceDuration(0) / ZoomFactor(position)); return; } TabPage returnTab; if (!comparisonReady) { returnTab = views.SelectedTab; ShowCsvComparison(false); views.SelectedTab = returnTab; } double span = SourceDuration(index) / ZoomFactor(position); SetSourceTimeSpan(index, span); }; alignmentPanel.Controls.Add(logZoomLabels[side], 3, side + 1); alignmentPanel.Controls.Add(logZoomSliders[side], 4, side + 1);
                // Changes are ignored while a second log is loaded but its comparison view is not
                // ready. The chosen option gives the visible width in seconds directly.
                timeScaleOptions[side] = new ComboBox { Name = side == 0 ? "PrimaryTimeScale" : "SecondTimeScale", AccessibleName = side == 0 ? "Primary time scale (seconds visible)" : "Second time scale (seconds visible)", DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, DropDownWidth = 190, Enabled = false }; timeScaleOptions[side].SelectedIndexChanged += delegate { if (syncingZoom || !timeScaleOptions[index].Enabled || secondLog != null && !comparisonReady) return; TimeScaleOption option = (TimeScaleOption)timeScaleOptions[index].SelectedItem; if (option != null) SetSourceTimeSpan(index, option.Seconds); }; alignmentPanel.Controls.Add(timeScaleOptions[side], 5, side + 1);
                xAxisOptions[side] = new ComboBox { Name = side == 0 ? "PrimaryXAxis" : "SecondXAxis", AccessibleName = side == 0 ? "Primary X axis" : "Second X axis", DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
                // Side 0 reads its columns from nativeTimeline, not from the currently applied
                // log. A display name matches only a time-named column. GetAxis is called only to
                // check the axis, and a failure reports the error and rebuilds the choices instead
                // of applying them. The stored choice is the column's Name, not its DisplayName.
                xAxisOptions[side].SelectedIndexChanged += delegate { if (syncingXAxis || !xAxisOptions[index].Enabled) return; LogData source = index == 0 ? nativeTimeline : secondLog; string choice = (string)xAxisOptions[index].SelectedItem; int selected = choice == "Sample index" ? -1 : source.Columns.FindIndex(delegate(LogColumn column) { return CsvLog.IsTimeName(column.Name) && column.DisplayName == choice; }); if (choice != "Sample index" && selected < 0) { ImportError(new InvalidDataException("The selected time channel is unavailable.")); RefreshXAxisOptions(); return; } try { source.GetAxis(selected); } catch (InvalidDataException error) { ImportError(error); RefreshXAxisOptions(); return; } selectedXAxis[index] = selected < 0 ? "Sample index" : source.Columns[selected].Name; ApplyXAxisChoices(); };
                // The primary chooser goes in columns 1–2 and the second in columns 4–5 of row 0.
                int labelColumn = side == 0 ? 0 : 3, controlColumn = side == 0 ? 1 : 4; alignmentPanel.Controls.Add(new Label { Text = side == 0 ? "Primary X axis" : "Second X axis", Dock = DockStyle.Fill, Padding = new Padding(0, 5, 0, 0) }, labelColumn, 0); alignmentPanel.Controls.Add(xAxisOptions[side], controlColumn, 0); alignmentPanel.SetColumnSpan(xAxisOptions[side], 2);
            }
            // Zeroing both spinners goes through their change handlers, which update the sliders
            // and start the alignment timer.
            Button reset = new Button { Name = "ResetAlignment", Text = "Unalign", Dock = DockStyle.Fill, Margin = new Padding(2) }; reset.Click += delegate { alignmentSeconds[0].Value = alignmentSeconds[1].Value = 0; }; alignmentPanel.Controls.Add(reset, 6, 1);
            Button auto = new Button { Name = "AutoAlignPeaks", Text = "Auto align", Dock = DockStyle.Fill, Margin = new Padding(2) }; auto.Click += delegate { AutoAlignPeaks(); }; alignmentPanel.Controls.Add(auto, 6, 2);
            // Called last so that it widens the slider and spinner ranges to fit the current
            // shifts before the panel is used.
            resetLogZoom.Click += delegate { ResetZoom(); }; alignmentPanel.Controls.Add(resetLogZoom, 7, 1); alignmentPanel.SetRowSpan(resetLogZoom, 2); RefreshAlignment();
        }
        /// <summary>
        /// The ranges are widened before values are written, because a TrackBar or NumericUpDown
        /// throws if given a value outside its range. The flag stops the handlers from echoing
        /// values or starting the timer.
        /// </summary>
        private void RefreshAlignment() { syncingAlignment = true; try { ExpandAlignmentRange(0, primaryShift); ExpandAlignmentRange(1, secondShift); alignmentSeconds[0].Value = (decimal)primaryShift; alignmentSeconds[1].Value = (decimal)secondShift; alignmentSliders[0].Value = (int)Math.Round(primaryShift * 100.0); alignmentSliders[1].Value = (int)Math.Round(secondShift * 100.0); } finally { syncingAlignment = false; } }
        /// <summary>
        /// Ranges only ever grow. A shift of -45.678 s gives ceil(4567.8) = 4568 hundredths, so the
        /// limit is max(ZoomSliderMaximum, 4568). NaN, infinite or oversized shifts are rejected
        /// before the int cast. The spinner mirrors the slider's range in seconds.
        /// </summary>
        private void ExpandAlignmentRange(int side, double shift) { double hundredths = Math.Ceiling(Math.Abs(shift) * 100.0); if (double.IsNaN(hundredths) || double.IsInfinity(hundredths) || hundredths > int.MaxValue - 1) throw new InvalidDataException("The calculated shift exceeds the desktop control's supported range."); int limit = Math.Max(ZoomSliderMaximum, (int)hundredths); alignmentSliders[side].Minimum = Math.Min(alignmentSliders[side].Minimum, -limit); alignmentSliders[side].Maximum = Math.Max(alignmentSliders[side].Maximum, limit); alignmentSeconds[side].Minimum = alignmentSliders[side].Minimum / 100M; alignmentSeconds[side].Maximum = alignmentSliders[side].Maximum / 100M; }
        private void StopAlignmentKey() { alignmentKeyTimer.Stop(); heldAlignmentSlider = null; heldAlignmentKey = Keys.None; }
        /// <summary>
        /// Each repeat step moves 2 hundredths (0.02 s): right increases, any other key decreases,
        /// and the result is clamped to the slider's range. The repeat stops once the slider is
        /// gone, unfocused or disabled.
        /// </summary>
        private void AdvanceHeldAlignment() { if (heldAlignmentSlider == null || !heldAlignmentSlider.Focused || !heldAlignmentSlider.Enabled) { StopAlignmentKey(); return; } heldAlignmentSlider.Value = Math.Max(heldAlignmentSlider.Minimum, Math.Min(heldAlignmentSlider.Maximum, heldAlignmentSlider.Value + (heldAlignmentKey == Keys.Right ? 2 : -2))); }
        /// <summary>
        /// Returns a new LogData and leaves the source unchanged. Only time-named columns move,
        /// with the seconds shift converted to each column's unit. For example, 2 s on a column
        /// whose unit is 0.001 s adds 2000. Minimum and Maximum move by the same offset, and other
        /// columns are copied as they are.
        /// </summary>
        private static LogData ShiftSingleLog(LogData source, double shift) { if (source.SuggestedTimeColumn < 0) throw new InvalidDataException("A single-log time shift requires a valid time channel."); var columns = source.Columns.Select(delegate(LogColumn column) { double offset = CsvLog.IsTimeName(column.Name) ? shift / CsvLog.TimeUnitSeconds(column.Name) : 0.0; return new LogColumn { Name = column.Name, Values = column.Values.Select(delegate(double value) { return value + offset; }).ToArray(), Minimum = column.Minimum + offset, Maximum = column.Maximum + offset, IsClock = column.IsClock, UseFixedDisplayRange = column.UseFixedDisplayRange, IsKtunerNative = column.IsKtunerNative, IsHondataFpdl = column.IsHondataFpdl, DisplayQualifier = column.DisplayQualifier }; }).ToList(); return new LogData { FileName = source.FileName, Columns = columns, RowCount = source.RowCount, Warnings = new List<string>(source.Warnings), Delimiter = source.Delimiter, SuggestedTimeColumn = source.SuggestedTimeColumn, IsNativeTimeline = source.IsNativeTimeline }; }
        /// <summary>
        /// The alignment row is 0 with no log, 64 for one log (row 0 collapsed, two rows of 32) and
        /// 96 for two logs. The primary X-axis chooser moves between the single-log host and the
        /// panel only when it is not already there. Rows 1–2 are enabled only with a second log,
        /// and then the primary shift controls and Unalign are enabled again on their own
        /// conditions. This order matters, because the loop would otherwise disable them for a
        /// single log.
        /// </summary>
        private void UpdateReferenceButtons() { referenceButton.Enabled = license.IsLicensed && !loading && log != null; removeReferenceButton.Enabled = license.IsLicensed && !loading && log != null && log.ReferenceFileName != null; compareButton.Enabled = license.IsLicensed && !loading && log != null && log.ReferenceFileName != null; overlayButton.Enabled = license.IsLicensed && !loading && log != null; alignmentPanel.Visible = log != null; alignmentRow.Height = log == null ? 0 : (secondLog != null ? 96 : 64); singleAxisHost.Visible = secondLog == null; ((TableLayoutPanel)singleAxisHost.Parent).RowStyles[5].Height = secondLog == null ? 38 : 0; if (secondLog == null && !ReferenceEquals(xAxisOptions[0].Parent, singleAxisHost)) { xAxisOptions[0].Dock = DockStyle.None; xAxisOptions[0].Width = 140; singleAxisHost.Controls.Add(xAxisOptions[0]); } else if (secondLog != null && !ReferenceEquals(xAxisOptions[0].Parent, alignmentPanel)) { xAxisOptions[0].Dock = DockStyle.Fill; alignmentPanel.Controls.Add(xAxisOptions[0], 1, 0); alignmentPanel.SetColumnSpan(xAxisOptions[0], 2); } alignmentPanel.Enabled = !loading || applyingAlignment; for (int row = 0; row < 3; row++) { alignmentPanel.RowStyles[row].SizeType = SizeType.Absolute; alignmentPanel.RowStyles[row].Height = row == 0 && secondLog == null ? 0 : 32; } foreach (Control control in alignmentPanel.Controls) if (alignmentPanel.GetRow(control) > 0) { control.Enabled = secondLog != null; control.Visible = true; } alignmentSliders[0].Enabled = alignmentSeconds[0].Enabled = log != null && nativeTimeline != null && nativeTimeline.SuggestedTimeColumn >= 0; foreach (Control control in alignmentPanel.Controls) if (control.Name == "ResetAlignment") control.Enabled = log != null; UpdateZoomControls(); RefreshXAxisOptions(); }
        /// <summary>
        /// The primary log can be restored only from nativeTimeline. The remembered configuration
        /// loses the second source, the comparison panels and every dashboard or panel channel with
        /// the "Second log: " prefix. The held-key repeat and the alignment timer are stopped
        /// before the primary log is reapplied, and both shifts are then zeroed and shown in the
        /// controls.
        /// </summary>
        private void RemoveCsvReference() { if (!RequirePaid("Removing a second source")) return; if (loading || log == null || log.ReferenceFileName == null) return; if (nativeTimeline == null) { ImportError(new InvalidDataException("The original primary log is unavailable. Reopen it before removing the second log.")); return; } retainedCsvReference = null; secondLog = null; sourcePaths[1] = null; if (rememberedConfiguration != null) { rememberedConfiguration.Sources[1] = new SourceConfiguration(); rememberedConfiguration.ComparisonPanels = null; if (rememberedConfiguration.Dashboard != null) rememberedConfiguration.Dashboard = rememberedConfiguration.Dashboard.Where(delegate(string name) { return !name.StartsWith("Second log: ", StringComparison.Ordinal); }).ToArray(); foreach (var panel in rememberedConfiguration.Panels) panel.Channels = panel.Channels.Where(delegate(ChannelConfiguration channel) { return !channel.Name.StartsWith("Second log: ", StringComparison.Ordinal); }).ToArray(); } StopAlignmentKey(); alignmentTimer.Stop(); if (views.SelectedTab == comparisonPage) views.SelectedIndex = 0; ApplyLog(nativeTimeline, true); primaryShift = secondShift = 0.0; RefreshAlignment(); UpdateReferenceButtons(); status.Text = "Second log removed. Primary log remains open; neither input file was changed."; }
    }
}
