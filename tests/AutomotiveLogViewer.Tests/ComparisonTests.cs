/*
 * Drives the main form through the Ui helper to check that it handles a second log. The second
 * log's channels are paired with the primary's, and side-by-side and overlay views zoom and scroll
 * each side separately. Manual and automatic shifts move only the second log, and a CSV reference
 * joins a native timeline. Removing the second log restores the primary, and a saved comparison
 * returns on restart. Private form state is read by field name, so renaming those fields breaks
 * these tests.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace AutomotiveLogViewer.Tests
{
    public class ComparisonTests
    {
        /// <summary>
        /// This reads the form's private comparison graph list, which holds eight graphs once the
        /// tab is built.
        /// </summary>
        static List<GraphView> Comparison(Ui ui) { return ui.Get<List<GraphView>>("comparisonGraphs"); }

        [Fact]
        public void AttachingASecondLogPairsItsChannels()
        {
            Ui.Run(ui =>
            {
                // Two copies of the same five-channel log give one pair per channel, which the
                // summary reports as 5 channel pairs.
                ui.Start(ui.File("a.csv", Logs.Small), ui.File("b.csv", Logs.Small), ui.Paid());
                Assert.Equal("a.csv | Second log: b.csv | original timestamps + manual shifts | 5 channel pairs", ui.Text("summary"));
                Assert.StartsWith("Alignment: primary 0.00 s / second 0.00 s", ui.Text("status"));
                LogData log = ui.Get<LogData>("log");
                // Panel 0 starts on the TPS pair and panel 1 on the RPM pair.
                Assert.Equal(new[] { "TPS", "Second log: TPS" }, ui.Get<HashSet<int>[]>("graphChannels")[0].OrderBy(c => c).Select(c => log.Columns[c].Name));
                Assert.Equal(new[] { "RPM", "Second log: RPM" }, ui.Get<HashSet<int>[]>("graphChannels")[1].OrderBy(c => c).Select(c => log.Columns[c].Name));
                var second = ui.Find<CheckedListBox>("SecondChannels");
                Assert.Equal(new[] { "Second log: TPS" }, second.CheckedItems.Cast<string>());
                // A height above zero on the list's container means the second channel list is
                // laid out and visible.
                Assert.True(second.Parent.Parent.Parent.Height > 0);

                // Even with a licence, attaching with no primary log is refused through a message
                // box.
                ui.Start(null, null, ui.Paid());
                Assert.Contains("Open a primary log before attaching a second log.", Ui.AnswerMessageBox(() => ui.Call("AttachSecondLog", ui.File("b.csv", Logs.Small))));
                // Without a licence the CSV reference button is disabled, and attaching gives the
                // paid notice instead of a message box.
                ui.Start(ui.File("a.csv", Logs.Small));
                Assert.False(ui.Find<Button>("AttachCsvReference").Enabled);
                ui.Call("AttachSecondLog", ui.File("b.csv", Logs.Small));
                Assert.StartsWith("Second log requires a paid single-PC serial.", ui.Text("configurationNotice"));
            });
        }

        [Fact]
        public void SideBySideMovesEachSideOnItsOwnAndTheScrollBarMovesBoth()
        {
            Ui.Run(ui =>
            {
                ui.Start(ui.File("a.csv", Logs.WithPeak(4)), ui.File("b.csv", Logs.WithPeak(5).Replace("\n10.0,", "\n10.0,").Replace("Time (s)", "Time (s)")), ui.Paid());
                // With two graphs, only the first two comparison rows show: graphs 0 to 3 are
                // visible and graph 4's frame is hidden.
                ui.Get<NumericUpDown>("graphCount").Value = 2;
                ui.Find<Button>("CompareCsv").PerformClick();
                Assert.Same(ui.Get<TabPage>("comparisonPage"), ui.Get<TabControl>("views").SelectedTab);
                List<GraphView> graphs = Comparison(ui);
                Assert.Equal(8, graphs.Count);
                Assert.True(graphs[3].Parent.Visible);
                Assert.False(graphs[4].Parent.Visible);
                LogData log = ui.Get<LogData>("log");
                // Graphs 2 and 3 form panel 1, which holds the RPM pair, one log per side.
                Assert.Equal(new[] { "RPM" }, ChannelNames(graphs[2], log));
                Assert.Equal(new[] { "Second log: RPM" }, ChannelNames(graphs[3], log));
                // Zooming in on one second-side graph zooms every second-side graph from 10 s to 8
                // s, while the primary side keeps 10 s.
                Ui.Raise(graphs[1], "OnKeyDown", new KeyEventArgs(Keys.Add));
                Assert.Equal(8, graphs[3].ViewEnd - graphs[3].ViewStart, 6);
                Assert.Equal(10, graphs[2].ViewEnd - graphs[2].ViewStart, 6);
                // Moving right on a second-side graph moves every second-side graph to start at 2,
                // and the primary stays at 0.
                Ui.Raise(graphs[3], "OnKeyDown", new KeyEventArgs(Keys.Right));
                Assert.Equal(2, graphs[1].ViewStart, 6);
                Assert.Equal(0, graphs[0].ViewStart, 6);
                // The primary is zoomed as well, so the shared scroll bar has room to move. After
                // the scroll bar is set to 0, the primary starts at 0 and the second side at 1.
                Ui.Raise(graphs[2], "OnKeyDown", new KeyEventArgs(Keys.Add));
                var scroll = ui.Find<HScrollBar>("TimeScroll");
                scroll.Value = 0;
                Ui.Idle();
                Assert.Equal(new[] { 0.0, 1.0 }, new[] { graphs[0].ViewStart, graphs[1].ViewStart });
                ui.Find<NumericUpDown>("SecondShiftSeconds").Value = 2;
                // The shift is applied after the value changes, so the test waits for the status
                // to report it before resetting.
                Ui.Pump(() => ui.Text("status").StartsWith("Alignment: primary 0.00 s / second 2.00 s"));
                ui.Find<Button>("ResetLogZoom").PerformClick();
                // With a 2 s shift, the second log's 0 to 10 s becomes 2 to 12. A reset then lines
                // both sides up on the shared span from 0 to 12.
                Assert.Equal(new[] { 0.0, 12.0 }, new[] { Comparison(ui)[2].ViewStart, Comparison(ui)[2].ViewEnd });
                Assert.Equal(new[] { 0.0, 12.0 }, new[] { Comparison(ui)[3].ViewStart, Comparison(ui)[3].ViewEnd });
            });
        }

        static string[] ChannelNames(GraphView graph, LogData log)
        {
            var channels = (List<int>)typeof(GraphView).GetField("channels", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(graph);
            return channels.Select(c => log.Columns[c].Name).ToArray();
        }

        [Fact]
        public void OverlayDrawsEachLogOverItsOwnWindow()
        {
            Ui.Run(ui =>
            {
                ui.Start(ui.File("a.csv", Logs.WithPeak(4)), ui.File("b.csv", Logs.WithPeak(5)), ui.Paid());
                ui.Find<Button>("CompareCsv").PerformClick();
                // 1500 on the second zoom slider reads as 22.4x. 10 s divided by 22.4 is about
                // 0.446, shown as 0.45 s visible.
                ui.Find<TrackBar>("SecondZoomSlider").Value = 1500;
                Ui.Idle();
                ui.Find<Button>("ShowOverlay").PerformClick();
                // Overlay selects the first tab and draws both logs in main graph 0, each over its
                // own window.
                Assert.Equal(0, ui.Get<TabControl>("views").SelectedIndex);
                Assert.Equal(new[] { "TPS", "Second log: TPS" }, ChannelNames(ui.Graph(0), ui.Get<LogData>("log")));
                Assert.Equal("Primary: 10.00 s visible | Second: 0.45 s visible", ui.Graph(0).VisibleDurationCaption);
                Assert.Equal("Primary zoom 1.0x", Label(ui, "Primary zoom"));
                Assert.Equal("Second zoom 22.4x", Label(ui, "Second zoom"));
                var scale = ui.Find<ComboBox>("PrimaryTimeScale");
                // Choosing a visible span for the primary changes only the primary's window, and
                // the second keeps 0.45 s.
                scale.SelectedItem = scale.Items.Cast<object>().Single(o => o.ToString() == "5.00 s visible");
                Ui.Idle();
                Assert.Equal("Primary: 5.00 s visible | Second: 0.45 s visible", ui.Graph(0).VisibleDurationCaption);
            });
        }

        static string Label(Ui ui, string start)
        {
            // The label is found by its text prefix. Single throws if no label or several labels
            // match.
            return ui.Get<TableLayoutPanel>("alignmentPanel").Controls.Cast<Control>().Single(c => c.Text.StartsWith(start)).Text;
        }

        [Fact]
        public void ManualAndAutomaticAlignmentShiftTheSecondLog()
        {
            Ui.Run(ui =>
            {
                // The second log repeats the last time, so the pinned end maps back to a row that the
                // primary log does not hold, and its channels read their last sample there.
                ui.Start(ui.File("a.csv", Logs.WithPeak(4)), ui.File("b.csv", Logs.WithPeak(5) + "10.0,1000,21.0\n10.0,1000,22.0\n"), ui.Paid());
                // Pressing and releasing at the right edge pins the cursor on the last sample,
                // which the label later shows as row 101 at X = 10.00.
                Ui.Mouse(ui.Graph(0), "OnMouseDown", 0.99);
                Ui.Mouse(ui.Graph(0), "OnMouseUp", 1.0);
                // Slider step 1 is a 0.01 s shift. The combined time column's maximum moves from
                // 10.0 to 10.01.
                ui.Find<TrackBar>("SecondShiftSlider").Value = 1;
                Ui.Pump(() => ui.Text("status").StartsWith("Alignment: primary 0.00 s / second 0.01 s"));
                Assert.Equal(10.01, ui.Get<LogData>("log").Columns[0].Maximum, 6);
                ui.Find<Button>("ResetAlignment").PerformClick();
                Ui.Pump(() => ui.Text("status").StartsWith("Alignment: primary 0.00 s / second 0.00 s"));
                Assert.Equal("PINNED 101  |  X = 10.00", ui.Text("cursorLabel"));
                // The pinned row shows 22, the second log's last repeated sample at time 10.0.
                Assert.Equal("22", ui.Get<DataGridView>("values").Rows[0].Cells[1].Value);

                // The RPM peaks of the two logs are 1 s apart, so the automatic estimate sets the
                // second shift to -1.00 s.
                ui.Find<Button>("AutoAlignPeaks").PerformClick();
                Ui.Pump(() => ui.Text("status").StartsWith("Alignment: primary 0.00 s / second -1.00 s"));
                Assert.StartsWith("Auto alignment estimate: RPM peaks; second shift -1.00 s.", ui.Text("configurationNotice"));
                // Side by side after the shift, then a shift while one side is zoomed: the pinned
                // cursor reads the second log's sample at its own aligned time.
                ui.Find<Button>("CompareCsv").PerformClick();
                Ui.Mouse(ui.Graph(0), "OnMouseDown", 0.45);
                Ui.Mouse(ui.Graph(0), "OnMouseUp", 0.45);
                int secondTps = ui.Get<LogData>("log").Columns.FindIndex(c => c.Name == "Second log: TPS");
                // The second log's TPS cursor must land on the selected row, both before and after
                // a shift made while the second side is zoomed.
                Assert.Equal(ui.Get<int>("selectedRow"), ui.Graph(0).ChannelCursor(secondTps));
                ui.Find<TrackBar>("SecondZoomSlider").Value = 1500;
                ui.Find<NumericUpDown>("SecondShiftSeconds").Value = -0.5M;
                Ui.Pump(() => ui.Text("status").StartsWith("Alignment: primary 0.00 s / second -0.50 s"));
                Assert.Equal(ui.Get<int>("selectedRow"), ui.Graph(0).ChannelCursor(secondTps));

                // Without RPM in the primary log, auto align reports why and leaves the shift at
                // 0. No status change follows, so the test idles instead of waiting on a
                // condition.
                ui.Start(ui.File("a.csv", Logs.Small.Replace("RPM", "Speed")), ui.File("b.csv", Logs.WithPeak(5)), ui.Paid());
                ui.Find<Button>("AutoAlignPeaks").PerformClick();
                Ui.Idle(300);
                Assert.StartsWith("Auto align requires RPM in both logs. MAP and trace-shape fallback are not used.", ui.Text("configurationNotice"));
                Assert.Equal(0, ui.Find<NumericUpDown>("SecondShiftSeconds").Value);
            });
        }

        [Fact]
        public void CsvReferenceJoinsANativeTimeline()
        {
            Ui.Run(ui =>
            {
                string native = Path.Combine(ui.Folder, "run.kdlg");
                // The native file and a five-row CSV at 0.1 s steps are matched by time into one
                // log with "CSV reference:" columns. No second log is created.
                File.WriteAllBytes(native, Native.Timeline(5));
                string csv = ui.File("ref.csv", "Time (s),RPM,TPS\n0.000,900,1\n0.100,950,2\n0.200,990,3\n0.300,1000,4\n0.400,1100,5\n");
                ui.Start(native, csv, ui.Paid());
                Assert.Equal("run.kdlg | CSV reference: ref.csv | times matched", ui.Text("summary"));
                Assert.Contains("CSV reference: RPM", ui.Get<LogData>("log").Columns.Select(c => c.Name));
                Assert.Contains("RAW offset 302 - possible TC.Press (byte 0-255) - UNVERIFIED", ui.Find<CheckedListBox>("PrimaryChannels").Items.Cast<string>().Select(s => s.Substring("KTuner | ".Length)));
                Assert.Null(ui.Get<LogData>("secondLog"));
            });
        }

        [Fact]
        public void RemovingTheSecondLogLeavesThePrimaryAsItWas()
        {
            Ui.Run(ui =>
            {
                ui.Start(ui.File("a.csv", Logs.Small), ui.File("b.csv", Logs.Small), ui.Paid());
                ui.Find<Button>("CompareCsv").PerformClick();
                ui.Find<Button>("OpenDashboard").PerformClick();
                // Removing the second log returns the dashboard to the primary's own names and the
                // summary to a single log. Because the dashboard tab was selected, it stays
                // selected after the Comparison tab is removed.
                ui.Find<Button>("RemoveCsvReference").PerformClick();
                Assert.Equal(new[] { "RPM", "MAP(mBar)", "TPS", "AF", "ECT" }, ui.Get<DashboardPanel>("dashboard").SelectedNames);
                Assert.StartsWith("a.csv  |  7 samples  |  6 numeric channels", ui.Text("summary"));
                Assert.DoesNotContain(ui.Get<TabPage>("comparisonPage"), ui.Get<TabControl>("views").TabPages.Cast<TabPage>());
                Assert.Same(ui.Get<TabPage>("dashboardPage"), ui.Get<TabControl>("views").SelectedTab);
                Assert.Empty(ui.Find<CheckedListBox>("SecondChannels").Items);
                Assert.Equal("Second log removed. Primary log remains open; neither input file was changed.", ui.Text("status"));
            });
        }

        [Fact]
        public void RememberedSecondLogAndComparisonComeBack()
        {
            Ui.Run(ui =>
            {
                ui.Start(ui.File("a.csv", Logs.WithPeak(4)), ui.File("b.csv", Logs.WithPeak(5)), ui.Paid());
                ui.Find<Button>("CompareCsv").PerformClick();
                // The shift and the open Comparison tab are saved, then a start with no files
                // restores both logs, the 1.25 s shift and the selected tab.
                ui.Find<NumericUpDown>("SecondShiftSeconds").Value = 1.25M;
                Ui.Pump(() => ui.Text("status").StartsWith("Alignment: primary 0.00 s / second 1.25 s"));
                ui.Find<Button>("SaveConfiguration").PerformClick();
                Ui.Pump(() => ui.Text("configurationNotice").StartsWith("Configuration saved"));
                ui.Start(null, null, ui.Paid());
                Assert.Equal("Last graph configuration restored.", ui.Text("configurationNotice"));
                Assert.StartsWith("a.csv | Second log: b.csv", ui.Text("summary"));
                Assert.Same(ui.Get<TabPage>("comparisonPage"), ui.Get<TabControl>("views").SelectedTab);
                Assert.Equal(1.25M, ui.Find<NumericUpDown>("SecondShiftSeconds").Value);
                Assert.StartsWith("Alignment: primary 0.00 s / second 1.25 s", ui.Text("status"));
            });
        }
    }
}
