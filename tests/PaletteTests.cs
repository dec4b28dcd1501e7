using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace AcheckPalette.Tests
{
    /// <summary>The Acheck palette: ACKSHOW, ACKCLOSE, the Editor and Parcel Summaries tabs.</summary>
    [Collection("cad")]
    public class PaletteTests
    {
        /// <summary>
        /// PH lines give a parcel's name and PM lines its area, both keyed by the middle number.
        /// Listed is what these lines must yield: names in number order, "&lt;&lt;" dropped from
        /// Lot 1, an empty name shown as (unnamed), and the later Lot 3A replacing Lot 3. Number 9,
        /// which has only an area, is not listed, and neither are the XX line or the line with no
        /// bar.
        /// </summary>
        private static readonly string[] Parcels =
        {
            "PH|3|Lot 3", "PH|1|Lot 1<<", "PH|2|", "PH|7|Site Boundary", "PM|1|600", "PM|2|390", "PM|3|250.4",
            "PM|7|1000", "PM|9|55", "PH|3|Lot 3A", "XX|1|2", "no bar"
        };
        private static readonly string[] Listed = { "Lot 1", "(unnamed)", "Lot 3A", "Site Boundary" };
        /// <summary>
        /// A separator row as Rows flattens it: 36, 12 and 12 box-drawing dashes, one run per
        /// column, joined by |.
        /// </summary>
        private static readonly string Rule = new string('─', 36) + "|" + new string('─', 12) + "|" + new string('─', 12);

        private readonly Cad _cad;

        public PaletteTests(Cad cad)
        {
            _cad = cad;
        }

        /// <summary>
        /// ACKSHOW shows the palette set, whose window is then found among the host's owned forms
        /// by its title.
        /// </summary>
        private Form Show()
        {
            _cad.Run("ACKSHOW");
            return _cad.Palette("Acheck");
        }

        /// <summary>Writes the report and waits out the reload that the watcher makes of it 150 ms later.</summary>
        private static void Report(params string[] lines)
        {
            File.WriteAllLines(AcheckPaths.Report, lines);
            Thread.Sleep(400);
        }

        private ComboBox Units(Form palette)
        {
            // The units box is the only ComboBox inside the single EditorControl, which keeps it
            // apart from the boundary combo on the summaries tab.
            return Cad.All<ComboBox>(Cad.All<EditorControl>(palette).Single()).Single();
        }

        /// <summary>Shows the Parcel Summaries tab with Parcels loaded, nothing selected and no boundary.</summary>
        private SummaryControl Summaries()
        {
            Report(Parcels);
            Form palette = Show();
            SummaryControl s = _cad.Ui(() =>
            {
                // Index 1 is the Parcel Summaries tab, since Editor was added first.
                Cad.All<TabControl>(palette).Single().SelectedIndex = 1;
                return Cad.All<SummaryControl>(palette).Single();
            });
            // The list fills from the report after a delay, so this polls every 50 ms for up to
            // about 5 s.
            Cad.Until(() => Names(s).SequenceEqual(Listed), "the report is listed");
            // Combo item 0 means no boundary, which clears any boundary an earlier test left on
            // the shared palette.
            _cad.Ui(() => Cad.All<ComboBox>(s).Single().SelectedIndex = 0);
            Select(s);
            return s;
        }

        private string[] Names(SummaryControl s)
        {
            return _cad.Ui(() => Cad.All<ListBox>(s).Single().Items.Cast<object>().Select(o => o.ToString()).ToArray());
        }

        private void Select(SummaryControl s, params int[] rows)
        {
            _cad.Ui(() =>
            {
                ListBox names = Cad.All<ListBox>(s).Single();
                names.ClearSelected();
                foreach (int row in rows)
                    names.SetSelected(row, true);
            });
        }

        private string[] Columns(SummaryControl s)
        {
            return _cad.Ui(() => Cad.All<ListView>(s).Single().Columns.Cast<ColumnHeader>().Select(c => c.Text).ToArray());
        }

        private string[] Rows(SummaryControl s)
        {
            // Each row flattens to its cells joined by |, for example "Lot 1|600.0|0.060".
            return _cad.Ui(() => Cad.All<ListView>(s).Single().Items.Cast<ListViewItem>()
                .Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(c => c.Text)))
                .ToArray());
        }

        /// <summary>Clicks Write List to File... and, if a save dialog opens, saves where it proposes.</summary>
        private bool WriteList(SummaryControl s)
        {
            return _cad.Ui(() =>
            {
                bool opened = false;
                // PerformClick blocks inside the modal save dialog on this same UI thread. A
                // WinForms timer still ticks in that dialog's message loop, finds the Save As
                // window and clicks Save. If no dialog opens, PerformClick returns at once and
                // opened stays false.
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (o, e) =>
                {
                    Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Save As");
                    if (dialog == null)
                        return;
                    timer.Stop();
                    opened = true;
                    Cad.All<Button>(dialog).First(b => b.Text == "Save").PerformClick();
                };
                timer.Start();
                Cad.All<Button>(s).Single(b => b.Text == "Write List to File...").PerformClick();
                timer.Dispose();
                return opened;
            });
        }

        [Fact]
        public void AckShowOpensThePaletteWithItsTwoTabs()
        {
            Form palette = Show();
            Assert.True(_cad.Ui(() => palette.Visible));
            // Tab pages appear in the order they were added: Editor, then Parcel Summaries.
            Assert.Equal(new[] { "Editor", "Parcel Summaries" }, _cad.Ui(() => Cad.All<TabPage>(palette).Select(t => t.Text).ToArray()));
        }

        [Fact]
        public void CloseHidesThePaletteAndAckShowBringsTheSameOneBack()
        {
            Form palette = Show();
            ComboBox units = Units(palette);
            try
            {
                // Both is chosen before closing so the last assert can show that the returning
                // window kept its state.
                _cad.Ui(() => units.SelectedIndex = 2);
                _cad.Ui(() => Cad.All<Button>(palette).Single(b => b.Text == "Close").PerformClick());
                Assert.False(_cad.Ui(() => palette.Visible));
                // The same window comes back, not a new one, because closing only hides the
                // palette set.
                Assert.Same(palette, Show());
                Assert.True(_cad.Ui(() => palette.Visible));

                _cad.Run("ACKCLOSE");
                Assert.False(_cad.Ui(() => palette.Visible));
                Assert.Same(palette, Show());
                Assert.Equal("Both", _cad.Ui(() => units.Text));
            }
            finally
            {
                _cad.Ui(() => units.SelectedIndex = 0);
            }
        }

        [Fact]
        public void SummariesListTheParcelsAndTotalTheSelection()
        {
            SummaryControl s = Summaries();
            // The label counts the listed parcels, four here, while the table stays empty until
            // rows are selected.
            Assert.True(_cad.Ui(() => Cad.All<Label>(s).Any(l => l.Text == "4 parcels")));
            Assert.Empty(Rows(s));
            Select(s, 0, 1);
            Assert.Equal(new[] { "Parcel Name", "Sq. Metres", "Hectares" }, Columns(s));
            // Hectares are square metres divided by 10,000 with three decimals: 600 gives 0.060,
            // and the total 990 gives 0.099.
            Assert.Equal(new[] { "Lot 1|600.0|0.060", "(unnamed)|390.0|0.039", "Total Area|990.0|0.099" }, Rows(s));
        }

        [Fact]
        public void BoundariesStandApartFromTheTotalOfParts()
        {
            SummaryControl s = Summaries();
            // A selected name holding BOUNDARY, in any case.
            Select(s, 0, 1, 3);
            // Difference is the boundary minus the parts: 1,000.0 − 990.0 = 10.0 m², or 0.001 ha.
            Assert.Equal(new[] { "Site Boundary   (not in total)|1,000.0|0.100", Rule, "Lot 1|600.0|0.060",
                "(unnamed)|390.0|0.039", "Total of parts|990.0|0.099", Rule, "Difference|10.0|0.001" }, Rows(s));

            // The parcel picked in the combo.
            Select(s, 0);
            // Combo index 3 makes Lot 3A the boundary even though it is not selected in the list:
            // 250.4 − 600.0 = −349.6.
            _cad.Ui(() => Cad.All<ComboBox>(s).Single().SelectedIndex = 3);
            Assert.Equal(new[] { "Lot 3A   (not in total)|250.4|0.025", Rule, "Lot 1|600.0|0.060",
                "Total of parts|600.0|0.060", Rule, "Difference|-349.6|-0.035" }, Rows(s));
        }

        [Fact]
        public void RewrittenReportReloadsKeepingTheSelectionAndBoundary()
        {
            SummaryControl s = Summaries();
            Select(s, 0, 2);
            // Rows 0 and 2 are Lot 1 and Lot 3A, and combo index 4 is Site Boundary.
            _cad.Ui(() => Cad.All<ComboBox>(s).Single().SelectedIndex = 4);

            // A new parcel ahead of the others moves every row down one.
            Report(new[] { "PH|0|Lot 0", "PM|0|5" }.Concat(Parcels).ToArray());
            Cad.Until(() => Names(s).Length == 5, "the new report is listed");
            // The same three parcels are still chosen after the indices shift, so the selection
            // and boundary follow their parcels: 600 + 250.4 = 850.4, and 1,000 − 850.4 = 149.6.
            Assert.Equal(new[] { "Site Boundary   (not in total)|1,000.0|0.100", Rule, "Lot 1|600.0|0.060",
                "Lot 3A|250.4|0.025", "Total of parts|850.4|0.085", Rule, "Difference|149.6|0.015" }, Rows(s));

            // Saved in two writes 200 ms apart: the whole report is listed, not its first half.
            Cad.SaveInTwoWrites(AcheckPaths.Report, Parcels);
            Cad.Until(() => Names(s).SequenceEqual(Listed), "the whole report is listed");
        }

        [Fact]
        public void UnitsChoiceSetsTheColumnsAndTellsTheLispSide()
        {
            SummaryControl s = Summaries();
            Select(s, 0);
            ComboBox units = Units(_cad.Palette("Acheck"));
            try
            {
                _cad.Ui(() => units.SelectedIndex = 1);
                Cad.Until(() => Columns(s).Length == 3 && Columns(s)[1] == "Sq. Feet", "imperial columns");
                Assert.Equal(new[] { "Parcel Name", "Sq. Feet", "Acres" }, Columns(s));
                // 600 m² divided by 0.3048² gives 6,458.3 sq ft, and dividing by 43,560 gives
                // 0.148 acres.
                Assert.Equal("Lot 1|6,458.3|0.148", Rows(s)[0]);
                Assert.Equal(new[] { "UNITS|I" }, File.ReadAllLines(AcheckPaths.Cmd));

                _cad.Ui(() => units.SelectedIndex = 2);
                Cad.Until(() => Columns(s).Length == 5, "both sets of columns");
                // Both shows the metric columns first, then the imperial ones, five columns in
                // all.
                Assert.Equal("Lot 1|600.0|0.060|6,458.3|0.148", Rows(s)[0]);
                Assert.Equal(new[] { "UNITS|B" }, File.ReadAllLines(AcheckPaths.Cmd));
            }
            finally
            {
                _cad.Ui(() => units.SelectedIndex = 0);
            }
        }

        [Fact]
        public void WriteListSavesTheShownTableInTheClosuresFolder()
        {
            SummaryControl s = Summaries();
            // With no rows selected the table is empty, and the button opens no dialog.
            Assert.False(WriteList(s), "nothing shown: no dialog");

            Select(s, 0, 1);
            Assert.True(WriteList(s));
            // The file goes in a Closures folder next to the drawing's Drawings folder, named
            // after the drawing followed by " - areas.txt".
            string saved = Path.Combine(Cad.Root, "Job", "Closures", "Site - areas.txt");
            // A name column 38 wide, then numbers right-aligned in 14.
            Func<string, string, string, string> line = (name, m2, ha) => name.PadRight(38) + m2.PadLeft(14) + ha.PadLeft(14);
            Assert.Equal(new[]
            {
                line("Parcel Name", "Sq. Metres", "Hectares"), line("Lot 1", "600.0", "0.060"),
                line("(unnamed)", "390.0", "0.039"), line("Total Area", "990.0", "0.099")
            }, File.ReadAllLines(saved));
        }
    }
}
