using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace AcheckPalette.Tests
{
    /// <summary>The Acheck Preview palette: ACKPREVIEW, ACKPREVIEWDEMO and the canvas.</summary>
    [Collection("cad")]
    public class PreviewTests
    {
        private static readonly Func<Color, bool> Cyan = c => c.R < 60 && c.G > 100 && c.B > 100;
        private static readonly Func<Color, bool> Yellow = c => c.R > 150 && c.G > 150 && c.B < 60;
        private static readonly Func<Color, bool> Red = c => c.R > 100 && c.G < 60 && c.B < 60;
        private static readonly Func<Color, bool> White = c => c.R > 200 && c.G > 200 && c.B > 200;

        private readonly Cad _cad;

        public PreviewTests(Cad cad)
        {
            _cad = cad;
        }

        private PreviewCanvas Canvas()
        {
            return Cad.All<PreviewCanvas>(_cad.Palette("Acheck Preview")).Single();
        }

        private Rectangle Extent(Func<Color, bool> color)
        {
            return Cad.Extent(_cad.Snap(Canvas()), color);
        }

        /// <summary>Writes the preview export and waits out the reload that the watcher makes of it 150 ms later.</summary>
        private static void Export(params string[] lines)
        {
            File.WriteAllLines(AcheckPaths.Preview, lines);
            Thread.Sleep(400);
        }

        private static string[] Square(int at)
        {
            return new[] { "PT|" + at + "|" + at, "PT|" + (at + 100) + "|" + at, "PT|" + (at + 100) + "|" + (at + 100),
                "PT|" + at + "|" + (at + 100), "PT|" + at + "|" + at, "SEG|L", "SEG|L", "SEG|L", "SEG|L" };
        }

        private void Click(PreviewCanvas c, int x, int y)
        {
            _cad.Input(c, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
            _cad.Input(c, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
        }

        [Fact]
        public void AckPreviewDrawsTheExportedParcel()
        {
            // A tall lot whose last point misses the first by 10 units; course 1, the east side, is selected.
            Export("DESC|LOT 7", "MIS|10", "SEL|1", "PT|0|0", "PT|60|0", "PT|60|200", "PT|0|200", "PT|0|10",
                "SEG|L", "SEG|L", "SEG|C|40|70", "SEG|L");
            Assert.Contains("Acheck preview loaded.", _cad.Run("ACKPREVIEW"));

            Bitmap b = _cad.Snap(Canvas());
            Rectangle lot = Cad.Extent(b, Cyan), selected = Cad.Extent(b, Yellow);
            Rectangle misclosure = Cad.Extent(b, Red), label = Cad.Extent(b, White);
            Assert.True(selected.Height > 5 * selected.Width && selected.Left > lot.Left + lot.Width / 2, "selected " + selected);
            Assert.True(misclosure.Height > 3 && misclosure.Left < lot.Left + 3 && misclosure.Bottom > lot.Bottom - 3, "misclosure " + misclosure);
            // The longest edges are the upright sides, so the label stands upright along them.
            Assert.True(label.Height > 2 * label.Width && lot.Contains(label), "label " + label);
        }

        [Fact]
        public void AckPreviewWithoutAnExportSaysSoAndLogsIt()
        {
            File.Delete(AcheckPaths.Preview);
            Assert.Contains("ACKPREVIEW: No preview export found. Run ACK, then ACKPAL.  (see " + AcheckPaths.Log + ")",
                _cad.Run("ACKPREVIEW"));
            Assert.Contains("ACKPREVIEW: System.IO.FileNotFoundException", File.ReadAllText(AcheckPaths.Log));
        }

        [Fact]
        public void DemoShowsTheSquareWithItsArcSelected()
        {
            _cad.Run("ACKPREVIEWDEMO");
            Rectangle square = Extent(Cyan), arc = Extent(Yellow);
            Assert.InRange(square.Width, square.Height - 2, square.Height + 2);
            // Course 1, the east side, bows in towards the middle.
            Assert.InRange(arc.Right, square.Right - 2, square.Right + 2);
            Assert.InRange(arc.Height, square.Height - 4, square.Height + 4);
            Assert.InRange(arc.Left, square.Left + square.Width / 2, square.Right - 20);
        }

        [Fact]
        public void RewrittenExportRedrawsByItselfKeepingAViewThatStillShowsIt()
        {
            Export(Square(0));
            _cad.Run("ACKPREVIEW");
            PreviewCanvas c = Canvas();
            Rectangle fit = Extent(Cyan);
            _cad.Input(c, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, fit.Left, fit.Bottom, -120));
            Rectangle zoomed = Extent(Cyan);

            // Moved 20 units up and right, still on screen: drawn in the same view.
            Export(Square(20));
            Cad.Until(() => Extent(Cyan).Left > zoomed.Left + 5, "the new parcel is drawn");
            Rectangle kept = Extent(Cyan);
            double shift = 20 * zoomed.Width / 100.0;
            Assert.InRange(kept.Left - zoomed.Left, shift - 1, shift + 1);
            Assert.InRange(zoomed.Bottom - kept.Bottom, shift - 1, shift + 1);
            Assert.InRange(kept.Width, zoomed.Width - 1, zoomed.Width + 1);

            // Far off screen: fitted.
            Export(Square(5000));
            Cad.Until(() => Math.Abs(Extent(Cyan).Width - fit.Width) <= 1, "the far parcel is fitted");
            Assert.Equal(fit, Extent(Cyan));

            // Saved in two writes 200 ms apart: the whole parcel is drawn, not the first half's points.
            Cad.SaveInTwoWrites(AcheckPaths.Preview, Square(0));
            Cad.Until(() => Extent(Cyan) == fit, "the whole parcel is drawn");
        }

        [Fact]
        public void WheelDragAndKeysMoveTheView()
        {
            _cad.Run("ACKPREVIEWDEMO");
            PreviewCanvas c = Canvas();
            Rectangle fit = Extent(Cyan);

            // The wheel zooms about the cursor: the corner under it stays put.
            _cad.Input(c, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, fit.Left, fit.Bottom, -120));
            Rectangle zoomed = Extent(Cyan);
            Assert.InRange(zoomed.Width, fit.Width / 1.2 - 2, fit.Width / 1.2 + 2);
            Assert.InRange(zoomed.Left, fit.Left - 1, fit.Left + 1);
            Assert.InRange(zoomed.Bottom, fit.Bottom - 1, fit.Bottom + 1);

            // A drag pans by as much as the mouse moved, and picks nothing.
            Point from = new Point(zoomed.Left + zoomed.Width / 2, zoomed.Top + zoomed.Height / 2);
            _cad.Input(c, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, from.X, from.Y, 0));
            _cad.Input(c, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, from.X + 30, from.Y + 20, 0));
            _cad.Input(c, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, from.X + 30, from.Y + 20, 0));
            Rectangle panned = Extent(Cyan);
            Assert.InRange(panned.Left - zoomed.Left, 29, 31);
            Assert.InRange(panned.Top - zoomed.Top, 19, 21);
            Assert.InRange(Extent(Yellow).Right, panned.Right - 2, panned.Right + 2);

            // + enlarges the label, F fits again, and so does a double-click.
            int labelWidth = Extent(White).Width;
            _cad.Input(c, "OnKeyDown", new KeyEventArgs(Keys.Add));
            Assert.True(Extent(White).Width > labelWidth * 1.1);
            _cad.Input(c, "OnKeyDown", new KeyEventArgs(Keys.F));
            Assert.Equal(fit, Extent(Cyan));
            _cad.Input(c, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, fit.Left, fit.Bottom, 120));
            _cad.Input(c, "OnMouseDoubleClick", new MouseEventArgs(MouseButtons.Left, 2, fit.Left, fit.Bottom, 0));
            Assert.Equal(fit, Extent(Cyan));
        }

        [Fact]
        public void ClickNearACourseSelectsItAndWritesThePick()
        {
            _cad.Run("ACKPREVIEWDEMO");
            PreviewCanvas c = Canvas();
            Rectangle square = Extent(Cyan);
            int picked = -1;
            Action<int> onPick = i => picked = i;
            c.SegmentPicked += onPick;
            try
            {
                File.Delete(AcheckPaths.Pick);
                // 12 px inside the west side, course 3: too far.
                Click(c, square.Left + 12, square.Top + square.Height / 2);
                Assert.Equal(-1, picked);
                Assert.False(File.Exists(AcheckPaths.Pick));

                Click(c, square.Left + 6, square.Top + square.Height / 2);
                Assert.Equal(3, picked);
                Assert.Equal("3", File.ReadAllText(AcheckPaths.Pick));
                Assert.True(Extent(Yellow).Right < square.Left + 4, "course 3 is drawn selected");
            }
            finally
            {
                c.SegmentPicked -= onPick;
            }
        }

        [Fact]
        public void ExportLinesParseIntoPointsAndCourses()
        {
            string path = Path.Combine(Cad.Root, "parse.txt");
            File.WriteAllLines(path, new[] { "DESC|Lot 1", "MIS|0.25", "SEL|2", "PT|1.5|2", "PT|3", "  PT|4|5  ", "",
                "SEG|C|-12.5|20", "SEG|C", "SEG|L", "ZZZ|9" });
            PreviewData d = PreviewData.Load(path);
            Assert.Equal("Lot 1", d.Desc);
            Assert.Equal(0.25, d.Mis);
            Assert.Equal(2, d.Sel);
            // The PT line short of a coordinate is skipped.
            Assert.Equal(new[] { 1.5, 2, 4, 5 }, d.Pts.SelectMany(p => p).ToArray());
            Assert.Equal(new[] { "True -12.5 20", "True 0 0", "False 0 0" },
                d.Crs.Select(k => k.IsArc + " " + k.RSigned + " " + k.ArcLen).ToArray());
        }

        [Fact]
        public void ArcsTakeTheShortOrLongWayByTheirLength()
        {
            Rectangle[] drawn = new[] { "SEG|C|60|110", "SEG|C|60|300", "SEG|C" }.Select(seg =>
            {
                Export("SEL|0", "PT|0|0", "PT|100|0", seg);
                _cad.Run("ACKPREVIEW");
                return Extent(Yellow);
            }).ToArray();
            int chord = _cad.Ui(() => Canvas().ClientSize.Height) / 2;
            // A positive radius puts the centre right of the course, here below the chord: the
            // short arc bows up, away from it, and the long one (110 / 60 < pi < 300 / 60) goes round below.
            Assert.True(drawn[0].Top < chord - 40 && drawn[0].Bottom <= chord + 3, "short arc " + drawn[0]);
            Assert.True(drawn[1].Top >= chord - 3 && drawn[1].Bottom > chord + 40, "long arc " + drawn[1]);
            // With no radius the course is the chord.
            Assert.True(drawn[2].Height <= 4, "no radius " + drawn[2]);
        }
    }
}
