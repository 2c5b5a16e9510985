/*
 * Loads log files into the form. The open and attach handlers show a file dialog and pass the
 * chosen path to LoadFile or AttachSecondLog, while the inspect handler only builds a text report
 * in a separate window. Both loaders first save the current configuration, then set the shared
 * loading flag and disable buttons. They read the file on a worker thread and apply the result on
 * the UI thread, resetting the X-axis selection, the shifts and the alignment. LoadFile stores its
 * uncombined result in nativeTimeline, which AttachSecondLog requires and combines with. Each
 * await is followed by an IsDisposed check, and the finally blocks always clear the loading flag.
 */
using System;
using System.IO;
using System.Security;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AutomotiveLogViewer
{
    public sealed partial class MainForm : Form
    {
        private async void OpenFile_Click(object sender, EventArgs e)
        {
            // Refuses to open a dialog while a load runs, since LoadFile would reject the path
            // anyway.
            if (loading)
                return;

            using (var dialog = new OpenFileDialog())
            {
                dialog.Filter = LogFileFilter;
                dialog.Title = "Open primary log (CSV, KDLG or FPDL)";
                dialog.CheckFileExists = true;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                await LoadFile(dialog.FileName);
            }
        }

        private async void InspectNativeFile_Click(object sender, EventArgs e)
        {
            if (loading)
                return;

            using (var dialog = new OpenFileDialog())
            {
                dialog.Filter = "KTuner log (inspect only)|*.kdlg";
                dialog.Title = "Inspect native log (no channel decoding)";
                dialog.CheckFileExists = true;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                try
                {
                    // Inspect runs on a worker thread, so the form may be closed by the time it
                    // finishes; hence the IsDisposed check before any window is created.
                    string report = await Task.Run(() => NativeLogInspector.Inspect(dialog.FileName));
                    if (IsDisposed)
                        return;
                    // Only one inspection window is kept, so a live earlier one is closed before
                    // the reference is replaced.
                    if (inspectionWindow != null && !inspectionWindow.IsDisposed)
                        inspectionWindow.Close();
                    inspectionWindow = NativeLogInspector.CreateWindow(report);
                    inspectionWindow.Show(this);
                }
                catch (IOException ex) { ImportError(ex); }
                catch (UnauthorizedAccessException ex) { ImportError(ex); }
                catch (SecurityException ex) { ImportError(ex); }
            }
        }

        /// <summary>
        /// When demo is given it replaces reading from path, but path's extension still decides
        /// whether the log counts as native KDLG. Returns true on success, and false when refused
        /// or when ImportError handles a failure.
        /// </summary>
        private async Task<bool> LoadFile(string path, LogData demo = null)
        {
            if (loading)
                return false;
            if (!restoringConfiguration && configurationReady)
                await SaveConfigurationAsync(false);
            // The awaited save yields to the message loop, so another load or a close may have
            // started meanwhile; loading and IsDisposed are checked again before the flag is
            // claimed.
            if (loading || IsDisposed)
                return false;
            loading = true;
            openButton.Enabled = demoButton.Enabled = referenceButton.Enabled = removeReferenceButton.Enabled = false;
            UseWaitCursor = true;
            status.Text = "Reading CSV...";
            try
            {
                bool nativeKdlg = string.Equals(Path.GetExtension(path), ".kdlg", StringComparison.OrdinalIgnoreCase);
                status.Text = "Reading log...";
                LogData data = demo ?? await Task.Run(() => LogComparison.Load(path));
                // Holds the log as read, before any combine; it becomes nativeTimeline, which
                // AttachSecondLog later combines with instead of the displayed data.
                LogData nativeBase = data;
                if (IsDisposed)
                    return false;
                if (secondLog != null)
                {
                    LogData primary = data;
                    // An attached second log stays attached: the new primary is recombined with it
                    // at zero offsets.
                    data = await Task.Run(() => LogComparison.Combine(primary, secondLog, 0, 0));
                    if (IsDisposed)
                        return false;
                }
                else if (nativeKdlg && retainedCsvReference != null)
                {
                    // Copies the field into locals so the worker lambda sees fixed values rather
                    // than reading fields that may change during the await.
                    LogData timeline = data;
                    LogData reference = retainedCsvReference;
                    // A retained CSV reference is reattached only when the primary is a native
                    // KDLG; opening any other file type clears it below.
                    data = await Task.Run(() => NativeLogInspector.WithCsvReference(timeline, reference));
                    if (IsDisposed)
                        return false;
                }
                ApplyLog(data, false);
                nativeTimeline = nativeBase;
                // Both shifts return to zero, matching the zero offsets used when combining.
                primaryShift = secondShift = 0;
                RefreshAlignment();
                selectedXAxis[0] = null;
                if (!nativeKdlg)
                    retainedCsvReference = null;
                // Slot 0 holds the primary path; slot 1 holds the second log. A demo has no path.
                if (demo == null)
                    RememberSourcePath(0, path);
                else
                    sourcePaths[0] = null;
                // The remembered configuration is applied only for ordinary loads, not while
                // restoringConfiguration is set.
                if (!restoringConfiguration)
                    await ApplyRememberedConfigurationAsync();
                return true;
            }
            catch (InvalidDataException ex) { return ImportError(ex); }
            catch (IOException ex) { return ImportError(ex); }
            catch (UnauthorizedAccessException ex) { return ImportError(ex); }
            catch (ArgumentException ex) { return ImportError(ex); }
            catch (NotSupportedException ex) { return ImportError(ex); }
            catch (SecurityException ex) { return ImportError(ex); }
            finally
            {
                // The try is entered only after loading was claimed, so early refusals never reach
                // this block and cannot clear another load's flag.
                updating = false;
                loading = false;
                if (!IsDisposed)
                {
                    UseWaitCursor = false;
                    openButton.Enabled = demoButton.Enabled = true;
                    UpdateReferenceButtons();
                }
            }
        }

        private async void AttachSecondLog_Click(object sender, EventArgs e)
        {
            // Repeated inside AttachSecondLog so that callers which bypass this handler are still
            // checked.
            if (!RequirePaid("Second log"))
                return;
            if (loading)
                return;
            using (var dialog = new OpenFileDialog())
            {
                dialog.Filter = LogFileFilter;
                dialog.Title = "Attach second log (CSV, KDLG or FPDL)";
                dialog.CheckFileExists = true;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                await AttachSecondLog(dialog.FileName);
            }
        }

        /// <summary>
        /// Combines the file at path with nativeTimeline, not with the currently displayed data, so
        /// any earlier second log or CSV reference is dropped.
        /// </summary>
        private async Task<bool> AttachSecondLog(string path)
        {
            if (!RequirePaid("Second log"))
                return false;
            if (loading)
                return false;
            if (!restoringConfiguration && configurationReady)
                await SaveConfigurationAsync(false);
            if (loading || IsDisposed)
                return false;
            loading = true;
            openButton.Enabled = demoButton.Enabled = referenceButton.Enabled = removeReferenceButton.Enabled = compareButton.Enabled = overlayButton.Enabled = false;
            UseWaitCursor = true;
            status.Text = "Reading second log and aligning recording starts...";
            try
            {
                // Thrown as InvalidDataException so that it is reported through the same
                // ImportError path as a bad file.
                if (nativeTimeline == null)
                    throw new InvalidDataException("Open a primary log before attaching a second log.");

                LogData reference = await Task.Run(() => LogComparison.Load(path));
                // Combines with the uncombined primary, so an earlier second log is replaced
                // rather than stacked.
                // A CSV whose timestamps match a native timeline sample for sample becomes its CSV
                // reference instead of a second log.
                LogData csvReference = nativeTimeline.IsNativeTimeline && !reference.IsNativeTimeline ? await Task.Run(() => MatchCsvReference(nativeTimeline, reference)) : null;
                // Example: a native primary plus a CSV whose timestamps match gives secondLog null
                // and retainedCsvReference set to that CSV, so a later KDLG reload reattaches it;
                // any other file becomes the second log at zero offsets.
                LogData combined = csvReference ?? await Task.Run(() => LogComparison.Combine(nativeTimeline, reference, 0, 0));
                if (IsDisposed)
                    return false;
                ApplyLog(combined, false);
                secondLog = csvReference == null ? reference : null;
                selectedXAxis[1] = null;
                primaryShift = secondShift = 0;
                RefreshAlignment();
                UpdateStatus();
                retainedCsvReference = csvReference == null ? null : reference;
                RememberSourcePath(1, path);
                if (!restoringConfiguration)
                    await ApplyRememberedConfigurationAsync();
                return true;
            }
            catch (InvalidDataException ex) { return ImportError(ex); }
            catch (IOException ex) { return ImportError(ex); }
            catch (UnauthorizedAccessException ex) { return ImportError(ex); }
            catch (ArgumentException ex) { return ImportError(ex); }
            catch (NotSupportedException ex) { return ImportError(ex); }
            catch (SecurityException ex) { return ImportError(ex); }
            finally
            {
                // Clears both flags on every path after the claim, and restores the buttons only
                // while the form still exists.
                updating = loading = false;
                if (!IsDisposed)
                {
                    UseWaitCursor = false;
                    openButton.Enabled = demoButton.Enabled = true;
                    UpdateReferenceButtons();
                }
            }
        }
    }
}
