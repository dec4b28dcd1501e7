/*
 * Reads a report file of parcel records, lists the parcels in ascending id order, and shows the
 * areas of the selected parcels in metric, imperial or both units. LoadNames parses name lines and
 * area lines into the parallel lists _nm and _m2, restores the earlier list and boundary
 * selections, then calls RebuildAreas. RebuildAreas draws the boundary rows, the selected parts,
 * their total and the boundary-minus-parts difference. A FileSystemWatcher with a debounce timer
 * reloads the file after it changes, and the static UnitsState event redraws the table when the
 * unit mode changes; both reach the UI thread through BeginInvoke. The table as shown can be saved
 * as a padded text file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace AcheckPalette
{
    // Parcel Summary tab: parcel names and areas, name-sorted, with boundary handling.
    public class SummaryControl : UserControl
    {
        /// <summary>
        /// Factors convert square metres to other units; for example 1000 m² gives 10,763.9 ft²,
        /// 0.247 ac and 0.1 ha.
        /// </summary>
        private const double M2_TO_FT2 = 10.7639104167097;
        private const double M2_TO_AC = 0.000247105381467165;
        private const double M2_TO_HA = 0.0001;

        /// <summary>
        /// True while LoadNames refills _bnd, so the combo's SelectedIndexChanged handler neither
        /// overwrites the stored boundary nor rebuilds the table halfway through the refill.
        /// </summary>
        private bool _suppressBnd;
        private FileSystemWatcher _watch;
        private Font _bold;

        private static string ReportPath
        {
            get { return AcheckPaths.Report; }
        }

        private static string LogPath
        {
            get { return AcheckPaths.Log; }
        }

        /// <summary>
        /// Appends one timestamped line and swallows any error, so a failed log write can never
        /// break the UI.
        /// </summary>
        private static void Log(string what, Exception ex)
        {
            try
            {
                File.AppendAllText(LogPath, $"{DateTime.Now:s}  SUMMARY {what}: {ex}{Environment.NewLine}");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Multi-select list whose row indices line up one-to-one with _nm and _m2.
        /// </summary>
        private readonly ListBox _names = new ListBox
        {
            Dock = DockStyle.Fill,
            IntegralHeight = false,
            SelectionMode = SelectionMode.MultiExtended,
            Font = new Font("Consolas", 9f)
        };

        private readonly ListView _areas = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
            BackColor = Color.White,
            ForeColor = Color.Black,
            Font = new Font("Consolas", 9.5f)
        };

        private readonly Label _count = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 20,
            TextAlign = ContentAlignment.MiddleLeft,
            BorderStyle = BorderStyle.Fixed3D
        };

        /// <summary>
        /// Item 0 is "(none)" and item i+1 is parcel i of _nm.
        /// </summary>
        private readonly ComboBox _bnd = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 190
        };

        /// <summary>
        /// The boundary is remembered by display name plus last known index, so the choice survives
        /// a reload even when rows shift; an empty name with index -1 means no boundary.
        /// </summary>
        private string _bndName = "";
        private int _bndIdx = -1;
        /// <summary>
        /// Parallel lists of the same length, in ascending parcel id order; a parcel with no area
        /// line has area 0.
        /// </summary>
        private readonly List<string> _nm = new List<string>();
        private readonly List<double> _m2 = new List<double>();
        private System.Threading.Timer _reload;

        public SummaryControl()
        {
            BackColor = SystemColors.Control;
            BuildUi();
        }

        private AreaUnits Units
        {
            get { return UnitsState.Mode; }
        }

        /// <summary>
        /// Empty names show as "(unnamed)". Boundary matching compares these display strings, so
        /// every unnamed parcel matches a stored "(unnamed)" boundary.
        /// </summary>
        private static string DisplayName(string name)
        {
            return name.Length > 0 ? name : "(unnamed)";
        }

        private void BuildUi()
        {
            var title = new Label
            {
                Text = "Parcel Summaries",
                AutoSize = true,
                Dock = DockStyle.Left,
                Font = new Font("Segoe UI", 9.75f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(4, 6, 0, 0)
            };

            // Index 0 ("(none)") clears the boundary; otherwise the index is shifted down by one,
            // so picking combo item 3 stores _bndIdx 2.
            _bnd.SelectedIndexChanged += (s, e) =>
            {
                if (_suppressBnd)
                    return;
                _bndName = _bnd.SelectedIndex <= 0 ? "" : Convert.ToString(_bnd.SelectedItem);
                _bndIdx = _bnd.SelectedIndex <= 0 ? -1 : _bnd.SelectedIndex - 1;
                RebuildAreas();
            };

            var boundaryRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(0, 3, 6, 0)
            };
            boundaryRow.Controls.Add(new Label { Text = "Boundary:", AutoSize = true, Margin = new Padding(4, 7, 2, 0) });
            boundaryRow.Controls.Add(_bnd);
            new ToolTip().SetToolTip(_bnd, "The enclosing parcel. It is excluded from the total, so the total is the sum of the PARTS and can be compared against it.");

            // The title docks left and the boundary picker docks right inside this top strip.
            var header = new Panel { Dock = DockStyle.Top, Height = 30 };
            header.Controls.Add(title);
            header.Controls.Add(boundaryRow);

            var namesPanel = new Panel { Dock = DockStyle.Fill };
            // Every change of the name selection redraws the area table.
            _names.SelectedIndexChanged += (s, e) => RebuildAreas();
            namesPanel.Controls.Add(_names);
            namesPanel.Controls.Add(_count);
            namesPanel.Controls.Add(new Label
            {
                Text = "Parcel Names",
                Dock = DockStyle.Top,
                Height = 18,
                Font = new Font("Segoe UI", 8.25f, FontStyle.Bold)
            });

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(6, 22, 6, 6)
            };
            AddBtn(buttons, "Write List to File...", WriteListToFile);

            var areasPanel = new Panel { Dock = DockStyle.Fill };
            areasPanel.Controls.Add(_areas);
            areasPanel.Controls.Add(new Label
            {
                Text = "Parcel Areas",
                Dock = DockStyle.Top,
                Height = 18,
                Font = new Font("Segoe UI", 8.25f, FontStyle.Bold)
            });

            // Three columns: fixed 200 px for names, auto-sized for the buttons, and all remaining
            // width for the areas.
            var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200f));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            table.Controls.Add(namesPanel, 0, 0);
            table.Controls.Add(buttons, 1, 0);
            table.Controls.Add(areasPanel, 2, 0);

            // The Fill table is added before the Top header. WinForms docks later-added controls
            // first, so the header claims its strip and the table fills the rest.
            Controls.Add(table);
            Controls.Add(header);
        }

        private static void AddBtn(Control host, string text, Action onClick)
        {
            var button = new Button
            {
                Text = text,
                AutoSize = true,
                Width = 130,
                Margin = new Padding(2),
                Anchor = AnchorStyles.Left | AnchorStyles.Right
            };
            button.Click += (s, e) => onClick();
            host.Controls.Add(button);
        }

        /// <summary>
        /// The watcher is created only once. Unsubscribing before subscribing keeps a recreated
        /// handle from adding a second units handler. The first load clears any selection.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            StartWatcher();
            UnitsState.Changed -= OnUnitsChanged;
            UnitsState.Changed += OnUnitsChanged;
            LoadNames(true);
        }

        /// <summary>
        /// Changed is raised on whatever thread sets UnitsState.Mode, so the rebuild is queued to
        /// the UI thread. The catch covers a handle destroyed between the check and the call.
        /// </summary>
        private void OnUnitsChanged()
        {
            if (IsDisposed || !IsHandleCreated)
                return;
            try
            {
                BeginInvoke(new Action(RebuildAreas));
            }
            catch
            {
            }
        }

        private void StartWatcher()
        {
            try
            {
                if (_watch != null)
                    return;

                // Watches only the report file's name inside AcheckPaths.Dir.
                _watch = new FileSystemWatcher(AcheckPaths.Dir, Path.GetFileName(ReportPath))
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    EnableRaisingEvents = true
                };

                // The watcher usually raises several events for one save. Each restarts the timer,
                // so one save means one reload, 150 ms after its last event. The timer runs on a
                // worker thread, hence the BeginInvoke.
                _reload = new System.Threading.Timer(_ =>
                {
                    if (IsDisposed || !IsHandleCreated)
                        return;
                    try
                    {
                        BeginInvoke(new Action(() => LoadNames(false)));
                    }
                    catch
                    {
                    }
                });
                // Each event resets the one-shot timer to 150 ms, which pushes the reload back
                // until events stop arriving.
                FileSystemEventHandler handler = (s, e) => _reload.Change(150, Timeout.Infinite);
                _watch.Changed += handler;
                _watch.Created += handler;
            }
            catch (Exception ex)
            {
                Log("StartWatcher", ex);
            }
        }

        /// <summary>
        /// Invariant culture, so "12.5" parses the same under any locale; text that cannot be
        /// parsed gives 0.
        /// </summary>
        private static double ParseDouble(string s)
        {
            double value;
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return 0d;
            return value;
        }

        /// <summary>
        /// Returns dflt for text that is not an invariant-culture integer; LoadNames passes -1 so
        /// such lines are skipped.
        /// </summary>
        private static int ParseInt(string s, int dflt)
        {
            int value;
            if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                return dflt;
            return value;
        }

        /// <summary>
        /// When the file is missing or unreadable, the method returns before touching anything, so
        /// the current lists and selections stay as they are. With forceClearSel true, no earlier
        /// selection is restored.
        /// </summary>
        private void LoadNames(bool forceClearSel)
        {
            string[] lines = ReadAll(ReportPath);
            if (lines == null)
                return;

            // Keyed by id, so the list comes out in id order; a later line with the same id
            // replaces the earlier one.
            var names = new SortedDictionary<int, string>();
            var areas = new Dictionary<int, double>();

            foreach (string raw in lines)
            {
                string line = raw ?? "";
                // Lines without a '|' are skipped; the tag is the text before the first bar.
                int bar = line.IndexOf('|');
                if (bar < 0)
                    continue;

                string tag = line.Substring(0, bar);
                string rest = line.Substring(bar + 1);
                // "PH|7|Lot 7 <<" gives id 7 and name "Lot 7". A trailing "<<" is cut before
                // trimming, so "Lot 7<< " keeps its "<<" and becomes "Lot 7<<".
                if (tag == "PH")
                {
                    int sep = rest.IndexOf('|');
                    if (sep >= 0)
                    {
                        // Negative or unparsable ids become -1 and the line is ignored.
                        int id = ParseInt(rest.Substring(0, sep), -1);
                        string name = rest.Substring(sep + 1);
                        if (name.EndsWith("<<"))
                            name = name.Substring(0, name.Length - 2);
                        if (id >= 0)
                            names[id] = name.Trim();
                    }
                }
                else if (tag == "PM")
                {
                    int sep = rest.IndexOf('|');
                    if (sep >= 0)
                    {
                        int id = ParseInt(rest.Substring(0, sep), -1);
                        if (id >= 0)
                            areas[id] = ParseDouble(rest.Substring(sep + 1));
                    }
                }
            }

            // The old selection is saved as index/name pairs now, because SelectedIndices still
            // refers to the list that is about to be replaced.
            var previousSelection = new List<KeyValuePair<int, string>>();
            if (!forceClearSel)
            {
                foreach (int idx in _names.SelectedIndices)
                {
                    if (idx >= 0 && idx < _nm.Count)
                        previousSelection.Add(new KeyValuePair<int, string>(idx, _nm[idx]));
                }
            }

            _nm.Clear();
            _m2.Clear();
            // Only ids with a name line become rows; area lines without a matching name line are
            // dropped.
            foreach (KeyValuePair<int, string> entry in names)
            {
                _nm.Add(entry.Value);
                double area;
                _m2.Add(areas.TryGetValue(entry.Key, out area) ? area : 0d);
            }

            _names.BeginUpdate();
            _names.Items.Clear();
            foreach (string name in _nm)
                _names.Items.Add(DisplayName(name));

            // Each old selection first tries its old index if the same name is still there, then
            // the first unused row with that name. The restored set stops two old rows from
            // mapping onto one new row when names repeat. For example, an old selection at 2 named
            // "A" moves to row 5 if "A" is now at 5.
            if (!forceClearSel && previousSelection.Count > 0)
            {
                var restored = new HashSet<int>();
                foreach (KeyValuePair<int, string> sel in previousSelection)
                {
                    int target = -1;
                    if (sel.Key < _nm.Count && _nm[sel.Key] == sel.Value && !restored.Contains(sel.Key))
                    {
                        target = sel.Key;
                    }
                    else
                    {
                        for (int j = 0; j < _nm.Count; j++)
                        {
                            if (_nm[j] == sel.Value && !restored.Contains(j))
                            {
                                target = j;
                                break;
                            }
                        }
                    }
                    if (target >= 0)
                    {
                        restored.Add(target);
                        _names.SetSelected(target, true);
                    }
                }
            }
            _names.EndUpdate();

            // Suppress the combo handler so that clearing and refilling the items does not reset
            // _bndName.
            _suppressBnd = true;
            _bnd.BeginUpdate();
            _bnd.Items.Clear();
            _bnd.Items.Add("(none)");
            foreach (string name in _nm)
                _bnd.Items.Add(DisplayName(name));

            // Prefer the remembered index if it still shows the same name; otherwise IndexOf finds
            // the first combo item with that display name, already offset by one for "(none)".
            int boundarySel = 0;
            if (_bndName.Length > 0)
            {
                if (_bndIdx >= 0 && _bndIdx < _nm.Count && DisplayName(_nm[_bndIdx]) == _bndName)
                    boundarySel = _bndIdx + 1;
                else
                    boundarySel = _bnd.Items.IndexOf(_bndName);
            }

            // The boundary name is no longer present (IndexOf gave -1), so fall back to no
            // boundary.
            if (boundarySel < 0)
            {
                boundarySel = 0;
                _bndName = "";
                _bndIdx = -1;
            }
            else if (boundarySel > 0)
            {
                _bndIdx = boundarySel - 1;
            }
            _bnd.SelectedIndex = boundarySel;
            _bnd.EndUpdate();
            _suppressBnd = false;

            // For example "1 parcel" or "3 parcels".
            _count.Text = _nm.Count.ToString() + (_nm.Count == 1 ? " parcel" : " parcels");
            // Called directly because the suppressed combo handler did not rebuild the table.
            RebuildAreas();
        }

        /// <summary>
        /// Resolves the stored boundary to an index into _nm with the same index-then-name rule as
        /// LoadNames; returns -1 when there is no boundary or its name is gone.
        /// </summary>
        private int BoundaryIndex()
        {
            if (_bndName.Length == 0)
                return -1;
            if (_bndIdx >= 0 && _bndIdx < _nm.Count && DisplayName(_nm[_bndIdx]) == _bndName)
                return _bndIdx;
            for (int i = 0; i < _nm.Count; i++)
            {
                if (DisplayName(_nm[i]) == _bndName)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Case-insensitive substring test, so "Site Boundary" and "boundary-2" both count.
        /// </summary>
        private static bool IsBoundaryName(string nm)
        {
            return (nm ?? "").IndexOf("BOUNDARY", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The combo's boundary plus every selected parcel whose name contains "BOUNDARY", without
        /// duplicates, sorted so the rows appear in list order.
        /// </summary>
        private List<int> BoundaryIndices()
        {
            var result = new List<int>();
            int chosen = BoundaryIndex();
            if (chosen >= 0)
                result.Add(chosen);
            foreach (int idx in _names.SelectedIndices)
            {
                if (idx >= 0 && idx < _nm.Count && !result.Contains(idx) && IsBoundaryName(_nm[idx]))
                    result.Add(idx);
            }
            result.Sort();
            return result;
        }

        /// <summary>
        /// Retries up to five times, 40 ms apart, on IOException, for example while another process
        /// is still writing the file. Returns null for a missing file, for any other error, or
        /// after the fifth failure.
        /// </summary>
        private static string[] ReadAll(string path)
        {
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    return File.Exists(path) ? File.ReadAllLines(path) : null;
                }
                catch (IOException)
                {
                    Thread.Sleep(40);
                }
                catch
                {
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// The column count must equal one plus the number of cells AreaCells returns for the same
        /// mode: 3 for Imperial, 5 for Both, 3 otherwise.
        /// </summary>
        private string[] AreaCols()
        {
            switch (Units)
            {
                case AreaUnits.Imperial:
                    return new[] { "Parcel Name", "Sq. Feet", "Acres" };
                case AreaUnits.Both:
                    return new[] { "Parcel Name", "Sq. Metres", "Hectares", "Sq. Feet", "Acres" };
                default:
                    return new[] { "Parcel Name", "Sq. Metres", "Hectares" };
            }
        }

        /// <summary>
        /// For 1000 m², metric gives "1,000.0" and "0.100", and imperial gives "10,763.9" and
        /// "0.247".
        /// </summary>
        private string[] AreaCells(double m2)
        {
            switch (Units)
            {
                case AreaUnits.Imperial:
                    return new[] { F1(m2 * M2_TO_FT2), F3(m2 * M2_TO_AC) };
                case AreaUnits.Both:
                    return new[] { F1(m2), F3(m2 * M2_TO_HA), F1(m2 * M2_TO_FT2), F3(m2 * M2_TO_AC) };
                default:
                    return new[] { F1(m2), F3(m2 * M2_TO_HA) };
            }
        }

        /// <summary>
        /// N1 and N3 with invariant culture give comma thousands separators and a period decimal,
        /// whatever the user's locale.
        /// </summary>
        private static string F1(double v)
        {
            return v.ToString("N1", CultureInfo.InvariantCulture);
        }

        private static string F3(double v)
        {
            return v.ToString("N3", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Columns are rebuilt every time because the unit mode may have changed. For example, a
        /// boundary of 5000 m² with selected parts of 2000 and 2900 shows a parts total of 4900 and
        /// a difference of 100.
        /// </summary>
        private void RebuildAreas()
        {
            string[] cols = AreaCols();
            _areas.BeginUpdate();
            _areas.Items.Clear();
            _areas.Columns.Clear();
            _areas.Columns.Add(cols[0], 210, HorizontalAlignment.Left);
            for (int i = 1; i < cols.Length; i++)
                _areas.Columns.Add(cols[i], 100, HorizontalAlignment.Right);

            List<int> boundaries = BoundaryIndices();
            Font bold = BoldFont();

            double boundaryTotal = 0d;
            foreach (int idx in boundaries)
            {
                var item = new ListViewItem(DisplayName(_nm[idx]) + "   (not in total)") { Font = bold };
                foreach (string cell in AreaCells(_m2[idx]))
                    item.SubItems.Add(cell);
                _areas.Items.Add(item);
                boundaryTotal += _m2[idx];
            }
            // A separator follows the boundary rows only when there are any.
            if (boundaries.Count > 0)
                AddRule(cols.Length);

            double partsTotal = 0d;
            int partsCount = 0;
            // Boundary indices are skipped here, so a selected boundary is never counted in the
            // parts total.
            foreach (int idx in _names.SelectedIndices)
            {
                if (idx >= 0 && idx < _m2.Count && !boundaries.Contains(idx))
                {
                    partsTotal += _m2[idx];
                    partsCount++;
                    var item = new ListViewItem(DisplayName(_nm[idx]));
                    foreach (string cell in AreaCells(_m2[idx]))
                        item.SubItems.Add(cell);
                    _areas.Items.Add(item);
                }
            }

            if (partsCount > 0)
            {
                // The total is titled as a sum of parts only when a boundary is shown for
                // comparison.
                var total = new ListViewItem(boundaries.Count > 0 ? "Total of parts" : "Total Area") { Font = bold };
                foreach (string cell in AreaCells(partsTotal))
                    total.SubItems.Add(cell);
                _areas.Items.Add(total);
            }

            // The difference uses the sum of all boundary rows and is negative when the parts
            // exceed the boundary.
            if (boundaries.Count > 0 && partsCount > 0)
            {
                AddRule(cols.Length);
                var diff = new ListViewItem("Difference") { Font = bold };
                foreach (string cell in AreaCells(boundaryTotal - partsTotal))
                    diff.SubItems.Add(cell);
                _areas.Items.Add(diff);
            }
            _areas.EndUpdate();
        }

        /// <summary>
        /// Caches one bold font and recreates it only when the table font's family or size changes;
        /// the old font is disposed only after its replacement exists.
        /// </summary>
        private Font BoldFont()
        {
            Font baseFont = _areas.Font;
            if (_bold == null || _bold.FontFamily.Name != baseFont.FontFamily.Name || _bold.SizeInPoints != baseFont.SizeInPoints)
            {
                Font old = _bold;
                _bold = new Font(baseFont, FontStyle.Bold);
                try
                {
                    old?.Dispose();
                }
                catch
                {
                }
            }
            return _bold;
        }

        /// <summary>
        /// A grey separator row of box-drawing characters, 36 wide in the name column and 12 in
        /// each area column.
        /// </summary>
        private void AddRule(int colCount)
        {
            var rule = new ListViewItem(new string('─', 36));
            for (int i = 1; i < colCount; i++)
                rule.SubItems.Add(new string('─', 12));
            rule.ForeColor = Color.Gray;
            _areas.Items.Add(rule);
        }

        /// <summary>
        /// Full path of the active AutoCAD document, or null when there is none or the lookup
        /// throws.
        /// </summary>
        private static string DrawingPath()
        {
            try
            {
                string name = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Name;
                return string.IsNullOrEmpty(name) ? null : name;
            }
            catch (Exception ex)
            {
                Log("DrawingPath", ex);
                return null;
            }
        }

        /// <summary>
        /// For a drawing at Job\Dwg\site.dwg this gives Job\Closures, creating it if needed. It
        /// returns the drawing's own folder when that folder has no parent or the creation did not
        /// take, and null when there is no drawing or an error occurs.
        /// </summary>
        private static string ClosuresDir()
        {
            try
            {
                string drawing = DrawingPath();
                if (drawing == null)
                    return null;
                string dir = Path.GetDirectoryName(drawing);
                if (string.IsNullOrEmpty(dir))
                    return null;
                DirectoryInfo parent = Directory.GetParent(dir);
                if (parent == null)
                    return dir;
                string closures = Path.Combine(parent.FullName, "Closures");
                if (!Directory.Exists(closures))
                    Directory.CreateDirectory(closures);
                return Directory.Exists(closures) ? closures : dir;
            }
            catch (Exception ex)
            {
                Log("ClosuresDir", ex);
                return null;
            }
        }

        /// <summary>
        /// "site.dwg" gives "site - areas.txt"; with no active drawing the default is
        /// "parcel-areas.txt".
        /// </summary>
        private static string DefaultListName()
        {
            try
            {
                string drawing = DrawingPath();
                string stem = drawing == null ? null : Path.GetFileNameWithoutExtension(drawing);
                return string.IsNullOrEmpty(stem) ? "parcel-areas.txt" : stem + " - areas.txt";
            }
            catch (Exception ex)
            {
                Log("DefaultListName", ex);
                return "parcel-areas.txt";
            }
        }

        /// <summary>
        /// Exports exactly the rows the area table shows, including separators, totals and the
        /// difference; beeps and does nothing when the table is empty.
        /// </summary>
        private void WriteListToFile()
        {
            if (_areas.Items.Count == 0)
            {
                System.Media.SystemSounds.Beep.Play();
                return;
            }

            string dir = ClosuresDir();
            using (var dialog = new SaveFileDialog
            {
                Filter = "Text file (*.txt)|*.txt",
                FileName = DefaultListName(),
                InitialDirectory = dir ?? "",
                OverwritePrompt = true,
                AddExtension = true,
                DefaultExt = "txt"
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;

                try
                {
                    var sb = new StringBuilder();
                    string[] cols = AreaCols();
                    // The name column is at least 38 characters wide, widened to the longest row
                    // text plus two so the area columns, each padded to 14, stay aligned.
                    int nameWidth = 38;
                    foreach (ListViewItem item in _areas.Items)
                    {
                        if (item.Text.Length + 2 > nameWidth)
                            nameWidth = item.Text.Length + 2;
                    }

                    sb.Append(cols[0].PadRight(nameWidth));
                    for (int i = 1; i < cols.Length; i++)
                        sb.Append(cols[i].PadLeft(14));
                    sb.AppendLine();

                    foreach (ListViewItem item in _areas.Items)
                    {
                        sb.Append(item.Text.PadRight(nameWidth));
                        // Sub-item 0 is the row's own text, already written above, so the area
                        // cells start at 1.
                        for (int i = 1; i < item.SubItems.Count; i++)
                            sb.Append(item.SubItems[i].Text.PadLeft(14));
                        sb.AppendLine();
                    }

                    File.WriteAllText(dialog.FileName, sb.ToString());
                }
                catch (Exception ex)
                {
                    Log("WriteListToFile", ex);
                    MessageBox.Show("Could not write file:\n" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Releases the watcher and cached font and detaches from the static units event, so that
        /// event no longer holds a reference to this disposed control. Each step has its own catch,
        /// so one failure does not skip the others.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    _watch?.Dispose();
                }
                catch
                {
                }
                try
                {
                    _bold?.Dispose();
                }
                catch
                {
                }
                try
                {
                    UnitsState.Changed -= OnUnitsChanged;
                }
                catch
                {
                }
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Holds one unit mode for the whole process. Changed fires only when the value actually
    /// changes, and it fires on the thread that sets Mode.
    /// </summary>
    public static class UnitsState
    {
        private static AreaUnits _mode;

        public static AreaUnits Mode
        {
            get { return _mode; }
            set
            {
                if (_mode != value)
                {
                    _mode = value;
                    Changed?.Invoke();
                }
            }
        }

        public static event Action Changed;

        /// <summary>
        /// One-letter code per mode: Both gives "B", Imperial gives "I", and Metric or any other
        /// value gives "M".
        /// </summary>
        public static string Code(AreaUnits m)
        {
            switch (m)
            {
                case AreaUnits.Both:
                    return "B";
                case AreaUnits.Imperial:
                    return "I";
            }
            return "M";
        }
    }

    /// <summary>
    /// Metric is 0, so it is also the mode of the uninitialised UnitsState field.
    /// </summary>
    public enum AreaUnits
    {
        Metric = 0,
        Imperial = 1,
        Both = 2,
    }
}
