/*
 * Restores a remembered viewer configuration onto the loaded logs and saves the current one.
 * ApplyRememberedConfigurationAsync re-applies saved source shifts on a background task, then
 * rebuilds panel channels, colors, scales, X axes, visible windows and the selected workspace
 * while syncingColors and syncingView are raised. Both flags get their previous values back in
 * finally blocks. SaveConfigurationAsync captures and serializes the state, lets only one save run
 * at a time through configurationSaveGate, and skips the disk write when the bytes equal the last
 * ones written. WriteConfigurationAsync performs the store write off the UI thread, and problems
 * reach the user through ConfigurationFeedback.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AutomotiveLogViewer;

public sealed partial class MainForm : Form
{
    private async Task ApplyRememberedConfigurationAsync()
    {
        ViewerConfiguration configuration = FreeConfiguration(rememberedConfiguration);
        if (configuration == null || log == null || IsDisposed) return;
        // A saved shift is used only when the saved path equals the loaded path, so a different
        // file on the same side falls back to a shift of 0.
        double primary = sourcePaths[0] == configuration.Sources[0].Path ? configuration.Sources[0].Shift : 0;
        double second = secondLog != null && sourcePaths[1] == configuration.Sources[1].Path ? configuration.Sources[1].Shift : 0;
        // A primary log with no suggested time column is never shifted.
        if (nativeTimeline.SuggestedTimeColumn < 0) primary = 0;
        if (primary != 0 || second != 0)
        {
            // With two logs the combined timeline is rebuilt with both shifts. IsDisposed is
            // checked again afterwards because the form can close during the await.
            LogData shifted = await Task.Run(() => secondLog != null ? LogComparison.Combine(nativeTimeline, secondLog, primary, second) : ShiftSingleLog(nativeTimeline, primary));
            if (IsDisposed) return;
            ApplyLog(shifted, false);
        }
        // These shifts feed the default window start computed further down.
        primaryShift = primary;
        secondShift = second;
        graphCount.Value = configuration.GraphCount;
        activeGraph = configuration.ActiveGraph;
        autoY.Checked = configuration.AutoY;
        bool oldColors = syncingColors;
        syncingColors = true;
        try
        {
            for (int panel = 0; panel < 4; panel++)
            {
                // The remembered selection replaces the defaults only on a panel that remembers
                // selected channels of this log.
                bool panelUsesLog = configuration.Panels[panel].Channels.Any(c => c.Selected && log.Columns.Any(column => column.Name == c.Name));
                // Panels with no selected channel present in this log keep their default channels,
                // since nothing from the saved list could be added to them.
                if (panelUsesLog) graphChannels[panel].Clear();
                graphOverlays[panel] = configuration.Panels[panel].Overlay;
                foreach (ChannelConfiguration channel in configuration.Panels[panel].Channels)
                {
                    int index = log.Columns.FindIndex(c => c.Name == channel.Name);
                    if (index < 0) continue;
                    // Without a license only panels 0 and 1 accept channels, up to four each. A
                    // fifth selected channel is skipped, but its color and scale are still applied
                    // below.
                    if (channel.Selected && (license.IsLicensed || (panel < 2 && graphChannels[panel].Count < 4))) graphChannels[panel].Add(index);
                    graphs[panel].SetChannelColor(index, Color.FromArgb(channel.Color));
                    if (channel.ManualScale) graphs[panel].SetManualScale(index, channel.Minimum, channel.Maximum);
                    else graphs[panel].ClearManualScale(index);
                }
                // Channels are passed in ascending column order, whatever order they were saved
                // in.
                graphs[panel].SetChannels(graphChannels[panel].OrderBy(c => c), graphOverlays[panel]);
            }
            // The comparison graphs are built here first, because restoring their scales below
            // requires comparisonReady. ComparisonPanels must hold at least as many entries as
            // comparisonGraphs.
            if (secondLog != null) ShowCsvComparison(true); else UpdateComparison();
            if (configuration.ComparisonPanels != null && comparisonReady)
                for (int panel = 0; panel < comparisonGraphs.Count; panel++)
                    foreach (ChannelConfiguration channel in configuration.ComparisonPanels[panel].Channels)
                    {
                        int index = log.Columns.FindIndex(c => c.Name == channel.Name);
                        if (index < 0) continue;
                        if (channel.ManualScale) comparisonGraphs[panel].SetManualScale(index, channel.Minimum, channel.Maximum);
                        else comparisonGraphs[panel].ClearManualScale(index);
                    }
        }
        finally { syncingColors = oldColors; }
        RefreshAlignment();
        for (int side = 0; side < 2; side++)
        {
            LogData source = side == 0 ? nativeTimeline : secondLog;
            string axis = configuration.Sources[side].Axis;
            // A saved axis that is missing from its source is replaced. The replacement is the
            // suggested time column, or "Sample index" when the source has none. A notice is
            // recorded for the user.
            if (source != null && axis != null && axis != "Sample index" && !source.Columns.Any(c => c.Name == axis))
            {
                restoreNotices.Add((side == 0 ? "Primary" : "Second") + " saved X axis is unavailable; using the source default.");
                axis = source.SuggestedTimeColumn < 0 ? "Sample index" : source.Columns[source.SuggestedTimeColumn].Name;
            }
            selectedXAxis[side] = axis;
        }
        RefreshXAxisOptions();
        ApplyXAxisChoices();
        bool oldView = syncingView;
        syncingView = true;
        try
        {
            for (int side = 0; side < 2; side++)
            {
                SourceConfiguration source = configuration.Sources[side];
                if (sourcePaths[side] == null) continue;
                if (side == 1 && secondLog == null) continue;
                bool restoredView = source.HasWindow && sourcePaths[side] == source.Path;
                // The saved window is used only if one was stored for the same path. Otherwise the
                // source span is shifted, e.g. start 10, shift 2, duration 30 gives 12 to 42.
                double start = restoredView ? source.Start : SourceStart(side) + (side == 0 ? primaryShift : secondShift);
                double end = restoredView ? source.End : start + SourceDuration(side);
                if (comparisonReady && secondLog != null)
                {
                    comparisonStarts[side] = start;
                    comparisonEnds[side] = end;
                    // Comparison graphs alternate sides, so panel p, side s is at index p*2+s;
                    // panel 1 on the second side is index 3.
                    for (int panel = 0; panel < 4; panel++) comparisonGraphs[panel * 2 + side].RestoreVisibleRange(start, end);
                }
                else if (side == 0) foreach (GraphView graph in graphs) graph.SetVisibleRange(start, end);
            }
            ApplyOverlayWindows();
        }
        finally { syncingView = oldView; }
        // The dashboard is restored only under a license, even when the saved workspace names it.
        if (license.IsLicensed && (configuration.Dashboard != null || configuration.Workspace == "Dashboard"))
        {
            ShowDashboard();
            dashboard.RestoreSelection(configuration.Dashboard);
        }
        if (configuration.Workspace == "Comparison" && secondLog != null) views.SelectedTab = comparisonPage;
        else if (configuration.Workspace != "Dashboard") views.SelectedIndex = 0;
        RefreshEditor();
        UpdateZoomControls();
        UpdateStatus();
        // Notices are shown here only when this call is not part of restoringConfiguration.
        if (!restoringConfiguration && restoreNotices.Count > 0) ConfigurationFeedback(string.Concat(string.Join(" | ", restoreNotices), " Click this notice for details."));
    }

    private async Task<bool> SaveConfigurationAsync(bool explicitSave)
    {
        if (configurationPath == null) return false;
        // Saving mid-import or mid-restore would capture partial state. Only an explicit save
        // reports why it was refused.
        if (!configurationReady || restoringConfiguration || loading)
        {
            if (explicitSave) ConfigurationFeedback("Configuration not saved yet: wait for the current import/restore to finish.");
            return false;
        }
        await configurationSaveGate.WaitAsync();
        try
        {
            ViewerConfiguration configuration = CaptureConfiguration();
            byte[] bytes = ConfigurationStore.Serialize(configuration);
            // An unchanged serialization skips the disk write but still counts as a successful
            // save.
            if (lastConfigurationBytes == null || !bytes.SequenceEqual(lastConfigurationBytes))
            {
                Task<bool> write = WriteConfigurationAsync(bytes);
                configurationWrite = write;
                if (!await write) return false;
                // The cached bytes and remembered configuration advance only after a successful
                // write, so a failed write is attempted again on the next save.
                lastConfigurationBytes = bytes;
                rememberedConfiguration = configuration;
            }
            if (explicitSave) ConfigurationFeedback("Configuration saved for this Windows user. " + (restoreNotices.Count == 0 ? "" : "Unavailable source settings retained. ") + configurationPath);
            discardConfigurationOnClose = false;
            // Restarts the periodic save timer unless the form is closing.
            if (!configurationClosing && configurationReady) configurationTimer.Start();
            return true;
        }
        catch (Exception exception)
        {
            // Exceptions that ConfigurationException does not accept are rethrown; the finally
            // block still releases the gate.
            if (!ConfigurationException(exception)) throw;
            ConfigurationFeedback("Configuration could not be saved: " + exception.Message);
            return false;
        }
        finally { configurationSaveGate.Release(); }
    }

    private async Task<bool> WriteConfigurationAsync(byte[] bytes)
    {
        try
        {
            // ConfigurationStore.Write runs on the thread pool so file I/O does not block the UI
            // thread.
            await Task.Run(() => ConfigurationStore.Write(configurationPath, bytes));
            return true;
        }
        catch (Exception exception)
        {
            if (!ConfigurationException(exception)) throw;
            ConfigurationFeedback("Configuration could not be saved: " + exception.Message);
            return false;
        }
    }
}
