/*
 * Holds one parcel preview: boundary points, one course per edge telling whether it is straight or
 * an arc, a description, a misclosure value and a selected edge. Load parses a pipe-separated text
 * file line by line, where the first field names the record; Demo builds a fixed square with one
 * arc. PreviewCanvas reads Pts and Crs and writes Sel when a segment is picked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace AcheckPalette
{
    /// <summary>
    /// For an arc, RSigned's sign chooses which side of the chord the centre lies on, and ArcLen
    /// decides whether the short or the long arc is drawn.
    /// </summary>
    public class Course
    {
        public bool IsArc;
        public double RSigned;
        public double ArcLen;
    }

    public class PreviewData
    {
        public readonly List<double[]> Pts = new List<double[]>();
        public readonly List<Course> Crs = new List<Course>();
        public string Desc = "";
        public double Mis;
        /// <summary>
        /// -1 means no edge is selected.
        /// </summary>
        public int Sel = -1;

        /// <summary>
        /// At least two points are needed for one edge; drawing and picking do nothing below that.
        /// </summary>
        public bool HasData { get { return Pts.Count >= 2; } }

        public static string TempPath { get { return AcheckPaths.Preview; } }

        static double D(string s)
        {
            // The invariant culture makes '.' the decimal separator whatever the machine locale;
            // bad text throws FormatException and ends the load.
            return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        public static PreviewData LoadFromTempFile()
        {
            return Load(TempPath);
        }

        public static PreviewData Load(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("No preview export found. Run ACK, then ACKPAL.", path);
            var data = new PreviewData();
            // Blank lines and lines with an unknown first field are skipped, and records with too
            // few fields are ignored.
            foreach (var raw in File.ReadAllLines(path))
            {
                var ln = raw.Trim();
                if (ln.Length == 0) continue;
                var f = ln.Split('|');
                switch (f[0])
                {
                    case "DESC": data.Desc = f.Length > 1 ? f[1] : ""; break;
                    case "MIS": if (f.Length > 1) data.Mis = D(f[1]); break;
                    case "SEL": if (f.Length > 1) data.Sel = int.Parse(f[1], CultureInfo.InvariantCulture); break;
                    case "PT":
                        if (f.Length > 2) data.Pts.Add(new[] { D(f[1]), D(f[2]) });
                        break;
                    // A C record with radius and length becomes a drawn arc; a bare C is an arc
                    // with radius 0, which ArcWorldPts draws as a straight chord; any other marker
                    // is a straight edge.
                    case "SEG":
                        if (f.Length > 3 && f[1] == "C")
                            data.Crs.Add(new Course { IsArc = true, RSigned = D(f[2]), ArcLen = D(f[3]) });
                        else if (f.Length > 1 && f[1] == "C")
                            data.Crs.Add(new Course { IsArc = true });   // no radius: drawn as chord
                        else
                            data.Crs.Add(new Course { IsArc = false });
                        break;
                }
            }
            return data;
        }

        public static PreviewData Demo()
        {
            // Five points with the last repeating the first close the square, and the four courses
            // give one per edge, so edge 1, from (100,0) to (100,100), is the selected arc.
            var d = new PreviewData { Desc = "DEMO", Mis = 0.0, Sel = 1 };
            d.Pts.Add(new[] { 0.0, 0.0 });
            d.Pts.Add(new[] { 100.0, 0.0 });
            d.Pts.Add(new[] { 100.0, 100.0 });
            d.Pts.Add(new[] { 0.0, 100.0 });
            d.Pts.Add(new[] { 0.0, 0.0 });
            d.Crs.Add(new Course { IsArc = false });
            d.Crs.Add(new Course { IsArc = true, RSigned = 70.0, ArcLen = 78.5 });
            d.Crs.Add(new Course { IsArc = false });
            d.Crs.Add(new Course { IsArc = false });
            return d;
        }
    }
}
