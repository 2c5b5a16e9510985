using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AutomotiveLogViewer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutomotiveLogViewer.Tests
{
    /// <summary>
    /// Runs a window test on its own STA thread and pumps messages while the form's async work
    /// runs. Private members are reached by name, as the form itself joins them.
    /// </summary>
    internal sealed class Ui : IDisposable
    {
        internal readonly string Folder = Path.Combine(Path.GetTempPath(), "alv-" + Guid.NewGuid().ToString("N"));
        internal MainForm Form;

        internal Ui() { Directory.CreateDirectory(Folder); }

        static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = new System.Collections.Concurrent.BlockingCollection<Action>();

        /// <summary>
        /// Mono's Windows Forms keeps to the first thread that made a window, so every window test
        /// runs on one STA thread.
        /// </summary>
        static readonly Thread UiThread = StartUiThread();

        static Thread StartUiThread()
        {
            var thread = new Thread(() => { foreach (Action action in Work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return thread;
        }

        internal static void Run(Action<Ui> body)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Work.Add(() =>
                {
                    using (var ui = new Ui())
                        try { body(ui); } catch (Exception ex) { error = ex; }
                    done.Set();
                });
                done.Wait();
            }
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        internal string File(string name, string text)
        {
            string path = Path.Combine(Folder, name);
            System.IO.File.WriteAllText(path, text);
            return path;
        }

        internal string ConfigurationPath { get { return Path.Combine(Folder, "config", "configuration.xml"); } }

        /// <summary>Starts the window as Program does, with a test configuration path.</summary>
        internal MainForm Start(string primary = null, string second = null, LicenseSession session = null)
        {
            if (Form != null && !Form.IsDisposed) Form.Dispose();
            Form = new MainForm(primary, second, ConfigurationPath, session ?? Free());
            Form.Show();
            Pump(() => Form.ConfigurationRestoreTask != null && Form.ConfigurationRestoreTask.IsCompleted);
            Idle();
            return Form;
        }

        internal LicenseSession Free() { return new LicenseSession(null, Path.Combine(Folder, "activation.dat"), TestKey.PublicKey); }

        internal LicenseSession Paid()
        {
            string legacy = File("paid.license", TestKey.Serial(TestKey.MachineId));
            return new LicenseSession(TestKey.MachineId, Path.Combine(Folder, "activation.dat"), TestKey.PublicKey, legacy);
        }

        internal static void Pump(Func<bool> done, int milliseconds = 15000)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.ElapsedMilliseconds < milliseconds) { Application.DoEvents(); Thread.Sleep(5); }
            Assert.True(done(), "Timed out waiting for the window.");
        }

        /// <summary>Lets queued work (Schedule, timers) run.</summary>
        internal static void Idle(int milliseconds = 150)
        {
            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < milliseconds) { Application.DoEvents(); Thread.Sleep(5); }
        }

        internal T Find<T>(string name) where T : Control { return (T)Form.Controls.Find(name, true).Single(); }

        internal T Get<T>(string field) { return (T)Member(field).GetValue(Form); }

        internal void Set(string field, object value) { Member(field).SetValue(Form, value); }

        static FieldInfo Member(string field)
        {
            return typeof(MainForm).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic) ?? throw new MissingFieldException(field);
        }

        internal object Call(string method, params object[] arguments)
        {
            object result = typeof(MainForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static).Invoke(Form, arguments);
            if (result is Task task) { Pump(() => task.IsCompleted); task.GetAwaiter().GetResult(); }
            return result is Task<bool> flag ? flag.Result : result;
        }

        /// <summary>Raises a protected event method (OnMouseDown, OnKeyDown...) as the control would.</summary>
        internal static void Raise(Control control, string method, EventArgs args)
        {
            control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { args.GetType() }, null).Invoke(control, new object[] { args });
            Idle();
        }

        /// <summary>A mouse event at a fraction of the graph's plot width, mid-height.</summary>
        internal static void Mouse(GraphView graph, string method, double fraction, int clicks = 1, int delta = 0)
        {
            var plot = graph.PlotBounds;
            Raise(graph, method, new MouseEventArgs(MouseButtons.Left, clicks, plot.Left + (int)(plot.Width * fraction), plot.Top + plot.Height / 2, delta));
        }

        internal string Text(string field) { return Get<Control>(field).Text; }

        internal GraphView Graph(int index) { return Get<GraphView[]>("graphs")[index]; }

        /// <summary>
        /// Runs show, which opens a modal window of the given type name, and acts on that window
        /// once it is open. Returns the window's title and texts as they were when found.
        /// </summary>
        internal static string Modal(string typeName, Action show, Action<Form> act)
        {
            string text = null;
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += delegate
            {
                Form box = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.GetType().Name == typeName && f.Visible);
                if (box == null) return;
                timer.Stop();
                // Mono's message box paints its text, so it is read from the form's own fields.
                text = box.Text + ": " + string.Join(" ", box.Controls.Cast<Control>().Select(c => c.Text)
                    .Concat(box.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => f.FieldType == typeof(string) && f.DeclaringType != typeof(Control)).Select(f => (string)f.GetValue(box))));
                act(box);
            };
            timer.Start();
            show();
            timer.Dispose();
            return text;
        }

        /// <summary>Closes the message box that show opens and returns its title and text.</summary>
        internal static string AnswerMessageBox(Action show) { return Modal("MessageBoxForm", show, box => box.Close()); }

        public void Dispose()
        {
            foreach (Form open in Application.OpenForms.Cast<Form>().ToArray()) open.Dispose();
            if (Form != null && !Form.IsDisposed) Form.Dispose();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// The tests' own key pair: serials signed with it validate only against its public key,
    /// never against the program's embedded one.
    /// </summary>
    internal static class TestKey
    {
        internal const string MachineId = "0123456789ABCDEF0123456789ABCDEF";
        static readonly RSACryptoServiceProvider Rsa = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false };
        internal static readonly string PublicKey = Rsa.ToXmlString(false);

        internal static string Serial(string machineId, string number = "00112233445566778899AABBCCDDEEFF")
        {
            byte[] signature = Rsa.SignData(Encoding.UTF8.GetBytes("QuaveTo Datalog Viewer|1|" + machineId + "|" + number), CryptoConfig.MapNameToOID("SHA256"));
            return "IT1." + machineId + "." + number + "." + Convert.ToBase64String(signature).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }

    internal static class Logs
    {
        internal const string Small = "Time (s),RPM,MAP(mBar),TPS,AF,ECT\n0.0,900,300,2,14.7,80\n0.1,1200,400,10,14.2,80\n0.2,2500,900,40,13.1,81\n0.3,4000,1400,80,12.2,81\n0.4,5200,1600,95,11.9,82\n0.5,4100,1200,60,12.8,82\n0.6,2000,500,10,14.6,82\n";

        /// <summary>A ten-second log at 10 Hz with an RPM peak at the given time.</summary>
        internal static string WithPeak(double peak)
        {
            var text = new StringBuilder("Time (s),RPM,TPS\n");
            for (int i = 0; i <= 100; i++)
            {
                double t = i / 10.0;
                text.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0},{1:0},{2:0.0}\n", t, 1000 + 5000 * Math.Exp(-(t - peak) * (t - peak)), 20 + i % 7);
            }
            return text.ToString();
        }
    }
}
