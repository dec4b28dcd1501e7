/*
 * Hosts the main Acheck palette with an editor tab and a parcel summaries tab. ACKSHOW builds it
 * on first use and shows it, while ACKCLOSE and the editor's own close action only hide it. Errors
 * go to the same log as the preview palette, tagged "ACX" so the entries can be told apart.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using System;
using System.IO;

namespace AcheckPalette
{
    public static class AcxPalette
    {
        private static PaletteSet _ps;
        private static EditorControl _editor;

        private static string LogPath { get { return AcheckPaths.Log; } }

        private static void Log(string what, Exception ex)
        {
            try
            {
                File.AppendAllText(LogPath, DateTime.Now.ToString("s")
                    + "  ACX " + what + ": " + ex.ToString()
                    + Environment.NewLine);
            }
            catch { }
        }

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

        // Close behaves as a hide: the palette persists for the session.
        private static void Ensure()
        {
            // The set is created once per session; on failure both fields are reset and the error
            // rethrown, so the next ACKSHOW starts from scratch.
            if (_ps == null)
            {
                try
                {
                    _ps = new PaletteSet("Acheck",
                        new Guid("6B2E4A17-59C4-4E38-9D51-3C0A7F8E12B5"));
                    _ps.Style = PaletteSetStyles.ShowPropertiesMenu
                              | PaletteSetStyles.ShowAutoHideButton
                              | PaletteSetStyles.ShowCloseButton
                              | PaletteSetStyles.Snappable;
                    _ps.MinimumSize = new System.Drawing.Size(640, 480);
                    // Dock only to the left or right.
                    _ps.DockEnabled = DockSides.Left | DockSides.Right;

                    EditorControl editor = new EditorControl();
                    editor.Dock = System.Windows.Forms.DockStyle.Fill;
                    // Routes the editor's close request to Hide, so the palette set and its
                    // controls are kept rather than disposed.
                    editor.SetCloseHandler(delegate { Hide(); });
                    _ps.Add("Editor", editor);

                    // The summary control is not kept in a field; only the palette set holds it.
                    SummaryControl summary = new SummaryControl();
                    summary.Dock = System.Windows.Forms.DockStyle.Fill;
                    _ps.Add("Parcel Summaries", summary);

                    _editor = editor;
                }
                catch (Exception ex)
                {
                    _ps = null;
                    _editor = null;
                    Log("Ensure", ex);
                    throw;
                }
            }
            _ps.Visible = true;
            // Creates the editor's window handle even if its tab has not been shown yet.
            if (!_editor.IsHandleCreated)
            {
                try { _editor.CreateControl(); }
                catch (Exception ex) { Log("CreateControl", ex); }
            }
        }

        private static void Hide()
        {
            try
            {
                if (_ps != null) _ps.Visible = false;
            }
            catch (Exception ex) { Log("Hide", ex); }
        }

        [CommandMethod("ACKSHOW")]
        public static void AcxShow()
        {
            try { Ensure(); }
            catch (Exception ex) { Log("ACKSHOW", ex); Note("ACKSHOW: " + ex.Message + "  (see " + LogPath + ")"); }
        }

        /// <summary>
        /// Hides without calling Ensure, so before the first ACKSHOW it does nothing.
        /// </summary>
        [CommandMethod("ACKCLOSE")]
        public static void AcxClose()
        {
            Hide();
        }
    }
}
