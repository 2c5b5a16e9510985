/*
 * Checks serial activation and the free tier's limits through MainForm and LicenseManager. The UI
 * tests type a serial into the activation dialog, then read the outcome from the form title,
 * enabled buttons, graph limits and the activation file. A LicenseSession built from TestKey's
 * machine id, a storage path and TestKey's public key lets a generated serial succeed. The theory
 * changes one part of a valid serial at a time and expects TryValidate to refuse each change.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace AutomotiveLogViewer.Tests
{
    public class LicenseTests
    {
        [Fact]
        public void WrongSerialIsRefusedAndContinueChangesNothing()
        {
            Ui.Run(ui =>
            {
                var form = ui.Start(ui.File("pull.csv", Logs.Small));
                string shown = null;
                Ui.Modal("SerialActivationForm", () => ui.Find<Button>("UpgradeLicense").PerformClick(), dialog =>
                {
                    // With no PC ID available, the dialog shows Unavailable.
                    Assert.Equal("Unavailable", dialog.Controls.Find("LicensePcId", true)[0].Text);
                    Assert.Contains(SerialActivationForm.Features, dialog.Controls.Cast<Control>().Select(c => c.Text));
                    dialog.Controls.Find("LicenseSerial", true)[0].Text = "IT1.nonsense";
                    ((Button)dialog.Controls.Find("ActivateLicense", true)[0]).PerformClick();
                    Control message = dialog.Controls.Find("LicenseMessage", true)[0];
                    // The refusal text is shown in red (R 255), and Cancel then closes the dialog.
                    shown = message.Text + "|" + message.ForeColor.R;
                    ((Button)dialog.Controls.Find("CancelActivation", true)[0]).PerformClick();
                });
                Assert.Equal("Serial number is invalid or was issued for a different PC.|255", shown);
                Assert.Contains("FREE VERSION", form.Text);
                // The title still reads FREE VERSION and no activation file was written.
                Assert.False(File.Exists(Path.Combine(ui.Folder, "activation.dat")));
            });
        }

        [Fact]
        public void ValidSerialLicensesAtOnceAndStaysSaved()
        {
            Ui.Run(ui =>
            {
                string storage = Path.Combine(ui.Folder, "user", "activation.dat");
                // The activation file goes in a user subfolder, and the session uses the same
                // machine id the serial is made for.
                var form = ui.Start(ui.File("pull.csv", Logs.Small), null, new LicenseSession(TestKey.MachineId, storage, TestKey.PublicKey));
                Ui.Modal("SerialActivationForm", () => ui.Find<Button>("UpgradeLicense").PerformClick(), dialog =>
                {
                    dialog.Controls.Find("LicenseSerial", true)[0].Text = TestKey.Serial(TestKey.MachineId);
                    ((Button)dialog.Controls.Find("ActivateLicense", true)[0]).PerformClick();
                });
                // Activation takes effect without a restart. Four graphs, the dashboard tab and
                // PNG export unlock, and graph 3 already holds the log (FullEnd 0.6).
                Assert.Contains(" | Licensed", form.Text);
                Assert.Equal("Licensed | Serial / features", ui.Find<Button>("UpgradeLicense").Text);
                Assert.Equal(4, (int)ui.Get<NumericUpDown>("graphCount").Maximum);
                Assert.Contains(ui.Get<TabPage>("dashboardPage"), ui.Get<TabControl>("views").TabPages.Cast<TabPage>());
                Assert.True(ui.Find<Button>("SaveGraphsPng").Enabled);
                Assert.Equal(0.6, ui.Graph(3).FullEnd);
                // A new session reading the same storage is licensed, so the activation was saved.
                Assert.True(new LicenseSession(TestKey.MachineId, storage, TestKey.PublicKey).IsLicensed);
            });
        }

        [Fact]
        public void FreeTierKeepsItsLimits()
        {
            Ui.Run(ui =>
            {
                // The saved settings ask for more than the free tier allows: four graphs with the
                // fourth active, the dashboard workspace, six channels on graph 1 and a second
                // source log.
                var configuration = new ViewerConfiguration { GraphCount = 4, ActiveGraph = 3, Workspace = "Dashboard", Dashboard = new[] { "RPM" } };
                configuration.Panels[0].Channels = "Time (s),RPM,MAP(mBar),TPS,AF,ECT".Split(',').Select(n => new ChannelConfiguration { Name = n, Selected = true, Color = unchecked((int)0xFF00FF00) }).ToArray();
                configuration.Sources[1].Path = ui.File("second.csv", Logs.Small);
                ConfigurationStore.Write(ui.ConfigurationPath, ConfigurationStore.Serialize(configuration));
                ui.Start(ui.File("pull.csv", Logs.Small));
                // At start these are cut back with a notice: two graphs, four channels, no second
                // log, graph 2 left empty and the paid buttons disabled.
                Assert.Contains("Free limits applied to saved settings", ui.Text("configurationNotice"));
                Assert.Equal(2, (int)ui.Get<NumericUpDown>("graphCount").Value);
                Assert.Equal(4, ui.Get<System.Collections.Generic.HashSet<int>[]>("graphChannels")[0].Count);
                Assert.Null(ui.Get<LogData>("secondLog"));
                Assert.Equal(0, ui.Graph(2).FullEnd);
                foreach (string button in new[] { "AttachCsvReference", "CompareCsv", "ShowOverlay", "SaveGraphsPng" })
                    Assert.False(ui.Find<Button>(button).Enabled);
                Assert.False(ui.Find<Button>("OpenDashboard").Enabled);
                foreach (string paid in new[] { "ShowDashboard", "ExportGraph" })
                {
                    // Calling the paid actions directly only posts the notice. The label is
                    // cleared so the next call must post it again.
                    ui.Call(paid);
                    Assert.Contains(" requires a paid single-PC serial.", ui.Text("configurationNotice"));
                    ui.Get<Label>("configurationNotice").Text = "";
                }
                // No dashboard panel was created.
                Assert.Null(ui.Get<DashboardPanel>("dashboard"));
            });
        }

        [Theory]
        [InlineData("IT2", TestKey.MachineId, true, false)]
        [InlineData("IT1", "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF", true, false)]
        [InlineData("IT1", TestKey.MachineId, false, false)]
        [InlineData("IT1", TestKey.MachineId, true, true)]
        public void TryValidateChecksFormPcIdSignatureAndLength(string form, string machineId, bool signed, bool valid)
        {
            // Each row changes one part of the serial: the form prefix, the PC ID it is made for,
            // or its last four characters. The last four are replaced by AAAA or BBBB, whichever
            // differs from the original.
            string serial = TestKey.Serial(machineId);
            // Swapping the first three characters leaves the last row valid when IT1 is written
            // back, so serials begin with a three-character form tag.
            serial = form + serial.Substring(3);
            if (!signed) serial = serial.Substring(0, serial.Length - 4) + (serial.EndsWith("AAAA") ? "BBBB" : "AAAA");
            Assert.Equal(valid, LicenseManager.TryValidate(serial, TestKey.MachineId, TestKey.PublicKey, out string error));
            // Invalid rows must give exactly the generic message, while a valid row's error is
            // compared with itself.
            Assert.Equal(valid ? error : "Serial number is invalid or was issued for a different PC.", error);
            // Every row, the valid one included, is refused with 600 extra characters, with a null
            // machine id, and through the overload without an explicit public key.
            Assert.False(LicenseManager.TryValidate(serial + new string('A', 600), TestKey.MachineId, TestKey.PublicKey, out error));
            Assert.False(LicenseManager.TryValidate(serial, null, TestKey.PublicKey, out error));
            Assert.False(LicenseManager.TryValidate(serial, TestKey.MachineId, out error));
        }
    }
}
