/*
 * Shows logged values for a chosen set of log columns, one colored tile per column, at the sample
 * picked in the main window. SetLog fills the checked list with column names and pre-checks up to
 * eight columns. Checking an item, Select all, Clear and RestoreSelection each update the shared
 * selected set and then call RebuildTiles, which recreates every tile in column order.
 * UpdateSample stores the sample index and header text, then RefreshValues reads one value per
 * tile, optionally mapping the row per column through SampleSelector. While the updating flag is
 * set, the ItemCheck handler does nothing, so bulk check changes rebuild the tiles only once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace AutomotiveLogViewer {
  public sealed class DashboardPanel : UserControl {
    private readonly Func<int, Color> getColor;
    private readonly CheckedListBox channels = new CheckedListBox();
    private readonly FlowLayoutPanel tiles = new FlowLayoutPanel();
    private readonly Label sample = new Label();
    /// <summary>
    /// Holds column indices; a list item's index equals its column index because SetLog adds the
    /// items in column order.
    /// </summary>
    private readonly HashSet<int> selected = new HashSet<int>();
    /// <summary>
    /// Maps column index to its tile; it is emptied and refilled on every selection change, never
    /// patched.
    /// </summary>
    private readonly Dictionary<int, ValueTile> displayed =
      new Dictionary<int, ValueTile>();
    private LogData log;
    private bool updating;
    /// <summary>
    /// -1 means no sample is chosen, and every tile shows "--".
    /// </summary>
    private int sampleIndex = -1;

    public DashboardPanel(Func<int, Color> colorProvider) {
      if (colorProvider == null) throw new ArgumentNullException("colorProvider");
      getColor = colorProvider;
      Name = "ValueDashboard";
      Dock = DockStyle.Fill;
      AutoScaleMode = AutoScaleMode.Dpi;
      Font = new Font("Segoe UI", 9f);
      BackColor = Color.FromArgb(239, 243, 248);
      TableLayoutPanel host = new TableLayoutPanel{Dock=DockStyle.Fill, ColumnCount=2,
        RowCount=2, Padding=new Padding(12)};
      host.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220f));
      host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
      host.RowStyles.Add(new RowStyle(SizeType.Absolute, 55f));
      host.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
      Controls.Add(host);
      sample.Name = "DashboardSample"; sample.Dock = DockStyle.Fill;
      sample.Text = "Open a CSV in the main window, then click or drag a graph." +
        Environment.NewLine +
        "Tiles show logged sample values, not live vehicle readings.";
      host.Controls.Add(sample, 0, 0); host.SetColumnSpan(sample, 2);

      TableLayoutPanel selector = new TableLayoutPanel{Dock=DockStyle.Fill,
        ColumnCount=1, RowCount=3, Padding=new Padding(0,0,10,0)};
      selector.RowStyles.Add(new RowStyle(SizeType.Absolute, 25f));
      selector.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
      selector.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));
      selector.Controls.Add(new Label{Text="DASHBOARD CHANNELS", Dock=DockStyle.Fill},0,0);
      channels.Name = "DashboardChannels"; channels.Dock = DockStyle.Fill;
      channels.CheckOnClick = true; channels.HorizontalScrollbar = true;
      // ItemCheck fires before the list's state changes, so e.NewValue, not the checked items,
      // says what the set must become.
      channels.ItemCheck += delegate(object sender, ItemCheckEventArgs e) {
        if (updating) return;
        if (e.NewValue == CheckState.Checked) selected.Add(e.Index);
        else selected.Remove(e.Index);
        RebuildTiles();
      };
      selector.Controls.Add(channels,0,1);
      FlowLayoutPanel buttons = new FlowLayoutPanel{Dock=DockStyle.Fill,
        WrapContents=false};
      Button all = new Button{Text="Select all", Width=96, Height=30};
      Button none = new Button{Text="Clear", Width=85, Height=30};
      all.Click += delegate { SetAll(true); };
      none.Click += delegate { SetAll(false); };
      buttons.Controls.AddRange(new Control[] { all, none });
      selector.Controls.Add(buttons, 0, 2);
      host.Controls.Add(selector, 0, 1);

      tiles.Name = "DashboardTiles"; tiles.Dock = DockStyle.Fill;
      tiles.BackColor = Color.FromArgb(18, 24, 34);
      tiles.AutoScroll = true; tiles.Padding = new Padding(6);
      host.Controls.Add(tiles, 1, 1);
      // Widths depend on the panel width, so tiles are resized whenever the panel is.
      tiles.Resize += delegate { SizeTiles(); };
      AppTheme.Apply(this);
    }

    public void SetLog(LogData data) {
      // Passing the same log again keeps the current selection and sample instead of resetting
      // them.
      if (ReferenceEquals(log, data)) return;
      log = data; sampleIndex = -1; selected.Clear();
      updating = true; channels.Items.Clear();
      if (log != null)
        for (int i=0;i<log.Columns.Count;i++) {
          // Count is checked before the add, so at most eight columns are preset. For example,
          // with the time column at 0 and twelve columns, columns 1 to 8 start checked.
          bool preset = i != log.SuggestedTimeColumn && selected.Count < 8;
          if (preset) selected.Add(i);
          channels.Items.Add(log.Columns[i].DisplayName, preset);
        }
      // The flag is cleared only after the list is filled, so the handler cannot alter the set
      // built above.
      updating = false; AccessibleName = log == null ? "Value dashboard" :
        "Value dashboard - " + log.FileName;
      RebuildTiles(); UpdateSample(-1, false, "");
    }
    public void UpdateSample(int index, bool pinned, string axisDescription) {
      // -1 clears the sample; any non-negative index needs a loaded log and must be below
      // RowCount.
      if (index < -1 || (index >= 0 && (log == null || index >= log.RowCount)))
        throw new ArgumentOutOfRangeException("index");
      sampleIndex = index;
      sample.Text = index < 0 ? "Click or drag a graph in the main window to " +
        "display sample values." + Environment.NewLine +
        "Tiles show logged data, not live vehicle readings. Missing values " +
        "display --." :
        (pinned ? "PINNED" : "PREVIEW") + " | Sample " + index + " | " +
        axisDescription + Environment.NewLine +
        "Drag in any graph to update these values. Channel names retain " +
        "the CSV units.";
      RefreshValues();
    }
    public void RefreshColors() {
      foreach (KeyValuePair<int,ValueTile> pair in displayed)
        pair.Value.LineColor = getColor(pair.Key);
    }
    /// <summary>
    /// Returns raw column Names, not DisplayNames, in ascending column order; RestoreSelection
    /// matches on the same Name.
    /// </summary>
    internal string[] SelectedNames {
      get { return log == null ? new string[0] :
        selected.OrderBy(delegate (int i) { return i; })
          .Select(delegate (int i) { return log.Columns[i].Name; })
          .ToArray(); }
    }
    /// <summary>
    /// Columns whose Name is absent from names are unchecked, and names that match no column are
    /// ignored.
    /// </summary>
    internal void RestoreSelection(string[] names) {
      if (log == null || names == null) return;
      updating = true; selected.Clear();
      for (int i=0;i<log.Columns.Count;i++) {
        bool enabled = names.Contains(log.Columns[i].Name);
        channels.SetItemChecked(i, enabled);
        if (enabled) selected.Add(i);
      }
      updating = false; RebuildTiles();
    }
    private void SetAll(bool check) {
      updating = true; selected.Clear();
      for (int i=0;i<channels.Items.Count;i++) {
        channels.SetItemChecked(i, check);
        if (check) selected.Add(i);
      }
      updating = false; RebuildTiles();
    }
    private void RebuildTiles() {
      tiles.SuspendLayout();
      try {
        // Old tiles are disposed before the clear so that their fonts are released.
        foreach (ValueTile tile in displayed.Values) tile.Dispose();
        displayed.Clear(); tiles.Controls.Clear();
        foreach (int i in selected.OrderBy(delegate (int v) { return v; })) {
          ValueTile tile = new ValueTile(log.Columns[i].DisplayName,
            getColor(i));
          displayed.Add(i, tile); tiles.Controls.Add(tile);
        }
        SizeTiles(); RefreshValues();
      } finally { tiles.ResumeLayout(); }
    }
    private void SizeTiles() {
      // The scrollbar width is always subtracted, so the column count does not change when the
      // scrollbar appears.
      int available = Math.Max(1, tiles.ClientSize.Width - tiles.Padding.Horizontal -
        SystemInformation.VerticalScrollBarWidth);
      // For example, a client width of 900 with 12 pixels of padding and a 17-pixel scrollbar
      // gives 871 available, 4 columns and tiles 205 wide. The 12 subtracted matches the tile's
      // 6-pixel margin on each side.
      int columns = Math.Max(1, available / 200);
      int width = Math.Max(1, (available / columns) - 12);
      foreach (ValueTile tile in displayed.Values) tile.Width = width;
    }
    /// <summary>
    /// Maps a column index to the row to read; when it is null, every tile reads sampleIndex.
    /// </summary>
    internal Func<int,int> SampleSelector { get; set; }
    private void RefreshValues() {
      foreach (KeyValuePair<int,ValueTile> pair in displayed) {
        // A negative row yields NaN, which is shown as "--" just like a missing logged value.
        int row = sampleIndex < 0 ? -1 : SampleSelector == null ? sampleIndex :
          SampleSelector(pair.Key);
        double value = row < 0 ? double.NaN : log.Columns[pair.Key].GetValue(row);
        pair.Value.ValueText = double.IsNaN(value) ? "--" : GraphView.Format(value);
      }
    }
  }
  internal sealed class ValueTile : Control {
    private string valueText = "--";
    private readonly Font valueFont = new Font("Segoe UI", 24f, FontStyle.Bold);
    private Color lineColor;
    public string ValueText { get { return valueText; }
      // Screen readers get the channel name and the current value together.
      set { valueText = value; AccessibleDescription = Text + ": " + value;
        Invalidate(); } }
    public Color LineColor { get { return lineColor; }
      set { lineColor = value; Invalidate(); } }
    public ValueTile(string channel, Color color) {
      Text = channel; AccessibleName = channel; LineColor = color;
      Size = new Size(190, 112); Margin = new Padding(6);
      BackColor = AppTheme.Surface; Font = new Font("Segoe UI", 10f);
      DoubleBuffered = true; SetStyle(ControlStyles.ResizeRedraw, true);
    }
    protected override void OnPaint(PaintEventArgs e) {
      // A 5-pixel bar in the channel's color runs down the left edge.
      base.OnPaint(e); using (SolidBrush bar = new SolidBrush(lineColor))
        e.Graphics.FillRectangle(bar, 0, 0, 5, Height);
      // NoPrefix stops an ampersand in a channel name from being drawn as an accelerator
      // underline.
      TextRenderer.DrawText(e.Graphics, Text, Font,
        new Rectangle(14, 10, Math.Max(1, Width - 25), 27), AppTheme.Text,
        TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
      TextRenderer.DrawText(e.Graphics, valueText, valueFont,
        new Rectangle(12, 41, Math.Max(1, Width - 23), 58), lineColor,
        TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix |
        TextFormatFlags.VerticalCenter);
    }
    protected override void Dispose(bool disposing) {
      // Disposes both the large value font and the 10-point font that the constructor created for
      // this tile.
      if (disposing) { valueFont.Dispose(); Font.Dispose(); } base.Dispose(disposing);
    }
  }
}
