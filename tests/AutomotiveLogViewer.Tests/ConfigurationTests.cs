/*
 * Checks the saved viewer configuration through the running form and through ConfigurationStore
 * directly. Saved settings must come back at the next start, some changes and the close save
 * without a click, and missing or corrupt sources give notices. Only valid source paths are
 * remembered, a file the form would throw on is refused when read, and a write then read keeps
 * every value with one file left on disk.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace AutomotiveLogViewer.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void SavedConfigurationComesBackAtTheNextStart()
        {
            Ui.Run(ui =>
            {
                string path = ui.File("pull.csv", Logs.Small);
                ui.Start(path);
                ui.Get<System.Windows.Forms.NumericUpDown>("graphCount").Value = 2;
                ui.Get<System.Windows.Forms.CheckBox>("autoY").Checked = false;
                ui.Graph(0).SetChannelColor(1, System.Drawing.Color.FromArgb(255, 10, 20, 30));
                ui.Graph(0).SetManualScale(2, 100, 2000);
                // Graph count, auto Y, one colour, one manual scale and a visible range are
                // changed before saving.
                ui.Graph(0).SetVisibleRange(0.1, 0.4);
                Ui.Idle();
                ui.Find<System.Windows.Forms.Button>("SaveConfiguration").PerformClick();
                Ui.Pump(() => ui.Text("configurationNotice").StartsWith("Configuration saved"));
                Assert.True(File.Exists(ui.ConfigurationPath));

                // A start with no licence still restores these values, alongside the free-limits
                // notice.
                ui.Start();
                Assert.StartsWith("Free limits applied to saved settings", ui.Text("configurationNotice"));
                Assert.StartsWith("pull.csv", ui.Text("summary"));
                Assert.Equal(2, (int)ui.Get<System.Windows.Forms.NumericUpDown>("graphCount").Value);
                Assert.False(ui.Get<System.Windows.Forms.CheckBox>("autoY").Checked);
                // The colour set on graph 0 appears on graph 1 after the restore, so colours are
                // restored for every graph.
                Assert.Equal(System.Drawing.Color.FromArgb(255, 10, 20, 30).ToArgb(), ui.Graph(1).GetChannelColor(1).ToArgb());
                Assert.True(ui.Graph(0).TryGetManualScale(2, out GraphView.ScaleRange range) && range.Maximum == 2000);
                Assert.Equal(0.1, ui.Graph(0).ViewStart, 6);
                Assert.Equal(0.4, ui.Graph(1).ViewEnd, 6);

                ui.Get<CheckBox>("autoY").Checked = true;
                // Turning auto Y back on reaches the file without pressing Save, so the test waits
                // on the stored value.
                Ui.Pump(() => ConfigurationStore.Read(ui.ConfigurationPath).AutoY);
                ui.Get<NumericUpDown>("graphCount").Value = 1;
                // The graph count changed just before closing is found in the file after the form
                // is disposed, so closing saves pending changes.
                ui.Form.Close();
                Ui.Pump(() => ui.Form.IsDisposed);
                Assert.Equal(1, ConfigurationStore.Read(ui.ConfigurationPath).GraphCount);
            });
        }

        [Fact]
        public void MissingSourceAndCorruptFileGiveNotices()
        {
            Ui.Run(ui =>
            {
                string path = ui.File("gone.csv", Logs.Small);
                ui.Start(path);
                ui.Find<System.Windows.Forms.Button>("SaveConfiguration").PerformClick();
                Ui.Pump(() => File.Exists(ui.ConfigurationPath));
                // After the source is deleted, the notice names its path, and the configuration
                // file still keeps that path.
                File.Delete(path);
                ui.Start();
                Assert.Contains("Primary source unavailable: " + path, ui.Text("configurationNotice"));
                Assert.Contains(path, File.ReadAllText(ui.ConfigurationPath));

                // Truncated XML is refused as a whole, and the start gives a not-restored notice.
                File.WriteAllText(ui.ConfigurationPath, "<ViewerConfiguration><GraphCount>9</GraphCount>");
                ui.Start();
                Assert.StartsWith("Saved configuration was not restored", ui.Text("configurationNotice"));
            });
        }

        [Fact]
        public void RememberedChannelsApplyOnlyToALogThatHasThem()
        {
            Ui.Run(ui =>
            {
                ui.Start(ui.File("pull.csv", Logs.Small));
                ui.Find<Button>("SaveConfiguration").PerformClick();
                Ui.Pump(() => File.Exists(ui.ConfigurationPath));
                ui.Start(ui.File("other.csv", "Time (s),Boost,Lambda,Speed,Gear,Oil\n0,1,2,3,4,5\n1,2,3,4,5,6\n"));
                // None of the saved channel names exist in this log, so panel 0 falls back to
                // columns 1 to 4.
                Assert.Equal(new[] { 1, 2, 3, 4 }, ui.Get<System.Collections.Generic.HashSet<int>[]>("graphChannels")[0].OrderBy(c => c));
            });
        }

        /// <summary>
        /// A path is accepted only when it is rooted, has no "..", is not a network share and has a
        /// log extension, matched without regard to case.
        /// </summary>
        [Theory]
        [InlineData("/logs/PULL.KDLG", true)]
        [InlineData("logs/pull.csv", false)]
        [InlineData("/logs/../pull.csv", false)]
        [InlineData("//server/share/pull.csv", false)]
        [InlineData("/logs/pull.xlsx", false)]
        public void OnlyCanonicalLocalLogPathsAreRemembered(string path, bool valid)
        {
            Assert.Equal(valid, ConfigurationStore.ValidSourcePath(path));
        }

        /// <summary>
        /// Each row swaps one valid fragment for one the form would reject: too many graphs, an
        /// active graph beyond the count, empty source or panel entries, an empty name, a colour
        /// with a zero alpha byte, or malformed XML. Read must fail with an IOException or an
        /// InvalidOperationException.
        /// </summary>
        [Theory]
        [InlineData("<GraphCount>1</GraphCount>", "<GraphCount>5</GraphCount>")]
        [InlineData("<ActiveGraph>0</ActiveGraph>", "<ActiveGraph>1</ActiveGraph>")]
        [InlineData("<Sources>", "<Sources><SourceConfiguration />")]
        [InlineData("<Panels>", "<Panels><PanelConfiguration />")]
        [InlineData("<Name>RPM</Name>", "")]
        [InlineData("<Color>-16777216</Color>", "<Color>16777215</Color>")]
        [InlineData("<Overlay>", "<Oops>")]
        public void ReadRejectsValuesTheFormWouldThrowOn(string good, string bad)
        {
            var configuration = new ViewerConfiguration();
            // One channel is added so that the Name and Color fragments exist in the serialized
            // text.
            configuration.Panels[0].Channels = new[] { new ChannelConfiguration { Name = "RPM", Color = unchecked((int)0xFF000000) } };
            string text = System.Text.Encoding.UTF8.GetString(ConfigurationStore.Serialize(configuration));
            int at = text.IndexOf(good, System.StringComparison.Ordinal);
            // The assertion message is the whole serialized text, which shows why a fragment was
            // not found.
            Assert.True(at >= 0, text);
            string path = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                File.WriteAllText(path, text.Substring(0, at) + bad + text.Substring(at + good.Length));
                var error = Record.Exception(() => ConfigurationStore.Read(path));
                Assert.True(error is IOException || error is System.InvalidOperationException, "" + error);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void WriteThenReadKeepsEveryValue()
        {
            // Every field is set away from its default, so a value that is dropped in the round
            // trip changes the serialized bytes.
            var configuration = new ViewerConfiguration { GraphCount = 3, ActiveGraph = 2, AutoY = false, Workspace = "Comparison", Dashboard = new[] { "RPM" }, ComparisonPanels = new[] { new PanelConfiguration() } };
            configuration.Sources[1] = new SourceConfiguration { Path = "/logs/b.csv", Axis = "Sample index", Shift = -1.25, HasWindow = true, Start = 2, End = 7.5 };
            configuration.Panels[3] = new PanelConfiguration { Overlay = false, Channels = new[] { new ChannelConfiguration { Name = "MAP", Selected = true, Color = unchecked((int)0xFF102030), ManualScale = true, Minimum = -1, Maximum = 3 } } };
            // The folder does not exist yet, so Write must create it.
            string path = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString("N"), "c.xml");
            try
            {
                ConfigurationStore.Write(path, ConfigurationStore.Serialize(configuration));
                // Writing twice checks that an overwrite works and that no extra file is left in
                // the folder.
                ConfigurationStore.Write(path, ConfigurationStore.Serialize(configuration));
                var read = ConfigurationStore.Read(path);
                // Comparing the serialized bytes checks every value at once, without a
                // field-by-field comparison.
                Assert.Equal(ConfigurationStore.Serialize(configuration), ConfigurationStore.Serialize(read));
                Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)));
            }
            finally { Directory.Delete(Path.GetDirectoryName(path), true); }
        }
    }
}
