using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AcheckPalette;
using AutoCADStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AcheckPalette.Tests
{
    [CollectionDefinition("cad")]
    public class CadCollection : ICollectionFixture<Cad>
    {
    }

    /// <summary>
    /// The host program with the plug-in loaded, its main window running on a UI thread of its own,
    /// and the drawing Site.dwg open in a folder of this test run.
    /// </summary>
    public sealed class Cad : IDisposable
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "acheck-tests" + AcheckPaths.Suffix);
        public static readonly string Dwg = Path.Combine(Root, "Job", "Drawings", "Site.dwg");
        private Host _host;

        public Cad()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Dwg));
            var ready = new ManualResetEventSlim();
            Exception failed = null;
            var ui = new Thread(() =>
            {
                try
                {
                    _host = new Host(typeof(AcPalette).Assembly, Dwg);
                    _host.Shown += (s, e) => ready.Set();
                    Application.Run(_host);
                }
                catch (Exception ex)
                {
                    failed = ex;
                }
                ready.Set();
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(ready.Wait(30000) && failed == null, "the host window did not show: " + failed);
        }

        public T Ui<T>(Func<T> f)
        {
            return (T)_host.Invoke(f);
        }

        public void Ui(Action f)
        {
            _host.Invoke(f);
        }

        /// <summary>Types a line on the command line; returns what it added to the history.</summary>
        public string Run(string line)
        {
            return Ui(() =>
            {
                TextBox history = All<TextBox>(_host).First(t => t.Multiline);
                int from = history.TextLength;
                _host.Run(line);
                return history.Text.Substring(from);
            });
        }

        /// <summary>The palette window titled title, as the host shows it.</summary>
        public Form Palette(string title)
        {
            return Ui(() => _host.OwnedForms.FirstOrDefault(f => f.Text == title));
        }

        public static IEnumerable<T> All<T>(Control root) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T t)
                    yield return t;
                foreach (T inner in All<T>(c))
                    yield return inner;
            }
        }

        /// <summary>Hands the control an input event, as WinForms does for the user's mouse or keys.</summary>
        public void Input(Control c, string handler, EventArgs e)
        {
            Ui(() => c.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { e.GetType() }, null).Invoke(c, new object[] { e }));
        }

        public Bitmap Snap(Control c)
        {
            return Ui(() =>
            {
                var b = new Bitmap(c.ClientSize.Width, c.ClientSize.Height);
                c.DrawToBitmap(b, new Rectangle(Point.Empty, b.Size));
                return b;
            });
        }

        /// <summary>The bounding box of the pixels that match, empty when none do.</summary>
        public static Rectangle Extent(Bitmap b, Func<Color, bool> match)
        {
            int left = int.MaxValue, top = int.MaxValue, right = -1, bottom = -1;
            for (int y = 0; y < b.Height; y++)
            {
                for (int x = 0; x < b.Width; x++)
                {
                    if (!match(b.GetPixel(x, y)))
                        continue;
                    left = Math.Min(left, x);
                    top = Math.Min(top, y);
                    right = Math.Max(right, x);
                    bottom = Math.Max(bottom, y);
                }
            }
            return right < 0 ? Rectangle.Empty : Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
        }

        /// <summary>Saves the lines as a writer that flushes the first half, then the rest 200 ms later.</summary>
        public static void SaveInTwoWrites(string path, string[] lines)
        {
            using (var w = new StreamWriter(path))
            {
                w.Write(string.Join("\n", lines.Take(lines.Length / 2)) + "\n");
                w.Flush();
                Thread.Sleep(200);
                w.Write(string.Join("\n", lines.Skip(lines.Length / 2)) + "\n");
            }
        }

        public static void Until(Func<bool> done, string what)
        {
            for (int i = 0; i < 100 && !done(); i++)
                Thread.Sleep(50);
            Assert.True(done(), what);
        }

        public void Dispose()
        {
            try { _host.Invoke(new Action(Application.ExitThread)); } catch { }
            try { Directory.Delete(Root, true); } catch { }
            foreach (string f in new[] { AcheckPaths.Preview, AcheckPaths.Report, AcheckPaths.Pick, AcheckPaths.Cmd, AcheckPaths.Log })
                File.Delete(f);
        }
    }
}
