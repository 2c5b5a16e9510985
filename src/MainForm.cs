/*
 * Main viewer window logic for license tiers, saved graph configuration and a few view helpers.
 * The license session decides the tier. ApplyLicenseTier pushes that tier into the controls, and
 * FreeConfiguration and LimitGraphChannels trim state down to the free limits: two graphs and four
 * channels per graph. CaptureConfiguration builds a ViewerConfiguration snapshot from the live
 * controls, merged with the remembered configuration for sources that are not loaded now.
 * ConfigurePersistence saves that snapshot on a timer tick and again while the window closes,
 * where the close is cancelled, awaited and then re-issued.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;

namespace AutomotiveLogViewer
{
    public sealed partial class MainForm : Form
    {
        private const int ScrollResolution = 1000000;
        /// <summary>
        /// Denominator in ZoomFactor, so the slider position maps to a zoom factor through this
        /// value.
        /// </summary>
        internal const int ZoomSliderMaximum = 3000;
        /// <summary>
        /// File-dialog filter made of description|pattern pairs; the first pair, which combines
        /// every supported extension, is the default choice.
        /// </summary>
        private const string LogFileFilter =
            "Supported logs|*.csv;*.tsv;*.txt;*.kdlg;*.fpdl|" +
            "CSV / delimited logs|*.csv;*.tsv;*.txt|" +
            "KTuner logs (experimental)|*.kdlg|" +
            "Hondata FPDL (experimental, compatible layouts)|*.fpdl|" +
            "All files|*.*";
        private readonly LicenseSession license;
        private Button exportButton;
        private void UpdateTierTitle()
        {
            // The file name is appended only after a log is loaded, so the title changes on each
            // load and each tier change.
            Text = "Contoso Motorsport | Beta" + (license.IsLicensed ? " | Licensed" : " | FREE VERSION") +
                " | PREVIEW" + (log == null ? "" : " - " + log.FileName);
        }
        private void PaidNotice(string feature)
        {
            ConfigurationFeedback(feature + " requires a paid single-PC serial. Free remains usable: one log, 2 graphs, 4 channels per graph. Use Free | Upgrade / serial in the header.");
        }
        private bool RequirePaid(string feature)
        {
            // Returns true when licensed; otherwise it shows the paid-feature notice and returns
            // false, so callers can write "if (!RequirePaid(...)) return;".
            if (license.IsLicensed) return true;
            PaidNotice(feature);
            return false;
        }
        private void LimitGraphChannels(int panel)
        {
            if (license.IsLicensed) return;
            // Free tier keeps no channels on panels 2 and 3, only on the first two graphs.
            if (panel >= 2) { graphChannels[panel].Clear(); return; }
            if (graphChannels[panel].Count > 4)
            {
                // Keeps the four lowest channel indices, e.g. {9, 2, 7, 5, 1} becomes {1, 2, 5,
                // 7}; sets of four or fewer stay as they are.
                int[] selected = graphChannels[panel].OrderBy(c => c).Take(4).ToArray();
                graphChannels[panel].Clear();
                foreach (int channel in selected) graphChannels[panel].Add(channel);
            }
        }
        private ViewerConfiguration FreeConfiguration(ViewerConfiguration settings)
        {
            // Changes the passed object in place and returns that same object; a null input or a
            // licensed session passes through unchanged.
            if (settings == null || license.IsLicensed) return settings;
            settings.GraphCount = Math.Min(2, settings.GraphCount);
            // Clamped after GraphCount, e.g. 4 graphs with graph 3 active become 2 graphs with
            // graph 1 active.
            settings.ActiveGraph = Math.Min(settings.ActiveGraph, settings.GraphCount - 1);
            settings.Workspace = "Graphs";
            settings.Dashboard = null;
            settings.ComparisonPanels = null;
            // Drops the second source so a free restore never reopens a second log.
            settings.Sources[1] = new SourceConfiguration();
            for (int p = 0; p < 4; p++)
            {
                if (p >= 2) { settings.Panels[p] = new PanelConfiguration(); continue; }
                int selected = 0;
                // Channels from the second log or a CSV reference cannot be shown in the free
                // tier, so they are filtered out before selections are counted.
                settings.Panels[p].Channels = settings.Panels[p].Channels.Where(c =>
                    !c.Name.StartsWith("Second log: ", StringComparison.Ordinal) &&
                    !c.Name.StartsWith("CSV reference: ", StringComparison.Ordinal)).ToArray();
                foreach (ChannelConfiguration channel in settings.Panels[p].Channels)
                    if (channel.Selected && ++selected > 4) channel.Selected = false;
            }
            return settings;
        }
        private void OpenUpgrade()
        {
            using (SerialActivationForm form = new SerialActivationForm(license))
                if (form.ShowDialog(this) != DialogResult.OK) return;
            ApplyLicenseTier();
            ConfigurationFeedback("Paid single-PC serial accepted and securely saved. All licensed features are available immediately; your current log and graph settings are unchanged.");
        }
        private void ApplyLicenseTier()
        {
            bool paid = license.IsLicensed;
            upgradeButton.Text = paid ? "Licensed | Serial / features" : "FREE | Upgrade / serial";
            // Lowering the maximum caps the graph-count control at two in the free tier.
            graphCount.Maximum = paid ? 4 : 2;
            exportButton.Enabled = paid;
            dashboardNavigation.Enabled = detachDashboard.Enabled = paid;
            graphsNavigation.Enabled = paid;
            if (paid)
            {
                if (!views.TabPages.Contains(dashboardPage)) views.TabPages.Add(dashboardPage);
                if (log != null)
                {
                    // The previous value is saved and restored in finally, so an exception or an
                    // already running sync does not leave the flag wrong.
                    bool restoring = syncingView;
                    syncingView = true;
                    try
                    {
                        for (int panel = 2; panel < 4; panel++)
                        {
                            // Panels 2 and 3 are rebound to the current log and time axis on
                            // upgrade and given the active graph's visible range, so newly enabled
                            // panels line up with it.
                            graphs[panel].SetLog(log, timeAxis);
                            graphs[panel].SetChannels(graphChannels[panel], graphOverlays[panel]);
                            graphs[panel].SetVisibleRange(graphs[activeGraph].ViewStart, graphs[activeGraph].ViewEnd);
                        }
                    }
                    finally { syncingView = restoring; }
                }
            }
            else
            {
                // The first tab is selected before the dashboard page is removed, so the dashboard
                // is not left as the current tab.
                views.SelectedIndex = 0;
                views.TabPages.Remove(dashboardPage);
                for (int panel = 0; panel < 4; panel++) LimitGraphChannels(panel);
            }
            UpdateReferenceButtons();
            UpdateTierTitle();
            // A license notice is shown only in the free tier.
            if (!paid && license.Notice != null)
                ConfigurationFeedback(license.Notice);
        }
        private readonly string configurationPath;
        private ViewerConfiguration rememberedConfiguration;
        private bool restoringConfiguration;
        private bool configurationReady;
        private bool configurationClosing;
        private bool configurationClosed;
        private bool discardConfigurationOnClose;
        private byte[] lastConfigurationBytes;
        private Task<bool> configurationWrite;
        private bool updatingScroll;
        private TableLayoutPanel channelLists;

        private LogData log;
        private LogData retainedCsvReference;
        private LogData nativeTimeline;
        private LogData secondLog;
        private double primaryShift;
        private double secondShift;

        private bool syncingXAxis;
        private FlowLayoutPanel singleAxisHost;

        private bool syncingZoom;
        private int navigationSide;

        private System.Windows.Forms.TrackBar heldAlignmentSlider;
        private Keys heldAlignmentKey;
        private bool applyingAlignment;
        private string pendingAlignmentNotice;
        private bool syncingAlignment;
        private bool updating;
        private bool loading;
        private double[] timeAxis;
        private string timeAxisLabel;
        private int activeGraph;
        private bool syncingView;
        private bool syncingColors;
        private Form helpWindow;
        private Form inspectionWindow;

        private TabPage comparisonPage;
        private TableLayoutPanel comparisonLayout;
        private bool comparisonReady;
        private TextBox helpText;
        private DashboardPanel dashboard;
        private Form floatingDashboard;

        public MainForm(string initialFile, string initialReference = null, string configurationPath = null)
            : this(initialFile, initialReference, configurationPath, LicenseManager.OpenSession())
        {
        }

        internal Task ConfigurationRestoreTask { get; private set; }
        private void ConfigurationFeedback(string message)
        {
            // Guards against late calls, such as the save that runs after the window is disposed
            // during close.
            if (IsDisposed) return;
            configurationNotice.Text = message;
            // Giving the row a fixed height reveals the notice row.
            configurationNoticeRow.Height = 28F;
            configurationNotice.AccessibleDescription = message;
            // Removing the handler before adding it keeps exactly one Click subscription, however
            // often feedback is shown.
            configurationNotice.Click -= ShowConfigurationNotice;
            configurationNotice.Click += ShowConfigurationNotice;
        }
        private void ShowConfigurationNotice(object sender, EventArgs e) =>
            MessageBox.Show(this, configurationNotice.Text, "Graph configuration",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        private void ConfigurePersistence()
        {
            configurationTimer.Tick += async delegate
            {
                // Stopping first keeps a slow save from overlapping the next tick.
                configurationTimer.Stop();
                bool saved = await SaveConfigurationAsync(false);
                // Retries on the next tick only when the save failed, the Tag still marks work as
                // pending and no write is in flight.
                if (configurationTimer.Tag != null && configurationWrite == null && !saved)
                    configurationTimer.Start();
            };
            // An async event handler returns to its caller at its first await, so e.Cancel must be
            // set before any await or the window closes without waiting for the save.
            FormClosing += async delegate(object sender, FormClosingEventArgs e)
            {
                if (configurationClosed || configurationCatchUpRunning)
                    return;
                // On Windows shutdown the close is not delayed; it is only marked as closed.
                if (e.CloseReason == CloseReason.WindowsShutDown) { configurationClosed = true; return; }
                if (configurationClosing)
                {
                    // A second close request during the save is refused, and the notice is shown
                    // again.
                    e.Cancel = true;
                    ConfigurationFeedback("Saving graph configuration before closing...");
                    return;
                }
                if (configurationWrite != null || configurationTimer.Tag != null)
                {
                    e.Cancel = true;
                    configurationClosing = true;
                    configurationTimer.Stop();
                    ConfigurationFeedback("Saving graph configuration before closing...");
                    await ConfigurationShutdownTask();
                    // With discardConfigurationOnClose set, the save is skipped and the close
                    // counts as successful.
                    bool saved = discardConfigurationOnClose || await SaveConfigurationAsync(false);
                    configurationClosed = true;
                    // Close runs this handler again, and because configurationClosed is now true
                    // it returns at once and lets the window close. If the form was already
                    // disposed and the save failed, the process exits with code 1.
                    if (!IsDisposed) Close();
                    else if (!saved) { Dispose(); Environment.Exit(1); }
                }
            };
            FormClosed += delegate { configurationTimer.Dispose(); };
        }

        private Task RestoreConfigurationAsync(string initialFile, string initialReference)
        {
            // Keeps the task in ConfigurationRestoreTask so other code can await the restore that
            // is running.
            ConfigurationRestoreTask = RestoreConfigurationCoreAsync(initialFile, initialReference);
            return ConfigurationRestoreTask;
        }

        private static bool ConfigurationException(Exception ex)
        {
            // Returns true for the exception types treated as expected file, XML or access
            // failures when reading or writing configuration; any other type gives false.
            return ex is IOException || ex is UnauthorizedAccessException ||
                ex is InvalidOperationException || ex is ArgumentException ||
                ex is XmlException || ex is System.Security.SecurityException || ex is NotSupportedException;
        }
        private void RememberSourcePath(int side, string path)
        {
            // GetFullPath turns a relative path into an absolute one before validation; an invalid
            // path makes it throw instead.
            string normalized = Path.GetFullPath(path);
            // A path that fails validation is stored as null, so that side is not written into the
            // saved configuration.
            sourcePaths[side] = ConfigurationStore.ValidSourcePath(normalized) ? normalized : null;
            // The warning appears only when a configuration file is in use, because otherwise
            // nothing would be remembered anyway.
            if (sourcePaths[side] == null && configurationPath != null)
                ConfigurationFeedback("This source path cannot be remembered: only canonical local CSV/TSV/TXT/KDLG/FPDL paths are supported.");
        }

        private ViewerConfiguration CaptureConfiguration()
        {
            ViewerConfiguration settings = new ViewerConfiguration
            {
                GraphCount = (int)graphCount.Value,
                ActiveGraph = activeGraph,
                AutoY = autoY.Checked,
                Workspace = views.SelectedTab == dashboardPage ? "Dashboard"
                    : views.SelectedTab == comparisonPage ? "Comparison" : "Graphs",
                Dashboard = dashboard != null ? dashboard.SelectedNames
                    : rememberedConfiguration == null ? null : rememberedConfiguration.Dashboard
            };
            for (int side = 0; side < 2; side++)
            {
                SourceConfiguration remembered = rememberedConfiguration == null ? null : rememberedConfiguration.Sources[side];
                // A source not loaded in this session keeps its remembered entry whole (path,
                // axis, shift and window), so opening one log does not erase the other side's
                // saved settings.
                if (sourcePaths[side] == null && remembered != null && !string.IsNullOrEmpty(remembered.Path))
                {
                    settings.Sources[side] = remembered;
                    continue;
                }
                SourceConfiguration source = settings.Sources[side];
                source.Path = sourcePaths[side];
                source.Axis = selectedXAxis[side];
                source.Shift = (double)alignmentSeconds[side].Value;
                if (source.Path != null)
                {
                    // When the comparison view is active, each side's window comes from its own
                    // comparison graph; otherwise both sides use the active graph.
                    GraphView view = secondLog != null && comparisonReady ? comparisonGraphs[side] : graphs[activeGraph];
                    // HasWindow is true only for a non-empty range, e.g. start 10 and end 10 give
                    // false.
                    source.HasWindow = view.ViewEnd > view.ViewStart;
                    source.Start = view.ViewStart;
                    source.End = view.ViewEnd;
                }
            }
            for (int p = 0; p < 4; p++)
            {
                // In the free tier, panels 2 and 3 are saved empty.
                if (!license.IsLicensed && p >= 2) { settings.Panels[p] = new PanelConfiguration(); continue; }
                PanelConfiguration panel = settings.Panels[p];
                panel.Overlay = graphOverlays[p];
                List<ChannelConfiguration> channelSettings = new List<ChannelConfiguration>();
                if (rememberedConfiguration != null)
                    channelSettings.AddRange(rememberedConfiguration.Panels[p].Channels.Where(c =>
                        sourcePaths[c.Name.StartsWith("Second log: ", StringComparison.Ordinal) ? 1 : 0] == null));
                if (log != null)
                    for (int index = 0; index < log.Columns.Count; index++)
                    {
                        GraphView.ScaleRange range;
                        bool manual = graphs[p].TryGetManualScale(index, out range);
                        // A live column replaces any remembered entry with the same name, e.g. a
                        // remembered "RPM" gives way to the current "RPM" with its current color
                        // and scale.
                        channelSettings.RemoveAll(c => c.Name == log.Columns[index].Name);
                        channelSettings.Add(new ChannelConfiguration
                        {
                            Name = log.Columns[index].Name,
                            Selected = graphChannels[p].Contains(index),
                            Color = graphs[p].GetChannelColor(index).ToArgb(),
                            ManualScale = manual,
                            Minimum = manual ? range.Minimum : 0,
                            Maximum = manual ? range.Maximum : 0
                        });
                    }
                panel.Channels = channelSettings.ToArray();
            }
            // Remembered comparison panels are kept unless both the second log and the comparison
            // graphs are present, in which case they are rebuilt from the live graphs.
            settings.ComparisonPanels = rememberedConfiguration == null ? null : rememberedConfiguration.ComparisonPanels;
            if (comparisonReady && secondLog != null)
                settings.ComparisonPanels = comparisonGraphs.Select(graph => new PanelConfiguration
                {
                    Channels = Enumerable.Range(0, log.Columns.Count).Select(index =>
                    {
                        GraphView.ScaleRange range;
                        bool manual = graph.TryGetManualScale(index, out range);
                        return new ChannelConfiguration
                        {
                            Name = log.Columns[index].Name,
                            Color = graph.GetChannelColor(index).ToArgb(),
                            ManualScale = manual,
                            Minimum = manual ? range.Minimum : 0,
                            Maximum = manual ? range.Maximum : 0
                        };
                    }).ToArray()
                }).ToArray();
            if (dashboard != null && rememberedConfiguration != null && rememberedConfiguration.Dashboard != null)
                settings.Dashboard = settings.Dashboard.Concat(rememberedConfiguration.Dashboard.Where(name =>
                    sourcePaths[name.StartsWith("Second log: ", StringComparison.Ordinal) ? 1 : 0] == null))
                    .Distinct(StringComparer.Ordinal).ToArray();
            // The Comparison workspace is kept while its second source is remembered but not yet
            // loaded, so a restore can return to it.
            if (secondLog == null && rememberedConfiguration != null && rememberedConfiguration.Workspace == "Comparison"
                && !string.IsNullOrEmpty(settings.Sources[1].Path))
                settings.Workspace = "Comparison";
            // With no log loaded, nothing live can replace the remembered workspace, dashboard and
            // panels, so they are copied back.
            if (log == null && rememberedConfiguration != null)
            {
                settings.Workspace = rememberedConfiguration.Workspace;
                settings.Dashboard = rememberedConfiguration.Dashboard;
                settings.Panels = rememberedConfiguration.Panels;
            }
            // The tier limits are applied last, so even merged remembered settings are trimmed in
            // the free tier.
            return FreeConfiguration(settings);
        }

        internal static double ZoomFactor(int position)
        {
            // Geometric 1x-500x over the full slider travel; exact 1x (=Full) at 0.
            return Math.Pow(500, position / (double)ZoomSliderMaximum);
        }

        private IEnumerable<GraphView> AllGraphs
        {
            get {
                // Licensed sessions include the comparison graphs once they exist; the free tier
                // exposes only the first two main graphs.
                if (license.IsLicensed) return comparisonReady ? graphs.Concat(comparisonGraphs) : graphs;
                return graphs.Take(2);
            }
        }
    }
}
