// Stand-in of AutoCAD's .NET API, namespace Autodesk.AutoCAD.Windows: a palette set is a tool
// window owned by the host's main window, one tab per added control. Not AutoCAD's code.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum PaletteSetStyles
    {
        ShowPropertiesMenu = 1,
        ShowAutoHideButton = 2,
        ShowCloseButton = 4,
        Snappable = 8,
    }

    [Flags]
    public enum DockSides
    {
        None = 0,
        Left = 1,
        Right = 2,
    }

    public class PaletteSet
    {
        private readonly Form _form;
        private readonly TabControl _tabs = new TabControl { Dock = DockStyle.Fill };

        public PaletteSet(string name, Guid toolId)
        {
            _form = new Form
            {
                Text = name,
                FormBorderStyle = FormBorderStyle.SizableToolWindow,
                ShowInTaskbar = false
            };
            _form.Controls.Add(_tabs);
            // The close box hides the palette set; it lives as long as the session.
            _form.FormClosing += (s, e) =>
            {
                if (e.CloseReason != CloseReason.UserClosing)
                    return;
                e.Cancel = true;
                _form.Hide();
            };
        }

        public PaletteSetStyles Style { get; set; }

        public DockSides DockEnabled { get; set; }

        public Size MinimumSize
        {
            get { return _form.MinimumSize; }
            set { _form.MinimumSize = value; }
        }

        public bool Visible
        {
            get { return _form.Visible; }
            set
            {
                if (!value)
                    _form.Hide();
                else if (!_form.Visible)
                {
                    _form.Owner = AutoCADStandIn.Host.Current;
                    _form.Show();
                }
            }
        }

        public void Add(string name, Control control)
        {
            var page = new TabPage(name);
            page.Controls.Add(control);
            _tabs.TabPages.Add(page);
        }
    }
}
