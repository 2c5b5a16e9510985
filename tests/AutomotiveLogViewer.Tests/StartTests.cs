/*
 * Starts MainForm with a log path, as from the command line, and checks the free defaults: the
 * summary counts, the FREE VERSION title, the PC ID notice, channels 1 to 4 on graph 1, and the
 * full 0.00 to 0.60 visible range.
 */
using System.IO;
using Xunit;

namespace AutomotiveLogViewer.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartsFreeWithTheCommandLineLog()
        {
            Ui.Run(ui =>
            {
                var form = ui.Start(ui.File("pull.csv", Logs.Small));
                Assert.StartsWith("pull.csv  |  7 samples  |  6 numeric channels", ui.Text("summary"));
                Assert.Contains("FREE VERSION", form.Text);
                Assert.Equal("PC ID unavailable; Free version remains usable. Activation requires a Windows PC ID.", ui.Text("configurationNotice"));
                Assert.Equal(new[] { 1, 2, 3, 4 }, ui.Get<System.Collections.Generic.HashSet<int>[]>("graphChannels")[0]);
                Assert.StartsWith("Visible X (linked): 0.00 to 0.60", ui.Text("status"));
            });
        }
    }
}
