/*
 * Draws datalog channels against one shared sample axis and lets the user move through them with
 * the mouse, wheel and keyboard. SetLog supplies the data and the axis array x, which the binary
 * searches treat as sorted ascending. SetChannels chooses which columns become lanes. Every
 * navigation path ends in start and end, and OnPaint reads these to pick the visible sample
 * indexes, each channel's vertical scale and its pixel positions. In compare views,
 * SetSourceWindows and SetSourceAxes give primary and second-log columns their own time windows
 * and X projections. Zoom and reset requests go to an attached event handler if there is one,
 * otherwise they are applied here.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace AutomotiveLogViewer
{
    public class GraphView : Control
    {
        /// <summary>
        /// Default line colours for channels with no custom colour, picked by column index modulo
        /// the eight entries, so channel 9 reuses the second colour.
        /// </summary>
        public static readonly Color[] Palette = new[] {
            Color.FromArgb(43, 210, 192), Color.FromArgb(255, 184, 77), Color.FromArgb(109, 169, 255),
            Color.FromArgb(246, 115, 163), Color.FromArgb(183, 145, 255), Color.FromArgb(154, 216, 92),
            Color.FromArgb(255, 133, 100), Color.FromArgb(102, 210, 245)
        };

        /// <summary>
        /// Piecewise-linear mapping between sample times and the coordinates shown on the X axis
        /// for one log side. Both arrays are searched with Array.BinarySearch, so each must be
        /// sorted ascending for the lookup to find the right segment.
        /// </summary>
        internal sealed class AxisProjection
        {
            internal readonly double[] Times;
            internal readonly double[] Coordinates;
            internal readonly string Label;
            /// <summary>
            /// The constructor rejects empty arrays and arrays of unequal length, so Map can always
            /// index to[0] and use matching positions in both arrays.
            /// </summary>
            internal AxisProjection(double[] times, double[] coordinates, string label)
            {
                if (times.Length != coordinates.Length || times.Length == 0)
                    throw new ArgumentException("An X axis must contain one coordinate per source sample.");
                Times = times; Coordinates = coordinates; Label = label;
            }
            /// <summary>
            /// Interpolates value from the from scale onto the to scale. An exact hit returns the
            /// paired entry. Otherwise the bracketing segment is used, and the clamp means values
            /// outside the data extrapolate along the first or last segment. Example: from {0,1,2},
            /// to {0,10,30}: 1.5 gives 10 + 0.5 × 20 = 20, and 5 uses segment 1..2, giving 10 + 4 ×
            /// 20 = 90.
            /// </summary>
            static double Map(double value, double[] from, double[] to)
            {
                // With a single point there is no slope, so the value is shifted by the same
                // offset onto the target scale.
                if (from.Length == 1) return to[0] + value - from[0];
                int i = Array.BinarySearch(from, value);
                if (i >= 0) return to[i];
                // ~i is the insertion point. Clamping it to 1..Length-1 guarantees that both i and
                // i-1 are valid indexes, even when the value lies before the first entry or after
                // the last.
                i = Math.Max(1, Math.Min(from.Length - 1, ~i));
                // The two loops step past runs of equal keys so the segment has a non-zero width
                // where possible. If every key in the run is equal, d stays zero and the offset
                // fallback is used.
                int low = i - 1;
                while (low > 0 && from[low] == from[i]) low--;
                while (i < from.Length - 1 && from[low] == from[i]) i++;
                double d = from[i] - from[low];
                return d > 0 ? to[low] + (value - from[low]) / d * (to[i] - to[low]) : to[low] + value - from[low];
            }
            /// <summary>
            /// Coordinate maps time to axis coordinate, and Time is its inverse over the same two
            /// arrays.
            /// </summary>
            internal double Coordinate(double time) { return Map(time, Times, Coordinates); }
            internal double Time(double coordinate) { return Map(coordinate, Coordinates, Times); }
        }

        LogData log;
        /// <summary>
        /// Shared sample axis: every column's Values array is indexed by the same positions as x.
        /// </summary>
        double[] x;
        List<int> channels = new List<int>();
        bool overlay;
        /// <summary>
        /// Index into x of the highlighted sample, or -1 when there is no cursor.
        /// </summary>
        int cursor = -1;
        /// <summary>
        /// Pixel X positions of a highlight drag, both -1 when no drag is in progress. They are set
        /// by a double-click and read by OnPaint and OnMouseUp.
        /// </summary>
        int dragStart = -1;
        int dragEnd = -1;
        /// <summary>
        /// Current view window in x units. SetRange keeps it inside the data extent, but
        /// RestoreVisibleRange does not.
        /// </summary>
        double start;
        double end;
        /// <summary>
        /// Per-side view windows, index 0 for primary columns and 1 for second-log columns. When
        /// null, every channel uses start and end.
        /// </summary>
        double[] sourceStarts;
        double[] sourceEnds;
        /// <summary>
        /// Optional X projections per side. A null array or null entry means the axis shows raw
        /// time.
        /// </summary>
        AxisProjection[] sourceAxes;
        /// <summary>
        /// Side whose projection drives the X labels, pixel-to-time conversion and the main cursor.
        /// </summary>
        int axisSide;
        bool pinned;
        /// <summary>
        /// True while the left button is held after a single click, so moving the mouse drags a
        /// pinned cursor.
        /// </summary>
        bool scrubbing;
        /// <summary>
        /// Last pixel seen while scrubbing, kept so timer ticks can keep selecting at the held
        /// position.
        /// </summary>
        int scrubPixel;
        /// <summary>
        /// Fires every 60 ms while the scrub pointer sits near a plot edge, panning the view toward
        /// it.
        /// </summary>
        readonly System.Windows.Forms.Timer edgePanTimer = new System.Windows.Forms.Timer { Interval = 60 };
        /// <summary>
        /// Plot area computed in OnPaint and used by all the mouse and pixel arithmetic. It is
        /// empty when nothing is graphed.
        /// </summary>
        Rectangle plot;
        /// <summary>
        /// One pinned value box: the value text, the point on the trace it belongs to, and the box
        /// rectangle chosen to avoid other labels.
        /// </summary>
        internal sealed class SampleLabel
        {
            public int Channel;
            public string Text;
            public PointF Anchor;
            public RectangleF Bounds;
        }
        bool autoScaleVisible = true;
        internal struct ScaleRange { public double Minimum; public double Maximum; }
        /// <summary>
        /// Manual ranges keyed by column index. SetLog clears them when a different log object
        /// arrives, because indexes would then refer to other columns.
        /// </summary>
        readonly Dictionary<int, ScaleRange> manualScales = new Dictionary<int, ScaleRange>();
        /// <summary>
        /// Custom colours keyed by column name, ignoring case. SetLog does not clear them, so a
        /// colour follows a channel name into later logs.
        /// </summary>
        readonly Dictionary<string, Color> channelColors = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Controls under 200 pixels tall use tighter margins. In compact overlay mode the lane
        /// title is dropped completely.
        /// </summary>
        bool Compact { get { return Height < 200; } }
        float LaneTitleHeight { get { return Compact ? (overlay ? 0f : 12f) : 18f; } }
        float LaneBottomPadding { get { return Compact ? 3f : 5f; } }
        public string AxisLabel { get; set; }
        /// <summary>
        /// Set on the graph that has focus, the one whose channels the sidebar edits.
        /// </summary>
        internal bool Active { get; set; }

        /// <summary>
        /// Strips the second-log or CSV-reference prefix before normalising, so compared copies of
        /// a channel get the same special scale rules as the original.
        /// </summary>
        string SourceChannelName(int channel)
        {
            string name = log.Columns[channel].Name;
            if (name.StartsWith("Second log: ", StringComparison.Ordinal)) name = name.Substring("Second log: ".Length);
            if (name.StartsWith("CSV reference: ", StringComparison.Ordinal)) name = name.Substring("CSV reference: ".Length);
            return LogComparison.ChannelKey(name);
        }
        bool HasFixedAfScale(int channel)
        {
            string key = SourceChannelName(channel);
            return string.Equals(key, "AF", StringComparison.OrdinalIgnoreCase) || string.Equals(key, "AF Bank 2", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Chooses a channel's vertical range in priority order: fixed 8..20 for AF channels, a
        /// manual range, 0..9000 for RPM, the column's stored min/max when a fixed display range is
        /// set or auto-scale is off, and otherwise the min/max of the non-NaN samples inside the
        /// channel's own visible window.
        /// </summary>
        internal ScaleRange GetScaleRange(int channel)
        {
            if (HasFixedAfScale(channel)) return new ScaleRange { Minimum = 8, Maximum = 20 };
            ScaleRange manual;
            if (manualScales.TryGetValue(channel, out manual)) return manual;
            if (string.Equals(SourceChannelName(channel), "RPM", StringComparison.OrdinalIgnoreCase)) return new ScaleRange { Minimum = 0, Maximum = 9000 };
            LogColumn column = log.Columns[channel];
            var fallback = new ScaleRange { Minimum = column.Minimum, Maximum = column.Maximum };
            if (column.UseFixedDisplayRange) return fallback;
            if (!autoScaleVisible) return fallback;
            double min = double.PositiveInfinity, max = double.NegativeInfinity;
            double visibleStart = ChannelStart(channel), visibleEnd = ChannelEnd(channel);
            // first is the first sample at or after the window start. last is then advanced past
            // every sample equal to the window end, so the loop covers exactly the samples inside
            // the window, ends included.
            int first = LowerBound(visibleStart), last = LowerBound(visibleEnd);
            while (last < x.Length && x[last] <= visibleEnd) last++;
            for (int i = first; i < last; i++)
            {
                double v = column.Values[i];
                if (!double.IsNaN(v)) { min = Math.Min(min, v); max = Math.Max(max, v); }
            }
            // If the window holds no valid sample, for example when zoomed between two sparse
            // samples, one neighbour on each side is included so the trace that crosses the view
            // still gets a range.
            if (double.IsPositiveInfinity(min))
                for (int i = Math.Max(0, first - 1); i <= Math.Min(x.Length - 1, last); i++)
                {
                    double v = column.Values[i];
                    if (!double.IsNaN(v)) { min = Math.Min(min, v); max = Math.Max(max, v); }
                }
            // Falls back to the column's stored extent when even the neighbours are all NaN.
            return double.IsPositiveInfinity(min) ? fallback : new ScaleRange { Minimum = min, Maximum = max };
        }

        public int CursorIndex { get { return cursor; } }
        public bool IsCursorPinned { get { return pinned; } }
        internal Rectangle PlotBounds { get { return plot; } }
        public bool AutoScaleVisible { get { return autoScaleVisible; } set { autoScaleVisible = value; Invalidate(); } }
        public double ViewStart { get { return start; } }
        public double ViewEnd { get { return end; } }
        public double FullStart { get { return x == null ? 0 : x[0]; } }
        public double FullEnd { get { return x == null ? 0 : x[x.Length - 1]; } }
        public event Action<int> SampleChanged;
        public event Action<int, Color> ChannelColorChanged;
        public event Action ViewChanged;
        internal event Action<double, double> HighlightZoom;
        internal event Action ZoomOutRequested;
        internal event Action<double> WheelZoomRequested;
        internal event Action ResetZoomRequested;

        public GraphView()
        {
            DoubleBuffered = true;
            BackColor = AppTheme.Plot;
            ForeColor = AppTheme.Text;
            Font = new Font("Segoe UI", 9f);
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.StandardDoubleClick, true);
            TabStop = true;
            AccessibleName = "Datalog graphs";
            ContextMenuStrip = new ContextMenuStrip();
            AppTheme.Apply(ContextMenuStrip);
            ContextMenuStrip.Opening += delegate { BuildContextMenu(); };
            edgePanTimer.Tick += delegate { AdvanceEdgePan(); };
        }

        /// <summary>
        /// Throws when no log is loaded or the index is out of range. Otherwise it returns the
        /// name-keyed custom colour, or the palette colour for the index.
        /// </summary>
        public Color GetChannelColor(int channel)
        {
            if (log == null || channel < 0 || channel >= log.Columns.Count) throw new ArgumentOutOfRangeException("channel");
            Color custom;
            return channelColors.TryGetValue(log.Columns[channel].Name, out custom) ? custom : Palette[channel % Palette.Length];
        }

        /// <summary>
        /// Only opaque colours are accepted. The event is raised after the redraw is queued, so
        /// listeners such as the channel sidebar can mirror the change.
        /// </summary>
        public void SetChannelColor(int channel, Color color)
        {
            if (log == null || channel < 0 || channel >= log.Columns.Count) throw new ArgumentOutOfRangeException("channel");
            if (color.IsEmpty || color.A != 255) throw new ArgumentException("Choose an opaque line color.", "color");
            channelColors[log.Columns[channel].Name] = color;
            Invalidate();
            var changed = ChannelColorChanged;
            if (changed != null) changed(channel, color);
        }

        /// <summary>
        /// Rebuilt from scratch every time the menu opens, so its items reflect the current
        /// channels, manual scales and pin state. The old items are disposed first because
        /// Items.Clear alone would not release them.
        /// </summary>
        internal void BuildContextMenu()
        {
            while (ContextMenuStrip.Items.Count > 0) ContextMenuStrip.Items[0].Dispose();
            ContextMenuStrip.Items.Add("Zoom out 25%", null, delegate { RequestZoomOut(); }).Enabled = log != null;
            ContextMenuStrip.Items.Add("Zoom out full", null, delegate { RequestResetZoom(); }).Enabled = log != null;
            ContextMenuStrip.Items.Add(new ToolStripSeparator());
            var colors = new ToolStripMenuItem("Line colors");
            colors.ForeColor = AppTheme.Text; colors.Enabled = log != null && channels.Count > 0;
            foreach (int channel in channels)
            {
                // Each menu delegate captures this per-channel copy, so clicking an item acts on
                // the channel it was built for.
                int selected = channel;
                var item = new ToolStripMenuItem(log.Columns[selected].DisplayName);
                item.DropDown.BackColor = AppTheme.Surface; item.DropDown.ForeColor = AppTheme.Text;
                item.ForeColor = GetChannelColor(selected);
                item.Click += delegate
                {
                    using (var picker = new ColorDialog { Color = GetChannelColor(selected), FullOpen = true })
                        if (picker.ShowDialog(this) == DialogResult.OK) SetChannelColor(selected, picker.Color);
                };
                colors.DropDownItems.Add(item);
            }
            ContextMenuStrip.Items.Add(colors);
            var scale = new ToolStripMenuItem("Manual scale");
            scale.ForeColor = AppTheme.Text;
            scale.Enabled = log != null && channels.Count > 0;
            foreach (int channel in channels)
            {
                int selected = channel;
                var item = new ToolStripMenuItem(log.Columns[selected].DisplayName);
                item.ForeColor = AppTheme.Text;
                // AF channels are locked to 8..20 by GetScaleRange before any manual range is
                // checked, so their submenu is disabled rather than offering a setting that would
                // have no effect.
                if (HasFixedAfScale(selected))
                {
                    item.Text += " (fixed 8..20)";
                    item.Enabled = false;
                }
                item.DropDown.BackColor = AppTheme.Surface; item.DropDown.ForeColor = AppTheme.Text;
                item.DropDownItems.Add("Set minimum / maximum...", null, delegate { EditManualScale(selected); });
                var automatic = new ToolStripMenuItem(string.Equals(SourceChannelName(selected), "RPM", StringComparison.OrdinalIgnoreCase) ? "Default 0..9000" : "Automatic");
                // The Automatic entry is checked whenever no manual range exists. For RPM,
                // "automatic" means the 0..9000 default.
                automatic.Checked = !manualScales.ContainsKey(selected);
                automatic.Click += delegate { ClearManualScale(selected); };
                item.DropDownItems.Add(automatic);
                scale.DropDownItems.Add(item);
            }
            ContextMenuStrip.Items.Add(scale);
            ContextMenuStrip.Items.Add("Resume hover", null, delegate { ResumeHover(); }).Enabled = pinned;
        }

        /// <summary>
        /// Rejects NaN, infinite values, a minimum that is not below the maximum, and spans that
        /// overflow. For example, -1e308..1e308 fails because the difference is infinite, which
        /// would break PixelY's division.
        /// </summary>
        public void SetManualScale(int channel, double minimum, double maximum)
        {
            if (log == null || channel < 0 || channel >= log.Columns.Count) throw new ArgumentOutOfRangeException("channel");
            if (double.IsNaN(minimum) || double.IsInfinity(minimum) || double.IsNaN(maximum) || double.IsInfinity(maximum) || minimum >= maximum || double.IsInfinity(maximum - minimum))
                throw new ArgumentException("Enter finite numbers with minimum less than maximum.");
            manualScales[channel] = new ScaleRange { Minimum = minimum, Maximum = maximum };
            Invalidate();
        }

        public void ClearManualScale(int channel)
        {
            manualScales.Remove(channel);
            Invalidate();
        }

        internal bool TryGetManualScale(int channel, out ScaleRange range)
        {
            return manualScales.TryGetValue(channel, out range);
        }

        /// <summary>
        /// Prefills the dialog with the range currently in effect, which may be auto-scaled, and
        /// writes it with round-trip invariant formatting so applying it unchanged gives the same
        /// doubles back.
        /// </summary>
        void EditManualScale(int channel)
        {
            ScaleRange current = GetScaleRange(channel);
            using (Form dialog = new Form
            {
                Text = "Larkfield Performance | Manual scale - " + log.Columns[channel].DisplayName,
                ClientSize = new Size(420, 180), FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false,
                Font = Font, AutoScaleMode = AutoScaleMode.Dpi
            })
            {
                TextBox minimum = new TextBox { Left = 120, Top = 18, Width = 270, Text = current.Minimum.ToString("R", CultureInfo.InvariantCulture) };
                TextBox maximum = new TextBox { Left = 120, Top = 55, Width = 270, Text = current.Maximum.ToString("R", CultureInfo.InvariantCulture) };
                Button apply = new Button { Text = "Apply", Left = 210, Top = 130, Width = 85 };
                Button cancel = new Button { Text = "Cancel", Left = 305, Top = 130, Width = 85, DialogResult = DialogResult.Cancel };
                dialog.Controls.AddRange(new Control[] {
                    new Label { Text = "Minimum", Left = 18, Top = 21, Width = 95 }, minimum,
                    new Label { Text = "Maximum", Left = 18, Top = 58, Width = 95 }, maximum,
                    new Label { Text = "Original channel units. Use a decimal point (e.g. -10.5).", Left = 18, Top = 96, Width = 380 },
                    apply, cancel
                });
                dialog.AcceptButton = apply; dialog.CancelButton = cancel;
                // Invalid input shows a warning and returns without setting DialogResult, so the
                // dialog stays open for correction. A successful apply sets OK, which closes it.
                apply.Click += delegate
                {
                    double min, max;
                    if (!double.TryParse(minimum.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out min) ||
                        !double.TryParse(maximum.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out max))
                    {
                        MessageBox.Show(dialog, "Enter numeric minimum and maximum values.", "Invalid scale", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    // SetManualScale's own validation is reused here, and its message is shown to
                    // the user as the explanation.
                    try { SetManualScale(channel, min, max); }
                    catch (ArgumentException ex)
                    {
                        MessageBox.Show(dialog, ex.Message, "Invalid scale", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    dialog.DialogResult = DialogResult.OK;
                };
                AppTheme.Apply(dialog);
                dialog.ShowDialog(this);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) edgePanTimer.Dispose();
            if (disposing && ContextMenuStrip != null) ContextMenuStrip.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Drops any compare-view windows and projections, cancels a scrub or drag and releases
        /// capture, then shows the whole new axis. Manual scales survive only when the same log
        /// object is set again.
        /// </summary>
        public void SetLog(LogData data, double[] axis)
        {
            sourceStarts = sourceEnds = null;
            sourceAxes = null;
            axisSide = 0;
            scrubbing = false;
            edgePanTimer.Stop();
            dragStart = dragEnd = -1;
            Capture = false;
            if (!ReferenceEquals(log, data)) manualScales.Clear();
            log = data; x = axis; cursor = -1; pinned = false; ResetView();
        }

        /// <summary>
        /// Moves or pins the cursor from outside without raising SampleChanged. An index of -1
        /// clears it. A pin request is ignored for -1, so pinned never holds without a cursor.
        /// </summary>
        public void SetCursorSample(int index, bool pin)
        {
            if (index < -1 || (index >= 0 && (x == null || index >= x.Length))) throw new ArgumentOutOfRangeException("index");
            cursor = index;
            pinned = pin && index >= 0;
            Invalidate();
        }

        /// <summary>
        /// Unpins and reports the current cursor through SampleChanged, so listeners can
        /// resynchronise once hover tracking resumes.
        /// </summary>
        public void ResumeHover()
        {
            pinned = false;
            Invalidate();
            if (SampleChanged != null) SampleChanged(cursor);
        }

        /// <summary>
        /// Public window setter that goes through SetRange's clamping. It is ignored until an axis
        /// exists.
        /// </summary>
        public void SetVisibleRange(double left, double right)
        {
            if (x != null) SetRange(left, right);
        }

        /// <summary>
        /// Enters compare mode with an independent window per side. The main view takes the primary
        /// window as given, without clamping to the data.
        /// </summary>
        internal void SetSourceWindows(double primaryStart, double primaryEnd, double secondStart, double secondEnd)
        {
            sourceStarts = new[] { primaryStart, secondStart };
            sourceEnds = new[] { primaryEnd, secondEnd };
            RestoreVisibleRange(primaryStart, primaryEnd);
        }

        /// <summary>
        /// Installs the X projections for both sides. navigationSource selects which side's
        /// coordinates label the X axis and convert mouse positions into time.
        /// </summary>
        internal void SetSourceAxes(AxisProjection primary, AxisProjection second, int navigationSource)
        {
            sourceAxes = new[] { primary, second };
            axisSide = navigationSource;
            Invalidate();
        }

        /// <summary>
        /// Converts a fraction of the plot width into time by interpolating in the navigation
        /// side's axis coordinates and then mapping back. Without an increasing projection it is
        /// linear in time: with start 10 and end 20, 0.25 gives 12.5.
        /// </summary>
        internal double TimeAtFraction(double fraction)
        {
            double a = AxisCoordinate(axisSide, start), b = AxisCoordinate(axisSide, end);
            return b > a ? AxisTime(axisSide, a + fraction * (b - a)) : start + fraction * (end - start);
        }
        double AxisCoordinate(int side, double time) { return sourceAxes != null && sourceAxes[side] != null ? sourceAxes[side].Coordinate(time) : time; }
        double AxisTime(int side, double coordinate) { return sourceAxes != null && sourceAxes[side] != null ? sourceAxes[side].Time(coordinate) : coordinate; }
        /// <summary>
        /// Same conversion as TimeAtFraction, with the fraction taken from a pixel's offset inside
        /// plot.
        /// </summary>
        double TimeAtPixel(int pixel)
        {
            double a = AxisCoordinate(axisSide, start), b = AxisCoordinate(axisSide, end);
            return b > a
                ? AxisTime(axisSide, a + (pixel - plot.Left) * (b - a) / plot.Width)
                : start + (pixel - plot.Left) * (end - start) / plot.Width;
        }

        /// <summary>
        /// Unlike SetRange, this accepts any finite increasing window without clamping to the data,
        /// and throws otherwise.
        /// </summary>
        internal void RestoreVisibleRange(double left, double right)
        {
            if (double.IsNaN(left) || double.IsNaN(right) || double.IsInfinity(left) || double.IsInfinity(right) || right <= left)
                throw new ArgumentException("A restored viewing window must have finite increasing limits.");
            start = left;
            end = right;
            NotifyView();
        }

        /// <summary>
        /// Columns below PrimaryColumnCount belong to the primary log (side 0). A count of zero or
        /// less puts every column on the primary side.
        /// </summary>
        int SourceSide(int channel)
        {
            return log.PrimaryColumnCount <= 0 || channel < log.PrimaryColumnCount ? 0 : 1;
        }
        double ChannelStart(int channel) { return sourceStarts == null ? start : sourceStarts[SourceSide(channel)]; }
        double ChannelEnd(int channel) { return sourceEnds == null ? end : sourceEnds[SourceSide(channel)]; }
        /// <summary>
        /// Maps a time to a pixel within the channel's own side window through that side's
        /// projection. If the projection span is not positive it falls back to linear time.
        /// </summary>
        float ChannelPixelX(int channel, double time)
        {
            int side = SourceSide(channel);
            double a = AxisCoordinate(side, ChannelStart(channel));
            double span = AxisCoordinate(side, ChannelEnd(channel)) - a;
            return span <= 0
                ? plot.Left + (float)((time - ChannelStart(channel)) / (ChannelEnd(channel) - ChannelStart(channel)) * plot.Width)
                : plot.Left + (float)((AxisCoordinate(side, time) - a) / span * plot.Width);
        }
        /// <summary>
        /// Translates the shared cursor into a sample for this channel's side. It keeps the
        /// cursor's fractional position in the main view and applies it to the channel's window.
        /// Example: main view 0..10 with the cursor at 2.5 gives 0.25, so a second window of
        /// 100..140 selects the sample nearest 110.
        /// </summary>
        internal int ChannelCursor(int channel)
        {
            if (cursor < 0 || sourceStarts == null) return cursor;
            double baseSpan = AxisCoordinate(axisSide, end) - AxisCoordinate(axisSide, start);
            double fraction = baseSpan > 0
                ? (AxisCoordinate(axisSide, x[cursor]) - AxisCoordinate(axisSide, start)) / baseSpan
                : (x[cursor] - start) / (end - start);
            int side = SourceSide(channel);
            double a = AxisCoordinate(side, ChannelStart(channel)), b = AxisCoordinate(side, ChannelEnd(channel));
            return b <= a
                ? NearestIndex(ChannelStart(channel) + fraction * (ChannelEnd(channel) - ChannelStart(channel)))
                : NearestIndex(AxisTime(side, a + fraction * (b - a)));
        }

        /// <summary>
        /// The order of selected sets the lane order from top to bottom. In overlay mode all
        /// channels share one lane, each still drawn against its own range.
        /// </summary>
        public void SetChannels(IEnumerable<int> selected, bool normalizedOverlay)
        {
            channels = selected.ToList(); overlay = normalizedOverlay;
            Invalidate();
        }

        /// <summary>
        /// Shows the whole axis. A single-valued axis gets a one-unit window so later divisions by
        /// end minus start stay finite.
        /// </summary>
        public void ResetView()
        {
            if (x != null && x.Length > 0)
            {
                start = x[0]; end = x[x.Length - 1];
                if (start == end) end = start + 1;
            }
            NotifyView();
        }

        /// <summary>
        /// Scales the window about the cursor if it is visible, otherwise about the centre. Factors
        /// below 1 zoom in. Example: view 0..10 with no cursor and factor 0.8 becomes 1..9, while a
        /// cursor at 2 gives 0.4..8.4.
        /// </summary>
        public void Zoom(double factor)
        {
            if (x == null) return;
            double center = cursor >= 0 && x[cursor] >= start && x[cursor] <= end ? x[cursor] : (start + end) / 2;
            SetRange(center - (center - start) * factor, center + (end - center) * factor);
        }

        /// <summary>
        /// Shifts by a fraction of the current width. SetRange then slides the window back inside
        /// the data if it would overrun an end.
        /// </summary>
        public void Pan(double fraction)
        {
            if (x == null) return;
            double d = (end - start) * fraction;
            SetRange(start + d, end + d);
        }

        /// <summary>
        /// Caps the width at the full extent and ignores widths below 1e-12 or a billionth of the
        /// extent, leaving the view unchanged. It then slides the window inside the data. Example:
        /// data 0..100 with a request of 95..115 keeps a width of 20 and yields 80..100.
        /// </summary>
        void SetRange(double left, double right)
        {
            double min = x[0], max = x[x.Length - 1];
            if (max <= min) max = min + 1;
            double requested = Math.Min(right - left, max - min);
            if (requested <= Math.Max(1e-12, (max - min) * 1e-9)) return;
            start = Math.Max(min, Math.Min(left, max - requested));
            end = start + requested;
            NotifyView();
        }

        /// <summary>
        /// Every change to the view both repaints and raises ViewChanged, so linked scrollbars or
        /// graphs see each update.
        /// </summary>
        void NotifyView()
        { Invalidate(); if (ViewChanged != null) ViewChanged(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            if (log == null || channels.Count == 0)
            {
                plot = Rectangle.Empty;
                string message = log == null
                    ? "OPEN A CSV DATALOG\n\nYour files stay on this computer.\nUse Open CSV or drag a file here."
                    : "Select channels on the left to graph them.";
                using (var brush = new SolidBrush(ForeColor))
                    g.DrawString(message, Font, brush, new RectangleF(35, 40, Math.Max(1, Width - 70), Math.Max(1, Height - 70)));
                return;
            }
            // Ranges are computed once per paint and shared by the legend and the lanes, so both
            // show the same scale even when auto-scaling.
            var ranges = channels.ToDictionary(c => c, GetScaleRange);
            // Compact mode keeps every lane readable on small/snap-assisted windows;
            // normal mode keeps a larger, self-explanatory chart.
            plot = Compact
                ? new Rectangle(72, 2, Math.Max(1, Width - 90), Math.Max(1, Height - 34))
                : new Rectangle(104, 22, Math.Max(1, Width - 128), Math.Max(1, Height - 76));
            // The legend height is taken off the top of the plot, so lanes start below the legend
            // rows actually drawn.
            if (overlay)
            {
                int legendHeight = DrawLegend(g, ranges);
                plot.Y += legendHeight; plot.Height = Math.Max(1, plot.Height - legendHeight);
            }
            int panels = overlay ? 1 : channels.Count;
            float laneHeight = plot.Height / (float)panels;
            // One extra sample beyond each side of the view is included, so traces run to the plot
            // edges instead of stopping at the last visible sample.
            int first = Math.Max(0, LowerBound(start) - 1), last = Math.Min(x.Length - 1, LowerBound(end) + 1);
            using (var gridPen = new Pen(AppTheme.Grid))
            using (var textBrush = new SolidBrush(ForeColor))
            using (var mutedBrush = new SolidBrush(AppTheme.Muted))
            {
                // Six vertical grid lines, labelled in the navigation side's axis coordinates
                // rather than raw time when a projection is set.
                for (int i = 0; i <= 5; i++)
                {
                    float px = plot.Left + plot.Width * i / 5f;
                    g.DrawLine(gridPen, px, plot.Top, px, plot.Bottom);
                    double xAxisMinimum = AxisCoordinate(axisSide, start);
                    double xAxisMaximum = AxisCoordinate(axisSide, end);
                    string label = FormatTime(xAxisMinimum + (xAxisMaximum - xAxisMinimum) * i / 5d);
                    SizeF size = g.MeasureString(label, Font);
                    g.DrawString(label, Font, mutedBrush, px - size.Width / 2, plot.Bottom + 9);
                }
                for (int panel = 0; panel < channels.Count; panel++)
                {
                    LogColumn c = log.Columns[channels[panel]];
                    ScaleRange range = ranges[channels[panel]];
                    float laneTop = plot.Top + (overlay ? 0 : panel * laneHeight);
                    // Stacked lanes leave a gap below each lane (3 or 14 pixels). The title strip
                    // and bottom padding are then removed to get the drawable height.
                    float usable = Math.Max(1f, laneHeight - (overlay ? 0 : Compact ? 3f : 14f));
                    float plotTop = laneTop + LaneTitleHeight;
                    float plotHeight = Math.Max(1f, usable - LaneTitleHeight - LaneBottomPadding);
                    Color lineColor = GetChannelColor(channels[panel]);
                    // Overlay mode draws its shared 100/50/0 % labels only once. Each line is
                    // scaled to its own range, so the percent refers to the position within that
                    // range.
                    if (!overlay || panel == 0)
                    {
                        for (int label = 0; label <= 2; label++)
                        {
                            // Compact lanes skip the middle gridline and label to save vertical
                            // space.
                            if (Compact && label == 1) continue;
                            float yPos = plotTop + plotHeight * label / 2;
                            g.DrawLine(gridPen, plot.Left, yPos, plot.Right, yPos);
                            double labelValue = overlay
                                ? 100 - label * 50
                                : range.Maximum - (range.Maximum - range.Minimum) * label / 2;
                            g.DrawString(Format(labelValue) + (overlay ? "%" : ""), Font, mutedBrush, 8, yPos - 8);
                        }
                    }
                    if (!overlay)
                        using (var lineBrush = new SolidBrush(lineColor))
                            g.DrawString(ChannelReadout(channels[panel]), Font, lineBrush, plot.Left + 5, laneTop);
                    var saved = g.Save();
                    // Clipping to the lane, plus one pixel each way, stops traces that go beyond
                    // their range from spilling into neighbouring lanes.
                    g.SetClip(new RectangleF(plot.Left, plotTop - 1, plot.Width, plotHeight + 2));
                    using (var seriesPen = new Pen(lineColor, 1.5f))
                        DrawSeries(g, seriesPen, c, range,
                            sourceStarts == null ? first : Math.Max(0, LowerBound(ChannelStart(channels[panel])) - 1),
                            sourceStarts == null ? last : Math.Min(x.Length - 1, LowerBound(ChannelEnd(channels[panel])) + 1),
                            plotTop, plotHeight, channels[panel]);
                    g.Restore(saved);
                }
                // The cursor line is drawn only while the cursor sample lies inside the view, at
                // its position on the navigation axis.
                if (cursor >= 0 && x[cursor] >= start && x[cursor] <= end)
                {
                    float px = PixelX(x[cursor]);
                    using (var pen = new Pen(Color.FromArgb(205, 215, 225)) { DashStyle = DashStyle.Dash })
                        g.DrawLine(pen, px, plot.Top, px, plot.Bottom);
                }
                if (pinned) DrawSampleLabels(g);
                if (dragStart >= 0 && dragEnd >= 0)
                {
                    using (var brush = new SolidBrush(Color.FromArgb(65, AppTheme.Accent)))
                        g.FillRectangle(brush, Math.Min(dragStart, dragEnd), plot.Top,
                            Math.Abs(dragEnd - dragStart), plot.Height);
                }
                string caption = VisibleDurationCaption;
                if (cursor >= 0)
                    caption += "  |  " + (pinned ? "PINNED" : "Sample") + " X = " + FormatTime(AxisCoordinate(axisSide, x[cursor]));
                else if (overlay) caption += "  |  Each line uses its own scale (see legend)";
                g.DrawString(caption, Font, textBrush, plot.Left, Height - (Compact ? 16 : 24));
            }
        }

        internal string VisibleDurationCaption
        {
            // Compare views deliberately show two time axes. Keep both axes labelled; otherwise
            // the subtitle and X-axis values can look unrelated to the aligned sample shown.
            get
            {
                if (sourceStarts != null)
                    return "Primary: " + FormatTime(sourceEnds[0] - sourceStarts[0]) +
                        " s visible | Second: " + FormatTime(sourceEnds[1] - sourceStarts[1]) + " s visible";
                string side = sourceAxes == null ? "" : axisSide == 0 ? "Primary: " : "Second: ";
                return side + FormatTime(end - start) + " s visible";
            }
        }

        /// <summary>
        /// Lays legend entries left to right and wraps when an entry would pass plot.Right. The
        /// legend is limited to a quarter (compact) or a third of the control height, and it shows
        /// "..." and stops once an entry would overflow. The return value is the height used, which
        /// OnPaint adds to the plot top.
        /// </summary>
        int DrawLegend(Graphics g, Dictionary<int, ScaleRange> ranges)
        {
            float left = plot.Left;
            float top = Compact ? 0 : 7;
            int height = Font.Height + 4;
            float maximumTop = Compact ? Math.Max(height, Height / 4) : Math.Max(height, Height / 3);
            foreach (int c in channels)
            {
                ScaleRange range = ranges[c];
                string text = ChannelReadout(c) + " [" + (manualScales.ContainsKey(c) ? "manual " : "scale ") + Format(range.Minimum) + " .. " + Format(range.Maximum) + "]";
                // Entries wider than the plot are capped to its width, so a single long entry
                // still fits on its own row.
                float width = Math.Min(plot.Width, g.MeasureString(text + "    ", Font).Width);
                if (left > plot.Left && left + width > plot.Right) { left = plot.Left; top += height; }
                if (top + height > maximumTop)
                {
                    using (var brush = new SolidBrush(ForeColor))
                        g.DrawString("...", Font, brush, plot.Right - 18, top - height);
                    break;
                }
                using (var brush = new SolidBrush(GetChannelColor(c)))
                    g.DrawString(text, Font, brush, new RectangleF(left, top, width, height));
                left += width;
            }
            return (int)Math.Min(maximumTop, top + height) - (Compact ? 0 : 7);
        }

        /// <summary>
        /// Lane or legend title: the name, plus the value at this channel's translated cursor when
        /// a cursor exists, with "--" for a missing sample.
        /// </summary>
        string ChannelReadout(int index)
        {
            LogColumn c = log.Columns[index];
            if (cursor < 0) return c.DisplayName;
            double value = c.GetValue(ChannelCursor(index));
            return c.DisplayName + " = " + (double.IsNaN(value) ? "--" : Format(value));
        }

        /// <summary>
        /// Builds value boxes only for a pinned cursor inside the view. It follows OnPaint's lane
        /// geometry to find each value's height, and skips NaN values and points outside the plot.
        /// </summary>
        internal List<SampleLabel> GetSampleLabels(Graphics g)
        {
            var labels = new List<SampleLabel>();
            if (!pinned || log == null || cursor < 0 || channels.Count == 0 || plot.IsEmpty || x[cursor] < start || x[cursor] > end) return labels;
            float lane = plot.Height / (float)(overlay ? 1 : channels.Count);
            for (int panel = 0; panel < channels.Count; panel++)
            {
                int channel = channels[panel];
                int channelCursor = ChannelCursor(channel);
                double value = log.Columns[channel].GetValue(channelCursor);
                if (double.IsNaN(value)) continue;
                float laneTop = plot.Top + (overlay ? 0 : panel * lane);
                float usable = Math.Max(1f, lane - (overlay ? 0 : Compact ? 3f : 14f) - LaneTitleHeight - LaneBottomPadding);
                float pixelY = PixelY(value, GetScaleRange(channel), laneTop + LaneTitleHeight, usable);
                if (pixelY < plot.Top || pixelY > plot.Bottom) continue;
                string text = Format(value);
                SizeF size = g.MeasureString(text, Font);
                var label = new SampleLabel
                {
                    Channel = channel, Text = text,
                    Anchor = new PointF(ChannelPixelX(channel, x[channelCursor]), pixelY)
                };
                // The box is text width plus 10 by font height plus 8, capped to the plot size so
                // the positioning loop always has room.
                SizeF boxSize = new SizeF(
                    Math.Min(plot.Width, (float)Math.Ceiling(size.Width) + 10),
                    Math.Min(plot.Height, Font.Height + 8));
                label.Bounds = PositionSampleLabel(label.Anchor, boxSize, labels);
                labels.Add(label);
            }
            return labels;
        }

        /// <summary>
        /// Tries boxes beside the anchor, right first and then left, stepping away vertically in
        /// box-height-plus-3 increments, alternately down and up. It then tries every column across
        /// the plot in the same way. The first box whose 2-pixel padded rectangle misses all placed
        /// labels wins. If none fits, the box overlaps at the right-hand position.
        /// </summary>
        RectangleF PositionSampleLabel(PointF anchor, SizeF size, List<SampleLabel> placed)
        {
            float right = Math.Max(plot.Left, Math.Min(anchor.X + 10, plot.Right - size.Width));
            float left = Math.Max(plot.Left, Math.Min(anchor.X - size.Width - 10, plot.Right - size.Width));
            float y = Math.Max(plot.Top, Math.Min(anchor.Y - size.Height / 2, plot.Bottom - size.Height));
            float stackStep = size.Height + 3;
            var adjacentColumns = new List<float>();
            for (float cx = plot.Left; cx + size.Width <= plot.Right; cx += size.Width + 6)
                adjacentColumns.Add(cx);
            foreach (var columnCandidates in new[] { new[] { right, left }.AsEnumerable(), adjacentColumns })
                for (int step = 0; step <= (int)Math.Ceiling(plot.Height / stackStep); step++)
                    foreach (int direction in new[] { 1, -1 })
                        foreach (float column in columnCandidates)
                        {
                            float candidateY = Math.Max(plot.Top, Math.Min(y + direction * step * stackStep, plot.Bottom - size.Height));
                            var candidate = new RectangleF(column, candidateY, size.Width, size.Height);
                            var padded = candidate; padded.Inflate(2, 2);
                            if (!placed.Any(other => other.Bounds.IntersectsWith(padded))) return candidate;
                        }
            return new RectangleF(right, y, size.Width, size.Height);
        }

        /// <summary>
        /// Draws every leader line before any box, so no later leader crosses an earlier box. Each
        /// leader ends at the point of its box nearest the anchor.
        /// </summary>
        void DrawSampleLabels(Graphics g)
        {
            var labels = GetSampleLabels(g);
            foreach (var label in labels)
            {
                Color color = GetChannelColor(label.Channel);
                using (var leader = new Pen(color, 1.5f))
                {
                    var target = new PointF(
                        Math.Max(label.Bounds.Left, Math.Min(label.Anchor.X, label.Bounds.Right)),
                        Math.Max(label.Bounds.Top, Math.Min(label.Anchor.Y, label.Bounds.Bottom)));
                    g.DrawLine(leader, label.Anchor, target);
                }
            }
            foreach (var label in labels)
            {
                Color color = GetChannelColor(label.Channel);
                using (var back = new SolidBrush(BackColor))
                using (var brush = new SolidBrush(color))
                using (var edge = new Pen(color))
                {
                    g.FillRectangle(back, label.Bounds);
                    g.DrawRectangle(edge, label.Bounds.X, label.Bounds.Y, label.Bounds.Width, label.Bounds.Height);
                    g.DrawString(label.Text, Font, brush, label.Bounds.X + 5, label.Bounds.Y + 3);
                    g.FillEllipse(brush, label.Anchor.X - 3.5f, label.Anchor.Y - 3.5f, 7, 7);
                    g.DrawEllipse(Pens.White, label.Anchor.X - 3.5f, label.Anchor.Y - 3.5f, 7, 7);
                }
            }
        }

        /// <summary>
        /// Maps the range maximum to top and the minimum to top plus height. A zero span puts the
        /// line mid-lane. Example: range 0..100, top 10, height 200 and value 25 give 10 + 200 ×
        /// 0.75 = 160.
        /// </summary>
        static float PixelY(double value, ScaleRange range, float top, float height)
        {
            double span = range.Maximum - range.Minimum;
            double scaled = span == 0 ? 0.5 : 1 - (value - range.Minimum) / span;
            // A wheel-zoomed manual scale can intentionally exceed context-menu
            // limits. Preserve the outside-lane position, but keep GDI+ within
            // finite float coordinates until the plot naturally pans back.
            return (float)Math.Max(-1000000.0, Math.Min(1000000.0, top + height * scaled));
        }

        /// <summary>
        /// Draws at most one vertical min-max stroke per pixel column, so dense logs cost about one
        /// draw per pixel instead of one per sample. A NaN sample breaks the line, and the next
        /// bucket starts without a connector.
        /// </summary>
        void DrawSeries(Graphics g, Pen pen, LogColumn column, ScaleRange range, int first, int last, float top, float height, int channel)
        {
            // SourceSamples lists the indexes where this column holds a real reading. Only those
            // indexes are drawn, and the span is widened to the nearest real readings outside it.
            if (column.SourceSamples != null)
            {
                // Include the visible source page's physical boundaries so edge pixels
                // can connect to the compact samples on neighbouring pages.
                int firstIndex = Array.BinarySearch(column.SourceSamples, first);
                int lastIndex = Array.BinarySearch(column.SourceSamples, last);
                firstIndex = firstIndex >= 0 ? firstIndex : Math.Max(0, ~firstIndex - 1);
                lastIndex = lastIndex >= 0 ? lastIndex : Math.Min(column.SourceSamples.Length - 1, ~lastIndex);
                first = column.SourceSamples[firstIndex];
                last = column.SourceSamples[lastIndex];
            }
            int bucketPixel = int.MinValue;
            float minY = 0, maxY = 0, firstY = 0, lastY = 0;
            bool hasValue = false, connected = false;
            PointF previous = PointF.Empty;
            for (int i = first; i <= last; i++)
            {
                if (column.SourceSamples != null && Array.BinarySearch(column.SourceSamples, i) < 0)
                    continue;
                double value = column.Values[i];
                if (double.IsNaN(value))
                {
                    if (hasValue) FlushBucket(g, pen, bucketPixel, minY, maxY, firstY, lastY, ref connected, ref previous);
                    hasValue = false; connected = false; continue;
                }
                // Off-screen samples collapse into a column one pixel past either edge, so the
                // connector into the view keeps its slope and the clip hides the rest.
                int pixel = (int)Math.Max(plot.Left - 1f, Math.Min(plot.Right + 1f, ChannelPixelX(channel, x[i])));
                float py = PixelY(value, range, top, height);
                // Reaching a new pixel column flushes the previous bucket before starting this
                // one.
                if (hasValue && pixel != bucketPixel)
                {
                    FlushBucket(g, pen, bucketPixel, minY, maxY, firstY, lastY, ref connected, ref previous);
                    hasValue = false;
                }
                if (!hasValue) { bucketPixel = pixel; firstY = lastY = maxY = minY = py; hasValue = true; }
                else { minY = Math.Min(minY, py); maxY = Math.Max(maxY, py); lastY = py; }
            }
            if (hasValue) FlushBucket(g, pen, bucketPixel, minY, maxY, firstY, lastY, ref connected, ref previous);
        }

        /// <summary>
        /// Joins the previous bucket's last point to this bucket's first value, draws the vertical
        /// extent, and marks the last value with a small dot. The end point is remembered for the
        /// next connector.
        /// </summary>
        static void FlushBucket(Graphics g, Pen pen, int xPixel, float minY, float maxY,
            float firstY, float lastY, ref bool connected, ref PointF previous)
        {
            var current = new PointF(xPixel, firstY);
            if (connected) g.DrawLine(pen, previous, current);
            g.DrawLine(pen, xPixel, minY, xPixel, maxY);
            g.FillEllipse(pen.Brush, xPixel - 1.2f, lastY - 1.2f, 2.4f, 2.4f);
            previous = new PointF(xPixel, lastY); connected = true;
        }

        /// <summary>
        /// Maps a time to a plot pixel on the navigation axis, falling back to linear time when the
        /// projection is not increasing.
        /// </summary>
        float PixelX(double value)
        {
            double a = AxisCoordinate(axisSide, start), b = AxisCoordinate(axisSide, end);
            return b <= a
                ? plot.Left + (float)((value - start) / (end - start) * plot.Width)
                : plot.Left + (float)((AxisCoordinate(axisSide, value) - a) / (b - a) * plot.Width);
        }

        /// <summary>
        /// Returns the first index whose x value is at least value, or x.Length when every sample
        /// is smaller.
        /// </summary>
        int LowerBound(double value)
        {
            int low = 0, high = x.Length;
            while (low < high)
            {
                int mid = low + (high - low) / 2;
                if (x[mid] < value) low = mid + 1;
                else high = mid;
            }
            return low;
        }

        /// <summary>
        /// Returns -1 with no axis and clamps values outside the data to the end samples. Ties go
        /// to the earlier sample. Example: x {0,1,2} and 1.5 give LowerBound 2, and 0.5 &lt;= 0.5
        /// selects index 1.
        /// </summary>
        public int NearestIndex(double value)
        {
            if (x == null || x.Length == 0) return -1;
            int index = LowerBound(value);
            if (index == 0) return 0;
            if (index == x.Length) return x.Length - 1;
            return value - x[index - 1] <= x[index] - value ? index - 1 : index;
        }

        /// <summary>
        /// Scrubbing takes precedence over dragging. The scrub clamps the pointer into the plot and
        /// re-pins, while a drag only updates the highlight. Plain hover follows the pointer only
        /// while nothing is pinned.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (x == null || channels.Count == 0) return;
            if (scrubbing)
            {
                UpdateEdgePan(e.X);
                SelectAt(Math.Max(plot.Left, Math.Min(plot.Right, e.X)), true);
                return;
            }
            if (dragStart >= 0)
            {
                dragEnd = Math.Max(plot.Left, Math.Min(plot.Right, e.X));
                Invalidate();
                return;
            }
            if (pinned || !plot.Contains(e.Location)) return;
            SelectAt(e.X, false);
        }

        /// <summary>
        /// Pins or unpins the sample nearest the pixel and reports it through SampleChanged.
        /// </summary>
        void SelectAt(int pixel, bool pin)
        {
            cursor = NearestIndex(TimeAtPixel(pixel));
            pinned = pin;
            Invalidate();
            if (SampleChanged != null) SampleChanged(cursor);
        }

        /// <summary>
        /// The timer runs only while a captured scrub holds the pointer within 18 pixels of either
        /// plot edge.
        /// </summary>
        void UpdateEdgePan(int pixel)
        {
            scrubPixel = pixel;
            edgePanTimer.Enabled = scrubbing && Capture && (
                pixel <= plot.Left + 18 || pixel >= plot.Right - 18);
        }

        /// <summary>
        /// Each tick pans 4% of the view toward the edge being held and re-selects at the held
        /// pixel, so the cursor moves with the data. The timer stops itself once scrubbing ends or
        /// the pointer leaves the edge zones.
        /// </summary>
        internal void AdvanceEdgePan()
        {
            if (!scrubbing || !Capture || x == null || channels.Count == 0)
            { edgePanTimer.Stop(); return; }
            int direction = scrubPixel <= plot.Left + 18 ? -1 : scrubPixel >= plot.Right - 18 ? 1 : 0;
            if (direction == 0) { edgePanTimer.Stop(); return; }
            Pan(direction * 0.040);
            SelectAt(Math.Max(plot.Left, Math.Min(plot.Right, scrubPixel)), true);
        }

        /// <summary>
        /// Takes focus so the arrow and zoom keys work. The right button is left to the context
        /// menu. A double-click starts a highlight-zoom drag, and a single click starts scrubbing
        /// with a pinned cursor.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            if (e.Button == MouseButtons.Right) return;
            if (x != null && channels.Count > 0 && e.Button == MouseButtons.Left && plot.Contains(e.Location))
            {
                Capture = true;
                if (e.Clicks >= 2)
                {
                    edgePanTimer.Stop();
                    scrubbing = false;
                    dragStart = dragEnd = e.X;
                    return;
                }
                scrubbing = true; dragStart = dragEnd = -1;
                UpdateEdgePan(e.X);
                SelectAt(e.X, true);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            if (scrubbing)
            {
                SelectAt(Math.Max(plot.Left, Math.Min(plot.Right, e.X)), true);
                scrubbing = false;
                edgePanTimer.Stop();
                Capture = false;
                return;
            }
            // Drags of 6 pixels or less count as clicks and pin the sample. Longer drags become a
            // zoom to the highlighted fraction of the plot, handled by the event's owner when one
            // is attached.
            if (dragStart < 0) return;
            int startPixel = dragStart, endPixel = Math.Max(plot.Left, Math.Min(plot.Right, e.X));
            dragStart = dragEnd = -1;
            Capture = false;
            if (Math.Abs(endPixel - startPixel) > 6)
            {
                double left = (double)(Math.Min(startPixel, endPixel) - plot.Left) / plot.Width;
                double right = (double)(Math.Max(startPixel, endPixel) - plot.Left) / plot.Width;
                if (HighlightZoom != null) HighlightZoom(left, right);
                else SetRange(TimeAtFraction(left), TimeAtFraction(right));
            }
            else if (plot.Contains(e.Location)) SelectAt(endPixel, true);
            Invalidate();
        }

        /// <summary>
        /// Losing capture, for example to another window, cancels any scrub, edge pan or highlight
        /// in progress.
        /// </summary>
        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            if (!Capture) { scrubbing = false; edgePanTimer.Stop(); dragStart = dragEnd = -1; Invalidate(); }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Wheel movement away from the user (positive delta) zooms in to 80% of the width, and
            // the opposite direction zooms out by 1.25.
            double factor = e.Delta > 0 ? 0.8 : 1.25;
            if (e.Delta == 0) return;
            if (WheelZoomRequested != null) WheelZoomRequested(factor); else Zoom(factor);
        }

        /// <summary>
        /// Marks Left and Right as input keys so they reach OnKeyDown instead of moving focus to
        /// another control.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            if (keyData == Keys.Left || keyData == Keys.Right) return true;
            return base.IsInputKey(keyData);
        }

        /// <summary>
        /// Arrow keys pan by 20% of the view, Home resets the zoom, plus zooms in to 80% and minus
        /// requests a zoom out.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Left) Pan(-0.2);
            if (e.KeyCode == Keys.Right) Pan(0.2);
            if (e.KeyCode == Keys.Home) RequestResetZoom();
            if (e.KeyCode == Keys.Add || e.KeyCode == Keys.Oemplus) Zoom(0.8);
            if (e.KeyCode == Keys.Subtract || e.KeyCode == Keys.OemMinus) RequestZoomOut();
        }

        /// <summary>
        /// An attached handler replaces the local reset, so the owner can apply it elsewhere.
        /// </summary>
        void RequestResetZoom()
        {
            if (ResetZoomRequested != null) ResetZoomRequested();
            else ResetView();
        }

        void RequestZoomOut()
        {
            if (ZoomOutRequested != null) ZoomOutRequested();
            else Zoom(1.25);
        }

        /// <summary>
        /// Formatting uses the invariant culture: FormatTime always shows two decimals, and Format
        /// shows up to three, so 12.34567 becomes "12.346" and 5 becomes "5".
        /// </summary>
        public static string FormatTime(double value) { return value.ToString("0.00", CultureInfo.InvariantCulture); }
        public static string Format(double value) { return value.ToString("0.###", CultureInfo.InvariantCulture); }
    }
}
