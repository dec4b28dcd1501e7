/*
 * Shows a dockable AutoCAD preview palette and keeps it in step with a preview file in the temp
 * directory. ACKPREVIEW and ACKPREVIEWDEMO call Ensure, which builds the palette and canvas once,
 * shows them and starts a watcher, then pass data to the canvas. Watcher events only restart a
 * one-shot timer; when it fires, the reload is posted to the canvas's UI thread, where the file is
 * read with retries. Failures are logged and echoed to the command line instead of being thrown
 * into AutoCAD.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using System;
using System.IO;
using System.Threading;

namespace AcheckPalette
{
    public static class AcPalette
    {
        private static PaletteSet _ps;
        private static PreviewCanvas _canvas;
        // Watches the preview file so the palette repaints when it changes.
        private static FileSystemWatcher _watch;

        private static string LogPath { get { return AcheckPaths.Log; } }

        /// <summary>
        /// Appends one line per failure with a sortable local timestamp and the full exception
        /// text; the file is shared with AcxPalette, since both use AcheckPaths.Log.
        /// </summary>
        private static void Log(string what, Exception ex)
        {
            try
            {
                File.AppendAllText(LogPath, DateTime.Now.ToString("s")
                    + "  " + what + ": " + ex.ToString()
                    + Environment.NewLine);
            }
            catch { /* never let logging throw */ }
        }

        /// <summary>
        /// Prints to the active document's command line; with no document open the message is
        /// dropped, and any failure is swallowed.
        /// </summary>
        private static void Note(string msg)
        {
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Document d =
                    Autodesk.AutoCAD.ApplicationServices.Core.Application
                        .DocumentManager.MdiActiveDocument;
                if (d != null) d.Editor.WriteMessage("\n" + msg);
            }
            catch { }
        }

        /// <summary>
        /// Builds the palette set only on the first call; later calls just show it again. Creation
        /// errors are rethrown for the calling command to report.
        /// </summary>
        private static void Ensure()
        {
            if (_ps == null)
            {
                try
                {
                    _ps = new PaletteSet("Acheck Preview",
                        new Guid("7C2B4E10-9A3D-4C57-B1E2-AC10C105E0DE"));
                    _ps.Style = PaletteSetStyles.ShowPropertiesMenu
                              | PaletteSetStyles.ShowCloseButton
                              | PaletteSetStyles.Snappable;
                    _ps.MinimumSize = new System.Drawing.Size(280, 280);
                    _canvas = new PreviewCanvas();
                    _canvas.Dock = System.Windows.Forms.DockStyle.Fill;
                    _ps.Add("Preview", _canvas);
                }
                catch (Exception ex)
                {
                    // Leave _ps null so the next call retries cleanly rather
                    // than returning success after a half-built state.
                    _ps = null;
                    _canvas = null;
                    Log("Ensure-create", ex);
                    throw;
                }
            }
            _ps.Visible = true;
            // Creates a window handle even before the palette has painted: ReloadFromWatcher skips
            // a canvas without one, and BeginInvoke needs it to post to the UI thread.
            if (!_canvas.IsHandleCreated)
            {
                try { _canvas.CreateControl(); }
                catch (Exception ex) { Log("CreateControl", ex); }
            }
            // If the watcher constructor threw, _watch stays null and the next Ensure tries again.
            if (_watch == null)
                StartWatcher();
        }

        private static void StartWatcher()
        {
            try
            {
                // The filter is the bare name of the preview file, so other files in the temp
                // directory raise no events.
                _watch = new FileSystemWatcher(AcheckPaths.Dir,
                    Path.GetFileName(PreviewData.TempPath));
                _watch.NotifyFilter = NotifyFilters.FileName
                                    | NotifyFilters.Size
                                    | NotifyFilters.LastWrite;
                _watch.EnableRaisingEvents = true;
                // Runs on a thread-pool thread, not the UI thread. Each event restarts the timer.
                FileSystemEventHandler handler = delegate
                {
                    _reload.Change(150, Timeout.Infinite);
                };
                _watch.Changed += handler;
                _watch.Created += handler;
            }
            catch (Exception ex) { Log("StartWatcher", ex); }
        }

        // Collapses bursts of events, since one save can raise several Changed events: the reload
        // runs once the file has had no event for 150 ms, so it reads what the last write left.
        private static readonly Timer _reload = new Timer(delegate { ReloadFromWatcher(); });

        /// <summary>
        /// Reads _canvas once into a local, so the checks and the BeginInvoke call see the same
        /// control.
        /// </summary>
        private static void ReloadFromWatcher()
        {
            PreviewCanvas c = _canvas;
            if (c == null || c.IsDisposed || !c.IsHandleCreated) return;
            try
            {
                c.BeginInvoke(new Action(delegate
                {
                    // Retry briefly while the writer finishes its flush.
                    try
                    {
                        PreviewData data = TryLoad();
                        if (data != null) c.SetData(data, true);
                    }
                    catch (Exception ex) { Log("watcher-apply", ex); }
                }));
            }
            catch (Exception ex) { Log("watcher-begininvoke", ex); }
        }

        /// <summary>
        /// Makes at most five reads. An IOException waits 40 ms and tries again, so up to 200 ms of
        /// sleep in all, spent on the UI thread because this runs inside the BeginInvoke delegate.
        /// Any other exception returns null at once and the canvas keeps its current data.
        /// </summary>
        private static PreviewData TryLoad()
        {
            for (int i = 0; i < 5; i++)
            {
                try { return PreviewData.LoadFromTempFile(); }
                catch (IOException) { Thread.Sleep(40); }
                catch { return null; }
            }
            return null;
        }

        [CommandMethod("ACKPREVIEW")]
        public static void AcPreview()
        {
            try
            {
                Ensure();
                // This read has no retry; a failed load goes to the catch below and is reported.
                _canvas.SetData(PreviewData.LoadFromTempFile(), false);
                Note("Acheck preview loaded.");
            }
            catch (Exception ex) { Log("ACKPREVIEW", ex); Note("ACKPREVIEW: " + ex.Message + "  (see " + LogPath + ")"); }
        }

        [CommandMethod("ACKPREVIEWDEMO")]
        public static void AcPreviewDemo()
        {
            try
            {
                Ensure();
                // Fills the canvas from PreviewData.Demo instead of the temp file, and prints no
                // confirmation on success.
                _canvas.SetData(PreviewData.Demo(), false);
            }
            catch (Exception ex) { Log("ACKPREVIEWDEMO", ex); Note("ACKPREVIEWDEMO: " + ex.Message + "  (see " + LogPath + ")"); }
        }
    }
}
