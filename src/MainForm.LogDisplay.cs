/*
 * Installs an imported log into the main form's graphs and keeps the channel grid, cursor readout,
 * summary, status bar and time scrollbar in step with it. ApplyLog is the entry point: it
 * optionally captures the current view, cursor, channel names and manual scales, swaps in the new
 * log, picks default channels, and pushes the log, axis and channels to every graph before
 * refreshing the editor, comparison, dashboard and text. Selection changes then go through
 * SetSourceChannels and UpdateSelection to UpdateCursor, which fills the values grid in sorted
 * channel order. The shared updating flag makes SelectGraph and UpdateSelection return early while
 * channel sets are being rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace AutomotiveLogViewer {
    public sealed partial class MainForm : Form {
        /// <summary>
        /// Replaces the current log with imported and rebuilds all graph state. When
        /// preserveNativeSelection is true, manual Y scales, per-graph channel names, the visible X
        /// range, the cursor time and its pin state are captured from the old log and reapplied
        /// afterwards. Otherwise comparison start and end marks become NaN and the cursor is
        /// cleared to -1. An unlicensed session gets the exception before any state changes.
        /// </summary>
        void ApplyLog(LogData imported, bool preserveNativeSelection = false) {
            if (!license.IsLicensed && (imported.ReferenceFileName != null || imported.ComparisonPairs != null || imported.PrimaryColumnCount > 0)) {
                throw new System.IO.InvalidDataException("Free version cannot import a combined or reference-assisted source.");
            }
            // Scales are keyed by column name, not index, so they can be matched against the new
            // log's column layout near the end of this method.
            Dictionary<GraphView, Dictionary<string, GraphView.ScaleRange>> nativeScales =
                new Dictionary<GraphView, Dictionary<string, GraphView.ScaleRange>>();
            if (preserveNativeSelection && log != null) {
                foreach (GraphView graph in AllGraphs) {
                    Dictionary<string, GraphView.ScaleRange> scale = new Dictionary<string, GraphView.ScaleRange>(StringComparer.Ordinal);
                    for (int column = 0; column < log.Columns.Count; column++) {
                        GraphView.ScaleRange manual;
                        if (graph.TryGetManualScale(column, out manual)) scale[log.Columns[column].Name] = manual;
                    }
                    nativeScales[graph] = scale;
                }
            }
            if (!preserveNativeSelection) {
                for (int side = 0; side < 2; side++) comparisonStarts[side] = comparisonEnds[side] = double.NaN;
            }
            // Channel selection is captured as names per graph for the same reason; it is mapped
            // back onto the new columns after defaults are chosen.
            string[][] nativeSelection = preserveNativeSelection
                ? graphChannels.Select(selected => selected.Select(c => log.Columns[c].Name).ToArray()).ToArray() : null;
            double viewStart = graphs[activeGraph].ViewStart;
            double viewEnd = graphs[activeGraph].ViewEnd;
            int oldRow = selectedRow;
            // oldTime comes from the old axis and is looked up in the new axis once timeAxis is
            // replaced.
            double oldTime = oldRow >= 0 ? timeAxis[oldRow] : 0.0;
            if (preserveNativeSelection && log.ComparisonPairs != null && imported.ComparisonPairs == null) {
                // The comparison view shows times shifted by the primary alignment.
                // Undo that shift so the new log keeps its own time base.
                double shift = -primaryShift;
                viewStart += shift; viewEnd += shift; oldTime += shift;
            }
            bool manualCursor = graphs[activeGraph].IsCursorPinned;
            comparisonReady = false;
            // updating is set before the channel sets are cleared so selection handlers return
            // early during the rebuild; it is cleared only after every graph has been reloaded.
            log = imported; updating = true;
            foreach (HashSet<int> selected in graphChannels) selected.Clear();
            // Graph 0 defaults to the first four columns other than the suggested time column;
            // with the time at column 0 and ten columns it gets {1, 2, 3, 4}.
            for (int i = 0; i < log.Columns.Count; i++) if (i != log.SuggestedTimeColumn && graphChannels[0].Count < 4) graphChannels[0].Add(i);
            int[] numeric = Enumerable.Range(0, log.Columns.Count).Where(i => i != log.SuggestedTimeColumn).ToArray();
            // Each further graph g gets one channel, numeric[g] clamped to the last non-time
            // column; with numeric = {1, 2, 3} and five graphs, graphs 1 to 4 get 2, 3, 3 and 3.
            for (int g = 1; g < graphs.Length; g++) if (numeric.Length > 0) graphChannels[g].Add(numeric[Math.Min(g, numeric.Length - 1)]);
            if (log.ReferenceFileName != null) SetComparisonChannels(true);
            else if (log.IsNativeTimeline) {
                // For a native timeline, a graph whose prefix starts with "Native candidate:" has
                // its default replaced by the first column whose name begins with that prefix.
                for (int graphIndex = 0; graphIndex < graphs.Length; graphIndex++) {
                    string prefix = NativeComparisonPrefix(graphIndex);
                    if (!prefix.StartsWith("Native candidate:", StringComparison.Ordinal)) continue;
                    int candidate = log.Columns.FindIndex(c => c.Name.StartsWith(prefix, StringComparison.Ordinal));
                    graphChannels[graphIndex].Clear(); graphChannels[graphIndex].Add(candidate);
                }
            }
            timeAxis = log.GetAxis(log.SuggestedTimeColumn);
            if (preserveNativeSelection && oldRow >= 0) {
                // BinarySearch returns the complement of the insertion point when the exact time
                // is absent, so the cursor lands on the next later sample, clamped to the last
                // one. With axis {0, 1, 2}, time 1.5 gives row 2 and time 5 gives 3, clamped to 2.
                // This relies on an ascending axis.
                int found = Array.BinarySearch(timeAxis, oldTime);
                oldRow = found >= 0 ? found : Math.Min(~found, timeAxis.Length - 1);
            }
            // Saved names replace the defaults; a name missing from the new log is dropped, so a
            // graph can end up with fewer channels or none.
            if (nativeSelection != null) {
                for (int graph = 0; graph < graphs.Length; graph++) {
                    graphChannels[graph].Clear();
                    for (int c = 0; c < log.Columns.Count; c++) if (nativeSelection[graph].Contains(log.Columns[c].Name)) graphChannels[graph].Add(c);
                }
            }
            LogColumn axis = log.SuggestedTimeColumn < 0 ? null : log.Columns[log.SuggestedTimeColumn];
            // Without a time column the axis is the sample index. "(seconds)" is appended when the
            // column is a clock or its name maps to a unit factor other than 1.0, matching the
            // conversion described in the import notices.
            timeAxisLabel = axis == null ? "Sample index (0-based)" : axis.DisplayName + (axis.IsClock || CsvLog.TimeUnitSeconds(axis.Name) != 1.0 ? " (seconds)" : "");
            for (int g = 0; g < graphs.Length; g++) {
                graphs[g].AxisLabel = timeAxisLabel;
                LimitGraphChannels(g);
                // Unlicensed sessions give graphs at index 2 and above no log and no axis.
                graphs[g].SetLog(!license.IsLicensed && g >= 2 ? null : log, !license.IsLicensed && g >= 2 ? null : timeAxis);
                graphs[g].SetChannels(graphChannels[g].OrderBy(c => c), graphOverlays[g]);
            }
            // Range and cursor are restored only after SetLog and SetChannels have run for every
            // graph.
            if (preserveNativeSelection) foreach (GraphView graph in AllGraphs) {
                graph.SetVisibleRange(viewStart, viewEnd);
                graph.SetCursorSample(oldRow, manualCursor);
            }
            selectedRow = preserveNativeSelection ? oldRow : -1;
            updating = false; RefreshEditor();
            compareButton.Enabled = license.IsLicensed && log.ReferenceFileName != null;
            overlayButton.Enabled = license.IsLicensed;
            UpdateComparison();
            UpdateDashboard();
            // Manual scales are reapplied after the comparison and dashboard refresh; a scale
            // whose column name no longer exists is skipped.
            foreach (KeyValuePair<GraphView, Dictionary<string, GraphView.ScaleRange>> graph in nativeScales)
                foreach (KeyValuePair<string, GraphView.ScaleRange> scale in graph.Value) {
                    int column = log.Columns.FindIndex(c => c.Name == scale.Key);
                    if (column >= 0) graph.Key.SetManualScale(column, scale.Value.Minimum, scale.Value.Maximum);
                }
            // Later assignments override earlier ones: the comparison-pair text wins over the CSV
            // reference text, which wins over the native timeline text, which wins over this
            // generic line. Any delimiter other than tab or semicolon is reported as comma.
            summary.Text = string.Format("{0}  |  {1:N0} samples  |  {2} numeric channels  |  {3}", log.FileName, log.RowCount, log.Columns.Count, log.Delimiter == '\t' ? "Tab separated" : (log.Delimiter == ';' ? "Semicolon separated" : "Comma separated"));
            if (log.IsNativeTimeline) summary.Text = log.FileName + " | " + log.RowCount + " timestamps | " + log.Columns.Count(c => c.Name.StartsWith("Native candidate:", StringComparison.Ordinal)) + " named candidates | RAW traces unverified";
            if (log.ReferenceFileName != null) summary.Text = log.FileName + " | CSV reference: " + log.ReferenceFileName + " | times matched";
            if (log.ComparisonPairs != null) summary.Text = log.FileName + " | Second log: " + log.ReferenceFileName + " | original timestamps + manual shifts | " + log.ComparisonPairs.Count + " channel pairs";
            UpdateTierTitle();
            UpdateStatus();
        }

        /// <summary>
        /// Writes the full exception to standard error. During configuration restore the message is
        /// queued in restoreNotices instead of a dialog. Every path returns false.
        /// </summary>
        bool ImportError(Exception ex) {
            Console.Error.WriteLine("CSV import failed: " + ex);
            if (restoringConfiguration) { restoreNotices.Add("Saved source could not be opened: " + ex.Message); return false; }
            if (!IsDisposed) {
                status.Text = "Import failed. " + (log == null ? "No log is loaded." : "Previous log is unchanged.");
                MessageBox.Show(this, ex.Message, "Cannot open datalog", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return false;
        }

        void SelectGraph(int index) {
            // Ignores indices beyond the current graph count and, when unlicensed, graphs 2 and
            // above; also ignores calls during a rebuild or for the already active graph.
            if (index < 0 || index >= (int)graphCount.Value || (!license.IsLicensed && index >= 2)) return;
            if (updating || activeGraph == index) return;
            activeGraph = index; RefreshEditor();
        }

        /// <summary>
        /// Checks or unchecks every row of one side's list and mirrors that into the active graph's
        /// set; channelIndices[side][row] maps a list row to its column index. Unlicensed, checking
        /// stops adding once the set holds four channels, while channels already in it stay
        /// checked. With an empty set and ten rows, rows 0 to 3 are checked and the rest are
        /// unchecked and removed.
        /// </summary>
        void SetSourceChannels(int side, bool selected) {
            if (!license.IsLicensed && side != 0) { PaidNotice("Second-source channels"); return; }
            if (log == null) return;
            CheckedListBox box = side == 0 ? channels : secondChannels;
            // While updating is set, any UpdateSelection call made during the loop returns early;
            // it runs once after the loop instead.
            updating = true;
            for (int row = 0; row < box.Items.Count; row++) {
                int index = channelIndices[side][row];
                bool value = selected && (license.IsLicensed || graphChannels[activeGraph].Contains(index) || graphChannels[activeGraph].Count < 4);
                box.SetItemChecked(row, value);
                if (value) graphChannels[activeGraph].Add(index); else graphChannels[activeGraph].Remove(index);
            }
            updating = false; UpdateSelection(); RefreshComparisonChannels();
        }

        void RefreshComparisonChannels() {
            if (!comparisonReady || log == null || log.ComparisonPairs == null) return;
            // Each graph owns two comparison graphs at activeGraph * 2 + side. Side 0 takes
            // columns before PrimaryColumnCount and side 1 the second log's columns.
            for (int side = 0; side < 2; side++) comparisonGraphs[activeGraph * 2 + side]
                .SetChannels(graphChannels[activeGraph].Where(c => (c < log.PrimaryColumnCount) == (side == 0)).OrderBy(c => c), false);
        }
        /// <summary>
        /// Sorted so the values grid rows and graph channel order line up by position.
        /// </summary>
        List<int> SelectedChannels() { return graphChannels[activeGraph].OrderBy(i => i).ToList(); }

        void UpdateSelection() {
            if (updating || log == null) return;
            LimitGraphChannels(activeGraph);
            graphs[activeGraph].SetChannels(SelectedChannels(), graphOverlays[activeGraph]);
            AdjustGraphLayout();
            // The grid is rebuilt with one row per selected channel in sorted order; UpdateCursor
            // writes row i from SelectedChannels()[i] and depends on that match.
            values.Rows.Clear();
            foreach (int index in SelectedChannels()) {
                int row = values.Rows.Add(log.Columns[index].DisplayName, "");
                Color color = graphs[activeGraph].GetChannelColor(index);
                values.Rows[row].Cells[0].Style.ForeColor = color;
                values.Rows[row].Cells[0].Style.BackColor = AppTheme.Plot;
            }
            UpdateCursor(selectedRow);
        }

        /// <summary>
        /// selectedRow and the dashboard are updated before the null-log check. A negative index
        /// shows the placeholder label and "--" for every value.
        /// </summary>
        void UpdateCursor(int index) {
            selectedRow = index;
            UpdateDashboard();
            if (log == null) return;
            cursorLabel.Text = index < 0 ? "CURSOR  /  click to pin values" : (graphs[activeGraph].IsCursorPinned ? "PINNED " : "Sample ") + index + "  |  X = " + GraphView.FormatTime(timeAxis[index]);
            List<int> selected = SelectedChannels();
            for (int i = 0; i < selected.Count; i++) {
                // Each channel is read at the graph's own cursor sample for that channel, not
                // directly at index, so channels can use different sample positions.
                double value = index < 0 ? double.NaN : log.Columns[selected[i]].GetValue(graphs[activeGraph].ChannelCursor(selected[i]));
                values.Rows[i].Cells[1].Value = double.IsNaN(value) ? "--" : GraphView.Format(value);
            }
        }

        /// <summary>
        /// Later conditions overwrite earlier status text; the partial-record prefix is applied
        /// last, to whichever text was chosen.
        /// </summary>
        void UpdateStatus() {
            if (log == null) return;
            UpdateTimeScroll();
            status.Text = "Visible X (linked): " + GraphView.FormatTime(graphs[activeGraph].ViewStart) + " to " + GraphView.FormatTime(graphs[activeGraph].ViewEnd) + "  |  Y: manual overrides or " + (autoY.Checked ? "visible-data" : "full-log") + " min/max; original units" + (log.Warnings.Count > 0 ? "  |  Import notices available under Help." : "");
            if (log.IsNativeTimeline) status.Text = "Native candidates = single-log only | Pressure / knock control = approximations | TPS = CSV scale, finer resolution | Help > Import notices.";
            if (log.ReferenceFileName != null) status.Text = "CSV REFERENCE = exported readings | Pressure / knock control = approximations | TPS = finer resolution | Help > Import notices.";
            if (log.ComparisonPairs != null) status.Text = "Alignment: primary " + primaryShift.ToString("0.00") + " s / second " + secondShift.ToString("0.00") + " s | Original samples; no resampling | Cursor uses nearest source sample | Help > Import notices.";
            if (log.Warnings.Any(w => w.Contains("PARTIAL RECORD:"))) status.Text = "PARTIAL NATIVE RECORD: final affected readings are gaps | " + status.Text;
        }
        void UpdateTimeScroll() {
            GraphView source = graphs[activeGraph];
            double start = source.ViewStart, end = source.ViewEnd, fullStart = source.FullStart, fullEnd = source.FullEnd;
            if (comparisonReady && log.ComparisonPairs != null) {
                // The shared X range is the union of both comparison graphs. Keep the
                // whole-log range from a heavily zoomed primary graph, but never hide or
                // immobilise a second-log graph whose stored start is later/earlier.
                start = Math.Min(comparisonGraphs[0].ViewStart, comparisonGraphs[1].ViewStart);
                end = Math.Max(comparisonGraphs[0].ViewEnd, comparisonGraphs[1].ViewEnd);
                // Widening the full range to include the union keeps the scroll maths below from
                // having a view outside the full range.
                fullStart = Math.Min(fullStart, start);
                fullEnd = Math.Max(fullEnd, end);
            }
            double fullRange = fullEnd - fullStart, viewRange = end - start;
            // The flag is cleared in finally even if an assignment throws.
            updatingScroll = true;
            try {
                // The thumb tracks the visible X range.
                // .NET's HScrollBar silently clamps Value to Maximum - LargeChange + 1
                // whenever both are assigned. Establish a huge logical range and
                // recompute LargeChange before assigning Value, so its minimum
                // thumb seat can never displace a zoomed view back to the left.
                timeScroll.Maximum = ScrollResolution - 1;
                // LargeChange is the visible fraction of ScrollResolution, at least 1; viewing a
                // quarter of the full range gives about ScrollResolution / 4.
                timeScroll.LargeChange = fullRange <= 0 ? ScrollResolution : Math.Max(1, Math.Min(ScrollResolution, (int)Math.Round(viewRange / fullRange * ScrollResolution)));
                timeScroll.SmallChange = Math.Max(1, timeScroll.LargeChange / 10);
                // Disabled when the view covers the whole range to within a relative tolerance of
                // 1e-10.
                timeScroll.Enabled = fullRange > 0 && fullRange - viewRange > fullRange * 1e-10;
                int scrollRange = timeScroll.Maximum - timeScroll.LargeChange + 1;
                // The view's start offset is divided by the slack (full range minus view range)
                // and scaled onto 0 to scrollRange. With full 0 to 100 and view 50 to 75, the
                // slack is 75 and the offset is 50, giving two-thirds of scrollRange.
                timeScroll.Value = !timeScroll.Enabled ? 0 : Math.Max(0, Math.Min(scrollRange, (int)Math.Round((start - fullStart) / (fullRange - viewRange) * scrollRange)));
            } finally { updatingScroll = false; }
        }

        void ShowImportNotices() {
            if (log == null) return;
            // Warnings are separated by a blank line; a fixed explanation of time-axis conversion
            // is appended either way.
            string text = log.Warnings.Count == 0 ? "No import warnings." : string.Join(Environment.NewLine + Environment.NewLine, log.Warnings);
            MessageBox.Show(this, text + "\n\nTime axes convert time_ms, time_us and elapsed clocks to seconds. Original column values are preserved. No vehicle changes are performed.", "Import notices", MessageBoxButtons.OK, log.Warnings.Count > 0 ? MessageBoxIcon.Information : MessageBoxIcon.None);
        }

        void ExportGraph() {
            if (!RequirePaid("Save graphs PNG")) return;
            // Only the channel sets of graphs currently shown count toward having something to
            // save.
            if (log == null || !graphChannels.Take((int)graphCount.Value).Any(c => c.Count > 0)) {
                MessageBox.Show(this, "Open a CSV and select at least one channel first.", "No graph to save", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (SaveFileDialog save = new SaveFileDialog { Filter = "PNG image|*.png", FileName = System.IO.Path.GetFileNameWithoutExtension(log.FileName) + "-graph.png" }) {
                if (save.ShowDialog(this) != DialogResult.OK) return;
                // The listed exception types are shown in a dialog; any other type propagates.
                try { SaveGraphImage(save.FileName); status.Text = "Graphs saved: " + save.FileName; }
                catch (System.IO.IOException ex) { ExportError(ex); }
                catch (UnauthorizedAccessException ex) { ExportError(ex); }
                catch (System.Runtime.InteropServices.ExternalException ex) { ExportError(ex); }
                catch (ArgumentException ex) { ExportError(ex); }
            }
        }
        /// <summary>
        /// Renders the comparison layout when its tab is selected, otherwise the graph stack, at
        /// the control's current pixel size. The license check is repeated here, so callers other
        /// than ExportGraph are also refused.
        /// </summary>
        internal void SaveGraphImage(string path) {
            if (!license.IsLicensed) throw new InvalidOperationException("Save graphs PNG requires a paid serial.");
            Control target = comparisonPage != null && views.SelectedTab == comparisonPage ? comparisonLayout : graphStack;
            using (Bitmap bitmap = new Bitmap(target.Width, target.Height)) {
                using (Graphics graphics = Graphics.FromImage(bitmap)) DrawControlTree(target, graphics, Point.Empty);
                bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
        }
        void ExportError(Exception ex) { MessageBox.Show(this, ex.Message, "Cannot save graph", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        /// <summary>
        /// Returns null when no configuration file exists.
        /// </summary>
        ViewerConfiguration ReadRememberedConfiguration() {
            if (!System.IO.File.Exists(configurationPath)) return null;
            return ConfigurationStore.Read(configurationPath);
        }
        /// <summary>
        /// A source with a null or empty path is not restorable.
        /// </summary>
        static bool IsRestorable(SourceConfiguration source) { return !string.IsNullOrEmpty(source.Path); }
        static bool HasChannels(PanelConfiguration panel) { return panel.Channels.Length > 0; }
    }
}
