/*
 * Supplies the help text for each topic and a display wrapper for time-scale choices, and saves
 * and restores the viewer configuration. Timer ticks and the closing handler both save through
 * SaveConfigurationAsync. Shared flags (configurationReady, loading, restoringConfiguration,
 * configurationClosing) keep a save from running during a restore, a load or another write.
 * Restore reads the remembered configuration on a worker thread, passes it through
 * FreeConfiguration, loads the primary and second sources, and then applies the remaining
 * settings. Closing is cancelled once and waits for pending work. It then saves and calls Close
 * again, which passes once configurationClosed is set.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace AutomotiveLogViewer {
public sealed partial class MainForm : Form {
/// <summary>
/// Topic names pair by index with HelpInstructions, and both hold five entries, so adding, removing
/// or reordering a topic must change both arrays the same way.
/// </summary>
private static readonly string[] HelpTopics = new string[] {"Getting started","Mouse controls","Graphs, scales and colors","Keyboard shortcuts","CSV files and export"};
/// <summary>
/// Each entry is one topic's full text, with CRLF paragraph breaks, at the same index as its name
/// in HelpTopics.
/// </summary>
private static readonly string[] HelpInstructions = new string[] {
"GETTING STARTED\r\n\r\n1. Choose Open log... (formerly Open CSV), press Ctrl+O, or drop a supported log onto the window. Load demo opens synthetic example data.\r\n\r\n2. Choose Graphs (1-4). All panels fit the window automatically, including when you resize it.\r\n\r\n3. Choose Edit channels for, or click a panel, to configure that graph. Check channels to display them. Select all and Clear affect only that panel.\r\n\r\n4. Left-click a graph to pin the nearest sample. Hold and drag to update the values along the lines. The colored dots and labels show the original values, not percentages.\r\n\r\n5. Double-click, hold the second click, and drag an interval to zoom. Use the horizontal scrollbar to move through a zoomed log.\r\n\r\n6. Right-click for zoom options, line colors, manual Y scales and Resume hover to unpin values. Save graphs PNG exports all displayed panels.\r\n\r\n7. The Dashboard tab shows large digital value tiles. Detach dashboard opens those same tiles in a movable window so graphs and values are visible together. Dock dashboard (or close the detached window) returns it to the tab without losing selections. Tiles follow the current graph sample, retain original units, and show -- for missing values. These are logged readings, not live vehicle data.\r\n\r\nThe app reads files locally. No account, internet connection, adapter, or ECU access is needed.",
"MOUSE CONTROLS\r\n\r\nHover: preview the nearest sample's values in the legend and sidebar, unless values are pinned.\r\n\r\nSingle left-click: pin the nearest sample, with colored value labels anchored to the graph lines.\r\n\r\nLeft-click and hold, then drag left/right: scrub through samples. Values change continuously across all panels. Release to pin the final sample; this does NOT zoom.\r\n\r\nHold a left-drag at either graph edge (or outside it): pan continuously while zoomed in. Move back inside or release to stop. Panning stops at the beginning/end of the log.\r\n\r\nDouble-click, hold the SECOND click, and drag: select a zoom interval. Release to apply. A double-click without dragging does not zoom.\r\n\r\nMouse wheel over a graph: zoom in or out.\r\n\r\nRight-click: open a menu. Zoom out 25% expands both logs' visible time spans by 25%; Zoom out full restores the whole log. The menu also contains Line colors and Manual scale.\r\n\r\nHorizontal scrollbar below the graphs: move the zoomed interval without changing its width. Disabled when the whole log is visible.\r\n\r\nRight-click > Resume hover: unpin values so previews follow the mouse again.",
"GRAPHS, SCALES AND COLORS\r\n\r\nGraphs (1-4) selects the panel count. Each panel keeps its own channels and overlay choice while you switch or temporarily hide panels. All panels use the log's time axis; zoom, panning, and sample selection are linked.\r\n\r\nOverlay lines (each scaled independently): each channel uses its OWN Y range. MAP is not scaled against RPM. The percent axis shows position within each channel's range; actual values keep their original units. Uncheck Overlay lines for separate channel lanes.\r\n\r\nAuto Y (visible data): each channel scales to the currently visible interval. Uncheck it for fixed full-log ranges. Constant channels appear at the center.\r\n\r\nRight-click > Manual scale > channel > Set minimum / maximum...: enter custom Y limits in original units using a decimal point. Minimum must be less than maximum. Manual limits override Auto Y for that channel in that panel only. Values outside the range are clipped, not changed.\r\n\r\nRight-click > Manual scale > channel > Automatic: remove that manual override. Manual limits survive zoom and hiding panels but clear when a new CSV is opened.\r\n\r\nRight-click > Line colors > channel: pick a color. It matches across panels, legends, point/value labels, and PNG export. Colors last for the current app session.\r\n\r\nSmall panels use compact axes and legends. An ellipsis (...) means more channels are selected than fit in the legend; the active panel's sidebar still lists them.",
"KEYBOARD SHORTCUTS\r\n\r\nF1: open Getting started help from anywhere in the main window.\r\n\r\nCtrl+O: choose a CSV, KDLG, or FPDL log.\r\n\r\nWith a graph focused (click that graph first):\r\n\r\nLeft / Right arrow: pan the visible interval.\r\n\r\nHome: restore the full log.\r\n\r\n+ / -: zoom in / out (including numeric keypad keys).\r\n\r\nTab: move between controls. The Help drop-down also works with standard keyboard menu navigation.",
"CSV FILES AND EXPORT\r\n\r\nOpen log accepts comma-, semicolon-, and tab-delimited text with named headers and numeric samples. Metadata and unit rows may precede the samples. Supported KTuner KDLG and Hondata FPDL layouts can also be opened experimentally; unsupported layouts are rejected.\r\n\r\nKTuner | identifies a channel from the supported native KDLG source; KTuner (second) | marks a native second log. CSV and Hondata channels are not given this label. It is not proof of authenticity or channel accuracy. Candidate, approximate, derived, raw and unknown labels still apply.\r\n\r\nHelp > Import notices reports skipped metadata, omitted nonnumeric columns, and invalid or missing cells. Missing data becomes gaps, not zeros. Graph readouts show --; no point label is invented for a missing sample.\r\n\r\nEach log has an independent X-axis selector for time columns or sample index. If no valid time channel is detected, the app uses sample index and reports this in Import notices. time_ms and time_us convert to seconds, as do elapsed mm:ss or hh:mm:ss timestamps.\r\n\r\nSave graphs PNG saves all displayed panels at their current size, including chosen colors, scales, and pinned point/value labels. The original CSV is never modified.\r\n\r\nGraph panels, colors, manual limits, source boxes, axes, alignment, viewing windows and dashboard choices are remembered per Windows user. Save Configuration in the header saves immediately; changes are also saved periodically and on exit. Unavailable source files are reported without discarding their saved settings.\r\n\r\nThis is an independent datalog viewer, not a KTuner product or a vehicle-control tool. Demo values are synthetic, not tuning targets."};
/// <summary>
/// ToString returns the label, so a list control showing this object displays the text while
/// Seconds carries the value.
/// </summary>
private sealed class TimeScaleOption {
    internal readonly double Seconds;
    private readonly string label;
    internal TimeScaleOption(double seconds, string text) {
        Seconds = seconds;
        label = text;
    }
    public override string ToString() {
        return label;
    }
}
/// <summary>
/// The final clause groups as (configurationWrite != null &amp;&amp; !IsCompleted) because
/// &amp;&amp; binds tighter than ||. A null write counts as nothing pending. Ticks are skipped
/// before the first restore finishes, during a load, restore or close, and while an earlier save is
/// still running, so saves never overlap.
/// </summary>
private async void ConfigurationTimerTick(object sender, EventArgs e) {
    if (!configurationReady || loading || restoringConfiguration || configurationClosing || configurationWrite != null && !configurationWrite.IsCompleted) return;
    await SaveConfigurationAsync(false);
}
private async void ConfigurationFormClosing(object sender, FormClosingEventArgs e) {
    // configurationClosed is set only on the second pass, after a successful save, so returning
    // here lets the form close. With no configurationPath there is nothing to persist.
    if (configurationClosed || configurationPath == null) return;
    // This flag is set after a failed exit save, so the next close request exits without trying
    // again.
    if (discardConfigurationOnClose) {
        configurationClosed = true;
        return;
    }
    // Cancel must be set before the first await, because the event returns to its caller at that
    // point and an uncancelled form would already be closing.
    e.Cancel = true;
    // Further close requests while the exit save is running stay cancelled and are otherwise
    // ignored.
    if (configurationClosing) return;
    configurationClosing = true;
    // The timers are stopped so no tick or alignment work changes state during the final save.
    configurationTimer.Stop();
    alignmentTimer.Stop();
    StopAlignmentKey();
    saveConfigurationButton.Enabled = false;
    // The handler waits for a pending restore and a pending write, and then polls every 50 ms
    // until loading ends. This way the final save sees complete state and does not race another
    // write.
    if (ConfigurationRestoreTask != null) await ConfigurationRestoreTask;
    if (configurationWrite != null) await configurationWrite;
    while (loading && !IsDisposed) await Task.Delay(50);
    bool saved = await SaveConfigurationAsync(false);
    // On failure the closing state is undone and the button is re-enabled, and discard mode is
    // armed. The user can then retry with Save Configuration or close again to exit unsaved.
    if (!saved) {
        configurationClosing = false;
        discardConfigurationOnClose = true;
        saveConfigurationButton.Enabled = true;
        ConfigurationFeedback("Exit paused: configuration could not be saved. Use Save Configuration to retry, or close again to exit without saving. " + configurationNotice.Text);
        return;
    }
    // The flag is set before Close so that the re-entered FormClosing returns at the first check
    // and the window actually closes.
    configurationClosed = true;
    Close();
}
/// <summary>
/// Explicit startup paths take precedence over remembered source paths. Sources are loaded before
/// ApplyRememberedConfigurationAsync runs.
/// </summary>
private async Task RestoreConfigurationCoreAsync(string initialFile, string initialReference) {
    // While this flag is set, timer ticks skip saving, so a half-restored state is never written.
    restoringConfiguration = true;
    try {
        if (configurationPath != null) {
            try {
                // The file is read on a worker thread to keep the UI responsive.
                rememberedConfiguration = await Task.Run<ViewerConfiguration>(ReadRememberedConfiguration);
            }
            catch (Exception c) {
                // Only exceptions that ConfigurationException accepts become a notice; any other
                // exception is rethrown. The finally block still runs in both cases.
                if (!ConfigurationException(c)) throw;
                restoreNotices.Add("Saved configuration was not restored: " + c.Message);
            }
        }
        // The form can be disposed during the await. Returning still runs the finally block, which
        // then skips starting the timer.
        if (IsDisposed) return;
        if (rememberedConfiguration != null) {
            if (!license.IsLicensed) restoreNotices.Add("Free limits applied to saved settings: one source, 2 graphs, 4 channels per graph; paid workspaces/resources are not restored.");
            // FreeConfiguration is applied whether or not a license is held; the notice is only
            // added when unlicensed.
            rememberedConfiguration = FreeConfiguration(rememberedConfiguration);
            graphCount.Value = rememberedConfiguration.GraphCount;
            activeGraph = rememberedConfiguration.ActiveGraph;
            autoY.Checked = rememberedConfiguration.AutoY;
        }
        string primaryPath = !string.IsNullOrWhiteSpace(initialFile) ? initialFile : rememberedConfiguration == null ? null : rememberedConfiguration.Sources[0].Path;
        string secondPath = !string.IsNullOrWhiteSpace(initialReference) ? initialReference : rememberedConfiguration == null ? null : rememberedConfiguration.Sources[1].Path;
        bool explicitFile = !string.IsNullOrWhiteSpace(initialFile);
        if (!string.IsNullOrEmpty(primaryPath)) {
            // An explicit file is passed to LoadFile without an existence check. A remembered path
            // that no longer exists only adds a notice, and its saved settings are kept.
            if (explicitFile || File.Exists(primaryPath)) await LoadFile(primaryPath);
            else restoreNotices.Add("Primary source unavailable: " + primaryPath);
        }
        // When unlicensed, any second path is skipped, including one given explicitly at startup.
        if (!string.IsNullOrEmpty(secondPath) && !license.IsLicensed) {
            restoreNotices.Add("Second startup source skipped: a paid serial is required.");
        }
        else if (!string.IsNullOrEmpty(secondPath)) {
            // Attaching requires a non-null nativeTimeline. An explicit reference skips the
            // File.Exists check, like the primary path above.
            if (nativeTimeline != null && (!string.IsNullOrWhiteSpace(initialReference) || File.Exists(secondPath))) await AttachSecondLog(secondPath);
            else restoreNotices.Add("Second source unavailable (or primary must be reopened first): " + secondPath);
        }
        await ApplyRememberedConfigurationAsync();
        // Notices are joined with " | " into one feedback message. Success is reported only when a
        // remembered configuration existed and nothing went wrong.
        if (restoreNotices.Count > 0) ConfigurationFeedback(string.Join(" | ", restoreNotices) + " Settings retained. Click this notice for details; reopen files when available.");
        else if (rememberedConfiguration != null) ConfigurationFeedback("Last graph configuration restored.");
    }
    finally {
        // These steps run even after a failure or disposal. configurationReady becomes true so
        // later ticks may save, and the timer starts only for a live form with a configuration
        // path.
        restoringConfiguration = false;
        configurationReady = true;
        if (!IsDisposed && configurationPath != null) configurationTimer.Start();
    }
}
}
}
