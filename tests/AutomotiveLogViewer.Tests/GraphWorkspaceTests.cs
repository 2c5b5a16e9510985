/*
 * Exercises the graph workspace of MainForm: importing delimited, native and broken files, help,
 * per-graph channel editing, and the cursor and view range shared by all visible graphs. It also
 * covers colours, manual scales, the X axis choice, zoom, time shift and PNG export. Most tests
 * load the seven-sample pull.csv, whose X runs from 0.0 to 0.6 in 0.1 steps. A mouse fraction f
 * therefore maps to X = 0.6 f and to sample 10 × X. Native builds the byte images that the
 * native-log test opens.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace AutomotiveLogViewer.Tests
{
    public class GraphWorkspaceTests
    {
        [Fact]
        public void OpenedLogsReplaceTheShownOneAndBadFilesKeepIt()
        {
            Ui.Run(ui =>
            {
                ui.Start(ui.File("pull.csv", Logs.Small));
                string tsv = ui.File("run.tsv", Logs.Small.Replace(',', '\t'));
                // Dropping a file on the form opens it. Pump waits until the summary names the
                // dropped file, and the summary ends with the detected separator.
                Ui.Raise(ui.Form, "OnDragDrop", new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { tsv }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
                Ui.Pump(() => ui.Text("summary").StartsWith("run.tsv"));
                Assert.EndsWith("Tab separated", ui.Text("summary"));
                // The first input's top row holds only numbers, and the second has a three-field
                // row under a two-field header. Both must be refused without touching the shown
                // log.
                foreach (string bad in new[] { "1,2,3\n4,5,6\n", "Time,RPM\n0,1\n1,2,3\n" })
                {
                    // Each refusal must show a message box, keep the run.tsv summary and set the
                    // status line.
                    string message = Ui.AnswerMessageBox(() => ui.Call("LoadFile", ui.File("bad.txt", bad), null));
                    Assert.StartsWith("Cannot open datalog", message);
                    Assert.StartsWith("run.tsv", ui.Text("summary"));
                    Assert.Equal("Import failed. Previous log is unchanged.", ui.Text("status"));
                }
                // Decimal commas make each sample look like more comma fields than the header has.
                ui.Call("LoadFile", ui.File("eu.csv", "Time (s);RPM;MAP (bar);AFR;Lambda\n0,0;900;0,30;14,7;1,00\n0,1;1200;0,40;14,4;0,98\n"), null);
                // Semicolons are chosen as the separator here, and "0,98" is read as 0.98. Column
                // 4 is Lambda and row 1 is the second sample.
                Assert.Equal("eu.csv  |  2 samples  |  5 numeric channels  |  Semicolon separated", ui.Text("summary"));
                Assert.Equal(0.98, ui.Get<LogData>("log").Columns[4].Values[1]);
            });
        }

        [Fact]
        public void NativeLogsOpenAndOtherLayoutsAreRefused()
        {
            Ui.Run(ui =>
            {
                // The native file is written with File.WriteAllBytes because ui.File takes text.
                string native = Path.Combine(ui.Folder, "run.kdlg");
                File.WriteAllBytes(native, Native.Timeline(5));
                ui.Start(native);
                // Five records give five timestamps. No named candidates are reported because
                // their decoding is disabled, as the import notices confirm.
                Assert.Equal("run.kdlg | 5 timestamps | 0 named candidates | RAW traces unverified", ui.Text("summary"));
                string notices = Ui.AnswerMessageBox(() => ui.Call("ShowImportNotices"));
                Assert.Contains("Named native candidate decoding is disabled", notices);
                // The inspector's report must appear verbatim as the text of one control in its
                // window.
                string report = NativeLogInspector.Inspect(native);
                Assert.Contains(report, NativeLogInspector.CreateWindow(report).Controls.Cast<Control>().Select(c => c.Text));

                string other = Path.Combine(ui.Folder, "other.kdlg");
                // Dropping the first byte shifts the header and every record by one, so the layout
                // check refuses the file and run.kdlg stays shown.
                File.WriteAllBytes(other, Native.Timeline(5).Skip(1).ToArray());
                Assert.Contains("Unsupported native layout", Ui.AnswerMessageBox(() => ui.Call("LoadFile", other, null)));
                Assert.StartsWith("run.kdlg", ui.Text("summary"));
            });
        }

        [Fact]
        public void HelpTopicsAndF1OpenTheirText()
        {
            Ui.Run(ui =>
            {
                ui.Start();
                // F1 opens the help window on the Getting started topic.
                Ui.Raise(ui.Form, "OnKeyDown", new KeyEventArgs(Keys.F1));
                var window = ui.Get<Form>("helpWindow");
                Assert.Equal("Help | Getting started", window.Text);
                Assert.StartsWith("GETTING STARTED", ui.Get<TextBox>("helpText").Text);
                var help = (ToolStripDropDownButton)ui.Find<ToolStrip>("HelpMenu").Items[0];
                // Choosing a topic from the Help menu reuses the open window and only swaps its
                // text.
                help.DropDownItems[3].PerformClick();
                Assert.Same(window, ui.Get<Form>("helpWindow"));
                Assert.StartsWith("KEYBOARD SHORTCUTS", ui.Get<TextBox>("helpText").Text);
            });
        }

        [Fact]
        public void PanelsAndChannelEditorFollowTheActiveGraph()
        {
            Ui.Run(ui =>
            {
                ui.Start(ui.File("pull.csv", Logs.Small));
                // With two graphs chosen, group 1 is shown and group 2 is hidden.
                ui.Get<NumericUpDown>("graphCount").Value = 2;
                Assert.True(ui.Get<GroupBox[]>("graphGroups")[1].Visible);
                Assert.False(ui.Get<GroupBox[]>("graphGroups")[2].Visible);
                // A real click selects the graph before its MouseDown runs.
                ui.Graph(1).Select();
                // Pressing on graph 1 makes it the active graph, so the editor label and that
                // group's title switch to Graph 2.
                Ui.Mouse(ui.Graph(1), "OnMouseDown", 0.5);
                Assert.Equal("Edit channels for: Graph 2", ui.Text("channelEditorLabel"));
                Assert.Equal("Graph 2  /  EDITING CHANNELS", ui.Get<GroupBox[]>("graphGroups")[1].Text);
                var list = ui.Find<CheckedListBox>("PrimaryChannels");
                // The list mirrors Graph 2's own selection, which is only MAP(mBar). List index
                // equals channel index, so checking index 1 adds RPM and gives {1, 2}.
                Assert.Equal(new[] { "MAP(mBar)" }, list.CheckedItems.Cast<string>());
                list.SetItemChecked(1, true);
                Ui.Idle();
                Assert.Equal(new[] { 1, 2 }, ui.Get<HashSet<int>[]>("graphChannels")[1].OrderBy(c => c));
                // The overlay box edits only the active graph's flag, and graph 0 keeps true.
                ui.Find<CheckBox>("OverlayLines").Checked = false;
                Assert.False(ui.Get<bool[]>("graphOverlays")[1]);
                Assert.True(ui.Get<bool[]>("graphOverlays")[0]);
                ((Button)list.Parent.Controls.OfType<FlowLayoutPanel>().Single().Controls[0]).PerformClick();
                Ui.Idle();
                Assert.Equal(4, ui.Get<HashSet<int>[]>("graphChannels")[1].Count);
                list.SetItemChecked(list.Items.Count - 1, true);
                Ui.Idle();
                Assert.Equal(4, ui.Get<HashSet<int>[]>("graphChannels")[1].Count);
                Assert.StartsWith("More than four channels per graph requires a paid single-PC serial.", ui.Text("configurationNotice"));
                ((Button)list.Parent.Controls.OfType<FlowLayoutPanel>().Single().Controls[1]).PerformClick();
                Ui.Idle();
                Assert.Empty(ui.Get<HashSet<int>[]>("graphChannels")[1]);
                Assert.Equal(4, ui.Get<HashSet<int>[]>("graphChannels")[0].Count);
            });
        }

        [Fact]
        public void CursorIsSharedByEveryPanelAndTheValues()
        {
            Ui.Run(ui =>
            {
                ui.Start();
                ui.Call("LoadFile", ui.File("pull.csv", Logs.Small), null);
                ui.Get<NumericUpDown>("graphCount").Value = 2;
                Ui.Idle();
                // Hovering graph 0 at 0.5 moves graph 1's cursor to sample 3 (X 0.30) without
                // pinning it, and the values grid shows that sample's RPM.
                Ui.Mouse(ui.Graph(0), "OnMouseMove", 0.5);
                Assert.Equal(3, ui.Graph(1).CursorIndex);
                Assert.False(ui.Graph(1).IsCursorPinned);
                Assert.Equal("Sample 3  |  X = 0.30", ui.Text("cursorLabel"));
                Assert.Equal("4000", ui.Get<DataGridView>("values").Rows[0].Cells[1].Value);
                // A press at 0.0, dragged to 0.67 and released, pins the cursor at the release
                // point: 0.67 × 0.6 is about 0.40, which is sample 4.
                Ui.Mouse(ui.Graph(0), "OnMouseDown", 0.0);
                Ui.Mouse(ui.Graph(0), "OnMouseMove", 0.67);
                Ui.Mouse(ui.Graph(0), "OnMouseUp", 0.67);
                Assert.Equal(4, ui.Graph(1).CursorIndex);
                Assert.True(ui.Graph(1).IsCursorPinned);
                Assert.Equal("PINNED 4  |  X = 0.40", ui.Text("cursorLabel"));
                Assert.Equal("5200", ui.Get<DataGridView>("values").Rows[0].Cells[1].Value);
                // ResumeHover on graph 0 unpins graph 1 as well. Graph 2, hidden while two graphs
                // show, reports cursor index -1.
                ui.Graph(0).ResumeHover();
                Ui.Idle();
                Assert.False(ui.Graph(1).IsCursorPinned);
                Assert.Equal(0, ui.Graph(2).CursorIndex + 1);
            });
        }

        [Fact]
        public void NavigationMovesAllPanelsTogether()
        {
            Ui.Run(ui =>
            {
                ui.Start(ui.File("pull.csv", Logs.Small));
                ui.Get<NumericUpDown>("graphCount").Value = 2;
                // expect checks that both visible graphs share the same range to six decimals. Its
                // first argument only labels the step.
                Action<string, double, double> expect = (what, start, end) =>
                {
                    Ui.Idle();
                    for (int g = 0; g < 2; g++) { Assert.Equal(start, ui.Graph(g).ViewStart, 6); Assert.Equal(end, ui.Graph(g).ViewEnd, 6); }
                };
                Button Toolbar(string text) => Find(ui.Form, text);
                // Starting from 0.0 to 0.6, Zoom + keeps the centre 0.30 and cuts the span to 80%:
                // 0.48 wide, 0.06 to 0.54. A second press gives 0.384 wide, 0.108 to 0.492.
                Toolbar("Zoom +").PerformClick(); expect("zoom", 0.06, 0.54);
                Toolbar("Zoom +").PerformClick(); expect("zoom", 0.108, 0.492);
                // Pan > shifts the view by 20% of the span, 0.384 × 0.2 = 0.0768, giving 0.1848 to
                // 0.5688. < Pan undoes that shift.
                Toolbar("Pan >").PerformClick(); expect("pan", 0.1848, 0.5688);
                Toolbar("< Pan").PerformClick(); expect("pan back", 0.108, 0.492);
                // Zoom out 25% grows the span by 1.25, from 0.384 to 0.48, back to 0.06 to 0.54.
                Toolbar("Zoom out 25%").PerformClick(); expect("zoom out", 0.06, 0.54);
                Toolbar("Reset zoom").PerformClick(); expect("reset", 0, 0.6);
                // A forward wheel notch at the centre zooms in like Zoom +.
                Ui.Mouse(ui.Graph(1), "OnMouseWheel", 0.5, 0, 120); expect("wheel", 0.06, 0.54);
                // Left moves the view back by 20% of 0.48. Since 0.06 − 0.096 falls below 0, the
                // start is held at 0 with the width kept, giving 0 to 0.48.
                Ui.Raise(ui.Graph(1), "OnKeyDown", new KeyEventArgs(Keys.Left)); expect("arrow", 0, 0.48);
                // Home shows the whole log again.
                Ui.Raise(ui.Graph(1), "OnKeyDown", new KeyEventArgs(Keys.Home)); expect("home", 0, 0.6);
                // Dragging from 0.25 to 0.5 with press argument 2 zooms to the dragged range, 0.15
                // to 0.30, which is 0.15 wide.
                Ui.Mouse(ui.Graph(0), "OnMouseDown", 0.25, 2);
                Ui.Mouse(ui.Graph(0), "OnMouseMove", 0.5);
                Ui.Mouse(ui.Graph(0), "OnMouseUp", 0.5);
                Assert.Equal(0.15, ui.Graph(1).ViewEnd - ui.Graph(1).ViewStart, 2);
                var scroll = ui.Find<HScrollBar>("TimeScroll");
                Assert.True(scroll.Enabled);
                // In Windows Forms the largest value a user can scroll to is Maximum − LargeChange
                // + 1, so the view must end at the log's end, 0.6.
                scroll.Value = scroll.Maximum - scroll.LargeChange + 1;
                expect("scroll", ui.Graph(0).ViewStart, 0.6);
                // Turning off AutoY reaches graph 1, not only the active graph.
                ui.Find<CheckBox>("AutoY").Checked = false;
                Assert.False(ui.Graph(1).AutoScaleVisible);
            });
        }

        /// <summary>
        /// Depth-first search for a button by its text. A control that is not a button has its own
        /// children searched, and null comes back when nothing matches.
        /// </summary>
        static Button Find(Control root, string text)
        {
            return root.Controls.Cast<Control>().SelectMany(c => new[] { c as Button ?? Find(c, text) }).FirstOrDefault(b => b != null && b.Text == text);
        }

        [Fact]
        public void ColoursAndManualScalesFollowTheirDialogs()
        {
            Ui.Run(ui =>
            {
                ui.Start(ui.File("pull.csv", Logs.Small));
                ui.Get<NumericUpDown>("graphCount").Value = 2;
                // A colour set for channel 2 on graph 1 applies to graph 0 too and to that
                // channel's row in the values grid. Row 1 holds channel 2 because the grid starts
                // at RPM.
                ui.Graph(1).SetChannelColor(2, Color.FromArgb(255, 1, 2, 3));
                Ui.Idle();
                Assert.Equal(Color.FromArgb(255, 1, 2, 3).ToArgb(), ui.Graph(0).GetChannelColor(2).ToArgb());
                Assert.Equal(Color.FromArgb(255, 1, 2, 3).ToArgb(), ui.Get<DataGridView>("values").Rows[1].Cells[0].Style.ForeColor.ToArgb());

                GraphView graph = ui.Graph(0);
                // BuildContextMenu fills ContextMenuStrip so the Manual scale submenu exists
                // before it is clicked.
                graph.BuildContextMenu();
                var scale = (ToolStripMenuItem)graph.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Manual scale");
                var messages = new List<string>();
                // The callback receives the dialog opened by the menu click. It tries three limit
                // pairs and keeps the message box text shown for each.
                Ui.Modal("Form", () => ((ToolStripMenuItem)scale.DropDownItems[1]).DropDownItems[0].PerformClick(), dialog =>
                {
                    TextBox[] boxes = dialog.Controls.OfType<TextBox>().ToArray();
                    Button apply = dialog.Controls.OfType<Button>().Single(b => b.Text == "Apply");
                    // A non-numeric minimum and equal limits are refused with their messages, and
                    // -10.5 to 20 is accepted.
                    foreach (var limits in new[] { new[] { "low", "10" }, new[] { "50", "50" }, new[] { "-10.5", "20" } })
                    {
                        boxes[0].Text = limits[0]; boxes[1].Text = limits[1];
                        messages.Add(Ui.AnswerMessageBox(() => apply.PerformClick()));
                    }
                });
                Assert.StartsWith("Invalid scale: ", messages[0]);
                Assert.Contains("Enter numeric minimum and maximum values.", messages[0]);
                Assert.Contains("minimum less than maximum", messages[1]);
                // The accepted range is stored for channel 2.
                Assert.True(graph.TryGetManualScale(2, out GraphView.ScaleRange range) && range.Minimum == -10.5 && range.Maximum == 20);
            });
        }

        [Fact]
        public void XAxisListSwitchesAndReportsUnusableChannels()
        {
            Ui.Run(ui =>
            {
                // Time [ms] has an empty value in its second row, so it is listed but cannot serve
                // as the X axis.
                ui.Start(ui.File("axes.csv", "Time (s),Elapsed (s),Time [ms],RPM\n0,10,0,900\n0.5,12,,950\n1,20,1000,990\n"));
                var list = ui.Find<ComboBox>("PrimaryXAxis");
                // Sample index comes first, followed by the three time-like columns. RPM is not
                // offered.
                Assert.Equal(new[] { "Sample index", "Time (s)", "Elapsed (s)", "Time [ms]" }, list.Items.Cast<string>());
                Assert.Equal("Time (s)", list.SelectedItem);
                // With Elapsed (s) as the axis, the coordinate at time 0.5 is that sample's
                // Elapsed value, 12. With Sample index it is 1.
                list.SelectedItem = "Elapsed (s)";
                Assert.Equal(12, ui.Graph(0).TimeAtFraction(0.1) * 0 + GetCoordinate(ui.Graph(0), 0.5), 6);
                list.SelectedItem = "Sample index";
                Assert.Equal(1, GetCoordinate(ui.Graph(0), 0.5), 6);
                // Choosing Time [ms] shows a missing-values message, and the list ends on Sample
                // index.
                string message = Ui.AnswerMessageBox(() => list.SelectedItem = "Time [ms]");
                Assert.Contains("missing values", message);
                Assert.Equal("Sample index", list.SelectedItem);
            });
        }

        /// <summary>
        /// Calls the non-public instance method AxisCoordinate with (0, time) through reflection
        /// and unboxes its double result.
        /// </summary>
        static double GetCoordinate(GraphView graph, double time)
        {
            return (double)typeof(GraphView).GetMethod("AxisCoordinate", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(graph, new object[] { 0, time });
        }

        [Fact]
        public void ZoomSliderTimeScaleAndShiftSetTheVisibleTime()
        {
            Ui.Run(ui =>
            {
                ui.Start();
                ui.Find<Button>("SaveGraphsPng").Parent.Controls.Cast<Control>().Single(c => c.Text == "Load demo").Select();
                ui.Call("LoadDemoAsync");
                // The demo log spans 60 s.
                var slider = ui.Find<TrackBar>("PrimaryZoomSlider");
                // The assertions imply the slider maps value v to zoom exp(v × ln 500 /
                // ZoomSliderMaximum). With 1500 at half the maximum, the zoom is √500 ≈ 22.4, so
                // 60 s shows as about 2.68 s.
                slider.Value = 1500;
                Ui.Idle();
                Assert.Equal(60 / Math.Sqrt(500), ui.Graph(0).ViewEnd - ui.Graph(0).ViewStart, 3);
                Assert.Equal("Primary zoom 22.4x", ui.Find<TrackBar>("PrimaryZoomSlider").Parent.Controls.Cast<Control>().Single(c => c.Text.StartsWith("Primary zoom")).Text);
                var scale = ui.Find<ComboBox>("PrimaryTimeScale");
                // Picking "10.00 s visible" sets a 10 s span and moves the slider to the value
                // whose zoom is 60 / 10 = 6.
                scale.SelectedItem = scale.Items.Cast<object>().Single(o => o.ToString() == "10.00 s visible");
                Ui.Idle();
                Assert.Equal(10, ui.Graph(0).ViewEnd - ui.Graph(0).ViewStart, 6);
                Assert.Equal(6.0, Math.Exp(slider.Value * Math.Log(500) / MainForm.ZoomSliderMaximum), 2);

                // The Free tier's hidden graphs hold no log when a placed cursor is carried over.
                Ui.Mouse(ui.Graph(0), "OnMouseMove", 0.5);
                // Shifting the primary log by 1.5 s moves its start to 1.5, and Pump waits until
                // the graph shows it.
                ui.Find<NumericUpDown>("PrimaryShiftSeconds").Value = 1.5M;
                Ui.Pump(() => ui.Graph(0).FullStart == 1.5);
                Assert.StartsWith("Primary log time shifted by 1.50 s.", ui.Text("status"));
                Assert.Equal(1.5M, ui.Find<NumericUpDown>("PrimaryShiftSeconds").Value);
                // Reset alignment undoes the shift and returns the shift slider to 0.
                ui.Find<Button>("ResetAlignment").PerformClick();
                Ui.Pump(() => ui.Graph(0).FullStart == 0);
                Assert.Equal(0, ui.Find<TrackBar>("PrimaryShiftSlider").Value);
            });
        }

        [Fact]
        public void SavedPngHoldsTheDisplayedPanels()
        {
            Ui.Run(ui =>
            {
                ui.Start(ui.File("pull.csv", Logs.Small), null, ui.Paid());
                ui.Get<NumericUpDown>("graphCount").Value = 2;
                Ui.Idle();
                string png = Path.Combine(ui.Folder, "graphs.png");
                // The image must match the graph stack's size. Sampling every third pixel must
                // find channel 1's palette colour and the plot background.
                ui.Form.SaveGraphImage(png);
                using (var image = new Bitmap(png))
                {
                    var stack = ui.Get<TableLayoutPanel>("graphStack");
                    Assert.Equal(stack.Size, image.Size);
                    var colours = new HashSet<int>();
                    for (int x = 0; x < image.Width; x += 3) for (int y = 0; y < image.Height; y += 3) colours.Add(image.GetPixel(x, y).ToArgb());
                    Assert.Contains(GraphView.Palette[1].ToArgb(), colours);
                    Assert.Contains(AppTheme.Plot.ToArgb(), colours);
                }
            });
        }
    }

    /// <summary>Builds native timelines: a 14-byte header and 661-byte records.</summary>
    internal static class Native
    {
        /// <summary>
        /// Row r starts at 14 + 661 r and stores its time, r × step ms, big-endian in bytes 3 to 6.
        /// For r = 3 and step 100, the record starts at 1997 and 300 ms = 0x0000012C, so bytes 5
        /// and 6 hold 0x01 and 0x2C.
        /// </summary>
        internal static byte[] Timeline(int rows, int stepMilliseconds = 100)
        {
            var bytes = new byte[14 + rows * 661];
            // The same fixed header bytes go first for every row count.
            new byte[] { 0x04, 0x4B, 0x54, 0x44, 0x4C, 0x00, 0x02, 0x00, 0x00, 0x00, 0x00, 0x02, 0x77, 0x00 }.CopyTo(bytes, 0);
            for (int row = 0; row < rows; row++)
            {
                int start = 14 + row * 661, ms = row * stepMilliseconds;
                bytes[start + 3] = (byte)(ms >> 24); bytes[start + 4] = (byte)(ms >> 16); bytes[start + 5] = (byte)(ms >> 8); bytes[start + 6] = (byte)ms;
                bytes[start + 9] = 0x02;
                // row × 7 is cast to a byte, so it wraps after row 36: row 37 gives 259 − 256 = 3.
                bytes[start + 302] = (byte)(row * 7);
            }
            return bytes;
        }
    }
}
