/*
 * Drives the dashboard of MainForm with ui.Paid() passed to Start, since without it OpenDashboard
 * stays disabled. Each test opens the dashboard tab, places a cursor on graph 0 by a fraction of
 * its 0.0 to 0.6 time span, and reads the tiles through Tiles. Tiles finds the single tile
 * container whether it sits in the main form or in the floating window. The channel list holds six
 * entries with RPM at index 1, so unchecking an entry drops one tile and selecting all gives six.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace AutomotiveLogViewer.Tests
{
    public class DashboardTests
    {
        /// <summary>
        /// Searches the main form and every open form for "DashboardTiles". The main form is also
        /// in Application.OpenForms, so Distinct merges its duplicate hit, and Single fails if zero
        /// or two containers exist. Each tile's AccessibleDescription is the text the assertions
        /// compare.
        /// </summary>
        static string[] Tiles(Ui ui)
        {
            return ui.Form.Controls.Find("DashboardTiles", true).Concat(Application.OpenForms.Cast<Form>().SelectMany(f => f.Controls.Find("DashboardTiles", true)))
                .Distinct().Single().Controls.Cast<Control>().Select(t => t.AccessibleDescription).ToArray();
        }

        [Fact]
        public void TilesFollowTheCursorAndTheChannelChoice()
        {
            Ui.Run(ui =>
            {
                // The sample at 0.4 s has its RPM field emptied, so any tile for that sample must
                // show "--".
                ui.Start(ui.File("pull.csv", Logs.Small.Replace("0.4,5200,1600,95,", "0.4,,1600,95,")), null, ui.Paid());
                ui.Find<Button>("OpenDashboard").PerformClick();
                Assert.Same(ui.Get<TabPage>("dashboardPage"), ui.Get<TabControl>("views").SelectedTab);
                // Before a cursor is placed, every tile shows "--".
                Assert.Equal(new[] { "RPM: --", "MAP(mBar): --", "TPS: --", "AF: --", "ECT: --" }, Tiles(ui));
                // Fraction 0.5 of the 0.0 to 0.6 span is X 0.30, which is sample 3, and that
                // sample's values fill the tiles.
                Ui.Mouse(ui.Graph(0), "OnMouseDown", 0.5);
                Ui.Mouse(ui.Graph(0), "OnMouseUp", 0.5);
                Ui.Idle();
                Assert.Equal(new[] { "RPM: 4000", "MAP(mBar): 1400", "TPS: 80", "AF: 12.2", "ECT: 81" }, Tiles(ui));
                // Fraction 0.667 of 0.6 is about X 0.40, the sample whose RPM was blanked.
                Ui.Mouse(ui.Graph(0), "OnMouseDown", 0.667);
                Ui.Mouse(ui.Graph(0), "OnMouseUp", 0.667);
                Ui.Idle();
                Assert.Equal("RPM: --", Tiles(ui)[0]);
                var list = ui.Find<CheckedListBox>("DashboardChannels");
                list.SetItemChecked(1, false);
                Assert.Equal(4, Tiles(ui).Length);
                ((Button)list.Parent.Controls.OfType<FlowLayoutPanel>().Single().Controls[1]).PerformClick();
                Assert.Empty(Tiles(ui));
                ((Button)list.Parent.Controls.OfType<FlowLayoutPanel>().Single().Controls[0]).PerformClick();
                Assert.Equal(6, Tiles(ui).Length);
            });
        }

        [Fact]
        public void DetachedDashboardKeepsFollowingAndDocksBack()
        {
            Ui.Run(ui =>
            {
                ui.Start(ui.File("pull.csv", Logs.Small), null, ui.Paid());
                ui.Find<Button>("OpenDashboard").PerformClick();
                // Index 2 is MAP(mBar), so four tiles remain.
                ui.Find<CheckedListBox>("DashboardChannels").SetItemChecked(2, false);
                // Detaching moves the panel into a floating window, and the button there reads
                // "Dock dashboard".
                ui.Find<Button>("DetachDashboard").PerformClick();
                Form window = ui.Get<Form>("floatingDashboard");
                Assert.True(window.Visible);
                Assert.Equal("Dock dashboard", window.Controls.Find("DetachDashboard", false).Single().Text);
                // Fraction 0.167 of 0.6 is about X 0.10, which is sample 1 with RPM 1200.
                Ui.Mouse(ui.Graph(0), "OnMouseDown", 0.167);
                Ui.Mouse(ui.Graph(0), "OnMouseUp", 0.167);
                Ui.Idle();
                Assert.Equal(new[] { "RPM: 1200", "TPS: 10", "AF: 14.2", "ECT: 80" }, Tiles(ui));
                ((Button)window.Controls.Find("DetachDashboard", false).Single()).PerformClick();
                Assert.True(window.IsDisposed);
                Assert.Same(ui.Get<Panel>("dashboardHost"), ui.Get<DashboardPanel>("dashboard").Parent);
                Assert.Equal(new[] { "RPM: 1200", "TPS: 10", "AF: 14.2", "ECT: 80" }, Tiles(ui));
                ui.Find<Button>("DetachDashboard").PerformClick();
                // Closing the window instead of docking must also bring the panel back and restore
                // the button text.
                ui.Get<Form>("floatingDashboard").Close();
                Ui.Idle();
                Assert.Null(ui.Get<Form>("floatingDashboard"));
                Assert.Equal("Detach dashboard", ui.Find<Button>("DetachDashboard").Text);
                Assert.Equal(4, Tiles(ui).Length);
            });
        }

        [Fact]
        public void DashboardWorkspaceAndChoiceComeBack()
        {
            Ui.Run(ui =>
            {
                ui.Start(ui.File("pull.csv", Logs.Small), null, ui.Paid());
                ui.Find<Button>("OpenDashboard").PerformClick();
                ui.Find<CheckedListBox>("DashboardChannels").SetItemChecked(1, false);
                ui.Find<Button>("SaveConfiguration").PerformClick();
                // Pump waits for the save notice before the restart, so the saved settings exist
                // when Start runs again.
                Ui.Pump(() => ui.Text("configurationNotice").StartsWith("Configuration saved"));
                // Starting again with no log must bring back both the dashboard tab and the four
                // chosen channels.
                ui.Start(null, null, ui.Paid());
                Assert.Same(ui.Get<TabPage>("dashboardPage"), ui.Get<TabControl>("views").SelectedTab);
                Assert.Equal(new[] { "MAP(mBar)", "TPS", "AF", "ECT" }, ui.Get<DashboardPanel>("dashboard").SelectedNames);
            });
        }
    }
}
