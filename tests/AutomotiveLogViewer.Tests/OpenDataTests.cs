/*
 * Covers opening data without a CSV file: FPDL logs through LogComparison.Load and the UI, and the
 * built-in demo through LoadDemoAsync. A text FPDL must open with source-labelled channel names
 * and an experimental warning. A binary FPDL must be refused while the shown log stays. The demo
 * must load once as a 60 s synthetic log with no source path.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace AutomotiveLogViewer.Tests
{
    public class OpenDataTests
    {
        [Fact]
        public void TextFpdlOpensAndBinaryFpdlIsRefused()
        {
            Ui.Run(ui =>
            {
                // The FPDL file here holds the plain CSV text of Logs.Small.
                string path = ui.File("pull.fpdl", Logs.Small);
                LogData log = LogComparison.Load(path);
                Assert.Equal("Hondata FPDL | RPM", log.Columns[1].DisplayName);
                Assert.StartsWith("Hondata FPDL (experimental)", log.Warnings[0]);
                // Combining a log with itself prefixes the second log's channels, both in Name and
                // in the source label of DisplayName.
                Assert.Equal("Hondata FPDL (second) | RPM", LogComparison.Combine(log, log).Columns.Single(c => c.Name == "Second log: RPM").DisplayName);

                string binary = Path.Combine(ui.Folder, "binary.fpdl");
                // Content that is not delimited text is refused with this exact message.
                File.WriteAllBytes(binary, new byte[] { 0x46, 0x50, 0x00, 0x01, 0x02, 0x41 });
                var error = Assert.Throws<InvalidDataException>(() => LogComparison.Load(binary));
                Assert.Equal("binary.fpdl is an unsupported Hondata FPDL layout. Only FPDL files holding a delimited-text datalog can be opened.", error.Message);

                ui.Start(path);
                Assert.Equal("Hondata FPDL | RPM", ui.Find<System.Windows.Forms.CheckedListBox>("PrimaryChannels").Items[1]);
                Assert.Contains("unsupported Hondata FPDL layout", Ui.AnswerMessageBox(() => ui.Call("LoadFile", binary, null)));
                Assert.StartsWith("pull.fpdl", ui.Text("summary"));
            });
        }

        [Fact]
        public void DemoOpensSyntheticDataOnce()
        {
            Ui.Run(ui =>
            {
                ui.Start();
                // The first call's task is kept through reflection and a second call is made at
                // once. After the first task completes, the summary must still count 601 samples
                // from a single demo load.
                var first = (System.Threading.Tasks.Task)typeof(MainForm).GetMethod("LoadDemoAsync", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(ui.Form, null);
                ui.Call("LoadDemoAsync");
                Ui.Pump(() => first.IsCompleted);
                Assert.Equal("Demo (synthetic) datalog.csv  |  601 samples  |  6 numeric channels  |  Comma separated", ui.Text("summary"));
                Assert.Equal(new[] { 1, 2, 3, 4 }, ui.Get<System.Collections.Generic.HashSet<int>[]>("graphChannels")[0]);
                Assert.Equal(60, ui.Graph(0).FullEnd);
                ui.Graph(0).Zoom(0.5);
                Assert.Equal(30, ui.Graph(0).ViewEnd - ui.Graph(0).ViewStart, 6);
                // The demo has no file path, so source slot 0 stays null.
                Assert.Null(ui.Get<string[]>("sourcePaths")[0]);
            });
        }
    }
}
