using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace AcheckPalette
{
    // Editor tab: the area units choice, passed on to the LISP side, and the palette's close action.
    public class EditorControl : UserControl
    {
        private Action _close;

        private readonly ComboBox _units = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 120
        };

        private static void Log(string what, Exception ex)
        {
            try
            {
                File.AppendAllText(AcheckPaths.Log, $"{DateTime.Now:s}  EDITOR {what}: {ex}{Environment.NewLine}");
            }
            catch
            {
            }
        }

        public EditorControl()
        {
            BackColor = SystemColors.Control;

            // The items follow AreaUnits order, so an item's index is its mode.
            _units.Items.AddRange(new object[] { "Metric", "Imperial", "Both" });
            _units.SelectedIndex = (int)UnitsState.Mode;
            _units.SelectedIndexChanged += (s, e) => SetUnits((AreaUnits)_units.SelectedIndex);

            var close = new Button { Text = "Close", AutoSize = true, Margin = new Padding(12, 2, 2, 2) };
            close.Click += (s, e) => _close?.Invoke();

            var row = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                WrapContents = false,
                Padding = new Padding(6)
            };
            row.Controls.Add(new Label { Text = "Area units:", AutoSize = true, Margin = new Padding(4, 7, 2, 0) });
            row.Controls.Add(_units);
            row.Controls.Add(close);
            Controls.Add(row);
        }

        public void SetCloseHandler(Action onClose)
        {
            _close = onClose;
        }

        /// <summary>
        /// Sets the mode for the summaries and writes its code to the command file as "UNITS|code"
        /// for the LISP side.
        /// </summary>
        private static void SetUnits(AreaUnits mode)
        {
            UnitsState.Mode = mode;
            try
            {
                File.WriteAllText(AcheckPaths.Cmd, "UNITS|" + UnitsState.Code(mode) + Environment.NewLine);
            }
            catch (Exception ex)
            {
                Log("WriteCmd", ex);
            }
        }
    }
}
