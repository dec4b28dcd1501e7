/*
 * Draws a parcel boundary from a PreviewData as lines and arcs on a black control, with wheel zoom
 * about the cursor, left-drag pan, click-to-pick a segment and a rotated description label.
 * Drawing and hit-testing share one world-to-screen mapping: a fit scale from the point extents,
 * times the zoom factor _zf, centred on world point (_zcx, _zcy). SetData sets the extents; the
 * mouse and key handlers only change _zf, the centre or _txf and then repaint. A pick sets the
 * data's Sel, writes the index to a file and raises SegmentPicked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace AcheckPalette
{
    /// <summary>Vector canvas — wheel zoom, drag pan, double-click / F to fit, +/- text size.</summary>
    public class PreviewCanvas : Control
    {
        /// <summary>
        /// Normal segments are drawn 1 px in ParcelColor, the selected segment 3 px in SelColor,
        /// and the closing line dashed in MisColor.
        /// </summary>
        static readonly Color ParcelColor = Color.FromArgb(0, 255, 255);
        static readonly Color MisColor    = Color.FromArgb(255, 60, 60);
        static readonly Color SelColor    = Color.FromArgb(255, 255, 0);
        static readonly Color LabelColor  = Color.White;

        /// <summary>
        /// The extents are the bounding box of _d.Pts in world units, and (_zcx, _zcy) is the world
        /// point drawn at the client centre.
        /// </summary>
        PreviewData _d;
        double _minx, _miny, _maxx, _maxy;
        double _zf = 1.0, _zcx, _zcy;
        double _txf = 1.0;                     // text size multiplier (+/- keys)
        /// <summary>
        /// _moved turns true once the cursor leaves a 2-pixel box around _down, so a press and
        /// release without that counts as a pick rather than a pan.
        /// </summary>
        bool _dragging;
        bool _moved;
        Point _last;
        Point _down;
        public event Action<int> SegmentPicked;

        public PreviewCanvas()
        {
            // Double buffering with user paint avoids flicker; ResizeRedraw is needed because the
            // scale depends on the client size.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Black;
            Font = new Font("Consolas", 8f);
        }

        /// <summary>
        /// Extents come from the points only, not from arc bulges. With null or empty data the old
        /// extents and view are kept and only a repaint is requested.
        /// </summary>
        public void SetData(PreviewData d, bool keepView = false)
        {
            _d = d;
            if (d != null && d.HasData)
            {
                _minx = _miny = double.MaxValue;
                _maxx = _maxy = double.MinValue;
                foreach (var p in d.Pts)
                {
                    if (p[0] < _minx) _minx = p[0];
                    if (p[1] < _miny) _miny = p[1];
                    if (p[0] > _maxx) _maxx = p[0];
                    if (p[1] > _maxy) _maxy = p[1];
                }
                // keepView keeps the current pan and zoom only while the new extents still overlap
                // the visible area, so reloaded data is never panned fully off screen.
                if (!keepView || !ViewShows(_minx, _miny, _maxx, _maxy)) ZoomFit();
            }
            Invalidate();
        }

        /// <summary>zf=1, center on extents center.</summary>
        public void ZoomFit()
        {
            // With _zf at 1 the scale is BaseScale, so the extents fill 85% of the tighter client
            // dimension.
            _zf = 1.0;
            _zcx = (_minx + _maxx) / 2.0;
            _zcy = (_miny + _maxy) / 2.0;
            Invalidate();
        }

        bool ViewShows(double minx, double miny, double maxx, double maxy)
        {
            double s = Scale();
            // A zero or tiny scale or a NaN centre means there is no usable view, so SetData falls
            // back to ZoomFit.
            if (s <= 1e-9 || double.IsNaN(_zcx) || double.IsNaN(_zcy)) return false;
            // Half the client size converted to world units; the test is a bounding-box overlap,
            // not full containment.
            double halfW = (ClientSize.Width / 2.0) / s, halfH = (ClientSize.Height / 2.0) / s;
            return maxx >= _zcx - halfW && minx <= _zcx + halfW &&
                   maxy >= _zcy - halfH && miny <= _zcy + halfH;
        }

        double BaseScale()   // fit scale, before zf
        {
            double w = _maxx - _minx, h = _maxy - _miny;
            if (w <= 0) w = 1;
            if (h <= 0) h = 1;
            double cw = Math.Max(1, ClientSize.Width), ch = Math.Max(1, ClientSize.Height);
            // Degenerate widths or heights become 1 to avoid division by zero. Example: 100 by 100
            // extents in a 400 by 300 client give min(3.4, 2.55) = 2.55 pixels per unit.
            return Math.Min(0.85 * cw / w, 0.85 * ch / h);
        }

        double Scale() { return BaseScale() * _zf; }

        /// <summary>
        /// World to screen, with y flipped because screen y grows downward. Example: a 200 by 100
        /// client, scale 2 and centre (50,50) map world (60,40) to (120,70).
        /// </summary>
        PointF T(double wx, double wy, double scale)
        {
            return new PointF(
                (float)(ClientSize.Width / 2.0 + scale * (wx - _zcx)),
                (float)(ClientSize.Height / 2.0 - scale * (wy - _zcy)));
        }

        /// <summary>World-space arc points p->q for a curve with signed radius r.</summary>
        static List<double[]> ArcWorldPts(double[] p, double[] q, double rSigned, double arcLen)
        {
            var outPts = new List<double[]> { p };
            double R = Math.Abs(rSigned);
            double dx = q[0] - p[0], dy = q[1] - p[1];
            double chord = Math.Sqrt(dx * dx + dy * dy);
            // A zero-length chord, or a radius too small to span the chord, gives a straight line
            // from p to q.
            if (chord <= 0 || R < chord / 2) { outPts.Add(q); return outPts; }
            double mx = (p[0] + q[0]) / 2, my = (p[1] + q[1]) / 2;
            // h is the distance from the chord midpoint to the circle centre; the sign of rSigned
            // picks which side of the chord the centre lies on.
            double h = Math.Sqrt(R * R - (chord / 2) * (chord / 2));
            double nx = dy / chord, ny = -dx / chord;   // chord normal
            if (rSigned < 0) { nx = -nx; ny = -ny; }    // center on the other side
            double cxw = mx + h * nx, cyw = my + h * ny;
            double a1 = Math.Atan2(p[1] - cyw, p[0] - cxw);
            double a2 = Math.Atan2(q[1] - cyw, q[0] - cxw);
            // The sweep is first normalised into [-pi, pi], the shorter arc.
            double sweep = a2 - a1;
            while (sweep > Math.PI) sweep -= 2 * Math.PI;
            while (sweep < -Math.PI) sweep += 2 * Math.PI;
            double theta = R > 1e-9 ? Math.Abs(arcLen) / R : 0;
            // An arc length longer than a half circle means the long way round, so the sweep is
            // swapped to its complement in the other direction. Example from the demo: p=(100,0),
            // q=(100,100), R=70 gives h about 49, centre about (149,50) and a sweep of about -91
            // degrees. theta = 78.5/70 is about 1.12, so the short arc is kept and bulges to x
            // about 79.
            if (theta > Math.PI) sweep = sweep > 0 ? sweep - 2 * Math.PI : sweep + 2 * Math.PI;
            // At least 18 steps, and about 24 per half turn; p is already in the list, so the loop
            // adds only the n points after it, ending on q.
            int n = Math.Max(18, (int)(24 * Math.Abs(sweep) / Math.PI));
            for (int s = 0; s < n; s++)
            {
                double ang = a1 + sweep * ((s + 1.0) / n);
                outPts.Add(new[] { cxw + R * Math.Cos(ang), cyw + R * Math.Sin(ang) });
            }
            return outPts;
        }

        /// <summary>
        /// Course i belongs to the edge from Pts[i] to Pts[i+1].
        /// </summary>
        List<double[]> SegWorld(int i)
        {
            double[] p = _d.Pts[i], q = _d.Pts[i + 1];
            var c = _d.Crs[i];
            return c.IsArc ? ArcWorldPts(p, q, c.RSigned, c.ArcLen) : new List<double[]> { p, q };
        }

        PointF[] ToScreen(List<double[]> world, double scale)
        {
            var pts = new PointF[world.Count];
            for (int i = 0; i < world.Count; i++) pts[i] = T(world[i][0], world[i][1], scale);
            return pts;
        }

        /// <summary>
        /// A failure while painting is shown as an orange message in the control and is not
        /// rethrown out of the paint handler.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            try
            {
                PaintCore(e);
            }
            catch (Exception x)
            {
                try
                {
                    e.Graphics.Clear(Color.Black);
                    TextRenderer.DrawText(e.Graphics, "paint error: " + x.Message, Font, ClientRectangle,
                        Color.OrangeRed, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
                catch { }
            }
        }

        void PaintCore(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.Black);
            if (_d == null || !_d.HasData)
            {
                TextRenderer.DrawText(g, "No parcel loaded.\nRun  ACK , then  ACKPAL\n\nor try  ACKPREVIEWDEMO", Font,
                    ClientRectangle, Color.Gray, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }
            double scale = Scale();
            // Taking the smaller count keeps SegWorld inside both lists when the file has more
            // points than courses or the reverse.
            int segs = Math.Min(_d.Crs.Count, _d.Pts.Count - 1);
            using (var pen = new Pen(ParcelColor, 1f))
            using (var selPen = new Pen(SelColor, 3f))
            using (var dash = new Pen(MisColor, 1f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
            {
                for (int i = 0; i < segs; i++)
                {
                    var p = i == _d.Sel ? selPen : pen;
                    var pts = ToScreen(SegWorld(i), scale);
                    if (pts.Length >= 2) g.DrawLines(p, pts);
                }
                // The dashed line joins the last point back to the first. In the demo they
                // coincide, so it has zero length.
                var last = _d.Pts[_d.Pts.Count - 1];
                var first = _d.Pts[0];
                g.DrawLine(dash, T(last[0], last[1], scale), T(first[0], first[1], scale));
            }
            DrawLabel(g, scale);
            // The status line shows the zoom factor and the world units per pixel, 1/scale.
            TextRenderer.DrawText(g, $"zoom {_zf:0.00}x   1px~{(scale>0?1/scale:0):0.###}u", Font,
                new Point(4, 4), Color.DimGray, TextFormatFlags.Default);
        }

        void DrawLabel(Graphics g, double scale)
        {
            if (string.IsNullOrEmpty(_d.Desc)) return;

            // Font size relative to canvas height + zoom + text multiplier.
            double fontPx = ClientSize.Height * 0.05 * _zf * _txf;
            // The label grows with both zoom and _txf. Example: a 300 px tall client at zoom 1
            // gives 15 px. Below 4 px the label is skipped.
            if (fontPx < 4) return;

            // (a) Boundary polygon in screen px.
            var poly = new List<double[]>(_d.Pts.Count);
            foreach (var p in _d.Pts) { var sc = T(p[0], p[1], scale); poly.Add(new double[] { sc.X, sc.Y }); }
            int n = poly.Count;

            // (b) Longest edge direction.
            double bestLen = -1, ux = 1, uy = 0;
            // The wrap-around index includes the closing edge; zero-length edges, such as a
            // repeated closing point, are skipped by the len test.
            for (int i = 0; i < n; i++)
            {
                var aa = poly[i]; var bb = poly[(i + 1) % n];
                double dx = bb[0] - aa[0], dy = bb[1] - aa[1];
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len > bestLen && len > 1e-9) { bestLen = len; ux = dx / len; uy = dy / len; }
            }
            // The direction is flipped to point rightward, so the angle stays within plus or minus
            // 90 degrees and the text is never upside down.
            if (ux < 0) { ux = -ux; uy = -uy; }

            // (c) Project ALL vertices onto le = (ux,uy), lp = (-uy,ux) to get axis ranges.
            double minPl = double.MaxValue, maxPl = double.MinValue;
            double minPp = double.MaxValue, maxPp = double.MinValue;
            foreach (var c in poly)
            {
                // pl is the coordinate along the edge direction and pp the coordinate across it;
                // together they give the polygon's bounding box in a frame rotated to that edge.
                double pl = c[0] * ux + c[1] * uy;
                double pp = c[0] * (-uy) + c[1] * ux;
                if (pl < minPl) minPl = pl;
                if (pl > maxPl) maxPl = pl;
                if (pp < minPp) minPp = pp;
                if (pp > maxPp) maxPp = pp;
            }

            // (d) Midpoint of the range along both axes.
            double coreL = (minPl + maxPl) / 2;
            double centSq = (minPp + maxPp) / 2;

            // (e) Back to screen pixel coords.
            double textX = coreL * ux + centSq * (-uy);
            double textY = coreL * uy + centSq * ux;
            // Atan2 in screen coordinates with y down gives a clockwise angle, which matches
            // RotateTransform on the unflipped Graphics.
            double angleDeg = Math.Atan2(uy, ux) * 180.0 / Math.PI;

            // (f) Draw centered at origin, rotated into place.
            using (var f = new Font(Font.FontFamily, (float)fontPx, GraphicsUnit.Pixel))
            using (var brush = new SolidBrush(LabelColor))
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                // Save and Restore keep the translate and rotate from affecting any later drawing.
                var state = g.Save();
                g.TranslateTransform((float)textX, (float)textY);
                g.RotateTransform((float)angleDeg);
                g.DrawString(_d.Desc, f, brush, 0, 0, sf);
                g.Restore(state);
            }
        }

        void Pick(Point at)
        {
            if (_d == null || !_d.HasData) return;
            double scale = Scale();
            int segs = Math.Min(_d.Crs.Count, _d.Pts.Count - 1);
            int best = -1;
            // Only segments within 8 screen pixels of the click are candidates, so a click in
            // empty space leaves the selection as it is.
            double bestD = 8.0;
            for (int i = 0; i < segs; i++)
            {
                // Hit-testing uses the same tessellated screen points as drawing, so arcs are
                // picked along their curve.
                var pts = ToScreen(SegWorld(i), scale);
                for (int s = 0; s + 1 < pts.Length; s++)
                {
                    double d = DistToSeg(at.X, at.Y, pts[s].X, pts[s].Y, pts[s + 1].X, pts[s + 1].Y);
                    if (d < bestD) { bestD = d; best = i; }
                }
            }
            if (best >= 0)
            {
                _d.Sel = best;
                // A failed write of the pick file is ignored; the in-memory selection and event
                // still go ahead.
                try { System.IO.File.WriteAllText(AcheckPaths.Pick, best.ToString()); } catch { }
                Invalidate();
                SegmentPicked?.Invoke(best);
            }
        }

        static double DistToSeg(double px, double py, double ax, double ay, double bx, double by)
        {
            double dx = bx - ax, dy = by - ay;
            double len2 = dx * dx + dy * dy;
            // t is the projection of the point onto the segment, clamped to [0,1] so the nearest
            // point stays on the segment; a zero-length segment measures to its start.
            double t = len2 > 0 ? ((px - ax) * dx + (py - ay) * dy) / len2 : 0;
            if (t < 0) t = 0;
            if (t > 1) t = 1;
            double x = ax + t * dx, y = ay + t * dy;
            return Math.Sqrt((px - x) * (px - x) + (py - y) * (py - y));
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left)
            {
                _dragging = true;
                _moved = false;
                _last = e.Location;
                _down = e.Location;
                Cursor = Cursors.SizeAll;
                Focus();
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!_dragging) return;
            if (Math.Abs(e.X - _down.X) > 2 || Math.Abs(e.Y - _down.Y) > 2) _moved = true;
            double scale = Scale();
            if (scale <= 1e-9) return;
            double wdx = (e.X - _last.X) / scale;
            double wdy = (e.Y - _last.Y) / scale;
            // The pixel delta is divided by the scale to get world units. x is subtracted and y
            // added because screen y is flipped, so the content follows the cursor.
            _zcx -= wdx;   // drag pans (world moves with cursor)
            _zcy += wdy;
            _last = e.Location;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Left)
            {
                _dragging = false;
                Cursor = Cursors.Default;
                // A release without movement is treated as a click and tries to pick a segment.
                if (!_moved) Pick(e.Location);
            }
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            ZoomFit();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (_d == null || !_d.HasData) return;
            double scale = Scale();
            if (scale <= 1e-9) return;
            // world point under cursor BEFORE the zoom change
            double wxAt = _zcx + (e.X - ClientSize.Width / 2.0) / scale;
            double wyAt = _zcy - (e.Y - ClientSize.Height / 2.0) / scale;
            // Each wheel notch multiplies or divides the zoom by 1.2, clamped to the range 0.02 to
            // 5000.
            double nzf = _zf * (e.Delta > 0 ? 1.2 : 1 / 1.2);
            if (nzf < 0.02) nzf = 0.02;
            if (nzf > 5000) nzf = 5000;
            _zf = nzf;
            double s2 = Scale();
            // The centre is recomputed with the new scale so that the world point found under the
            // cursor before the zoom stays under it.
            _zcx = wxAt - (e.X - ClientSize.Width / 2.0) / s2;   // keep that point under cursor
            _zcy = wyAt + (e.Y - ClientSize.Height / 2.0) / s2;
            Invalidate();
        }

        // +/- keys change text size, F zooms to fit
        protected override bool IsInputKey(Keys keyData) { return true; }

        /// <summary>
        /// IsInputKey returning true sends every key, including arrows and Tab, to this handler
        /// rather than to dialog navigation.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // The plus, minus and bracket keys on the main keyboard and the keypad scale the label
            // by 1.25 each press; F refits the view.
            if (e.KeyCode == Keys.Add || e.KeyCode == Keys.Oemplus || e.KeyCode == Keys.OemCloseBrackets)
            {
                _txf *= 1.25;
                Invalidate();
            }
            else if (e.KeyCode == Keys.Subtract || e.KeyCode == Keys.OemMinus || e.KeyCode == Keys.OemOpenBrackets)
            {
                _txf /= 1.25;
                Invalidate();
            }
            else if (e.KeyCode == Keys.F)
                ZoomFit();
        }
    }
}
