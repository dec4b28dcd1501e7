// Stand-in of AutoCAD itself, the program that loads the plug-in: a main window standing for the
// drawing window, with a command line and its history. It loads the plug-in assembly as NETLOAD
// does, runs its [CommandMethod] commands and [LispFunction] functions, and does nothing more.
//
//   acad PLUGIN.dll [--dwg PATH] [COMMAND ...]
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace AutoCADStandIn
{
    public class Host : Form
    {
        internal static Host Current { get; private set; }

        private readonly Dictionary<string, MethodInfo> _commands =
            new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, MethodInfo> _lisp =
            new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);

        private readonly TextBox _history = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(33, 40, 48),
            ForeColor = Color.White,
            Font = new Font(FontFamily.GenericMonospace, 9f)
        };

        private readonly TextBox _line = new TextBox { Dock = DockStyle.Fill };

        /// <summary>
        /// Opens the drawing dwg (a full path; null for a new, unsaved Drawing1.dwg) and registers
        /// the commands and LISP functions of the plug-in.
        /// </summary>
        public Host(Assembly plugin, string dwg)
        {
            Current = this;
            var document = new Document(dwg ?? "Drawing1.dwg");
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = document;
            Text = "AutoCAD stand-in - " + Path.GetFileName(document.Name);
            Size = new Size(900, 560);

            foreach (Type type in plugin.GetTypes())
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance))
                {
                    var command = method.GetCustomAttribute<CommandMethodAttribute>();
                    if (command != null)
                        _commands[command.GlobalName] = method;
                    var lisp = method.GetCustomAttribute<LispFunctionAttribute>();
                    if (lisp != null)
                        _lisp[lisp.GlobalName] = method;
                }
            }

            var prompt = new Panel { Dock = DockStyle.Bottom, Height = 24 };
            prompt.Controls.Add(_line);
            prompt.Controls.Add(new Label { Text = "Command:", Dock = DockStyle.Left, Width = 72, TextAlign = ContentAlignment.MiddleLeft });
            Controls.Add(_history);
            Controls.Add(prompt);
            _line.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Enter)
                    return;
                e.SuppressKeyPress = true;
                string line = _line.Text;
                _line.Clear();
                Run(line);
            };
            Shown += (s, e) => _line.Focus();
            Editor.Written += Append;
        }

        /// <summary>Runs one line of the command line: a command name, or (function "arg" ...).</summary>
        public void Run(string line)
        {
            line = line.Trim();
            if (line.Length == 0)
                return;
            Append("\nCommand: " + line);
            try
            {
                MethodInfo command;
                if (line.StartsWith("("))
                    RunLisp(line);
                else if (_commands.TryGetValue(line, out command))
                    Call(command, new object[0]);
                else
                    Append("\nUnknown command \"" + line.ToUpperInvariant() + "\".");
            }
            catch (TargetInvocationException ex)
            {
                Append("\n; error: " + ex.InnerException.Message);
            }
        }

        private void RunLisp(string line)
        {
            Match call = Regex.Match(line, @"^\(\s*([^\s()""]+)(.*)\)$");
            MethodInfo function;
            if (!call.Success || !_lisp.TryGetValue(call.Groups[1].Value, out function))
            {
                Append("\n; error: no function definition: " + (call.Success ? call.Groups[1].Value.ToUpperInvariant() : line));
                return;
            }
            // Every argument, quoted or bare, reaches the function as Text, with quotes removed
            // and escapes undone. AutoCAD instead passes numbers, symbols and lists with their own
            // types, so (f 1) gives the string "1" here.
            TypedValue[] args = Regex.Matches(call.Groups[2].Value, @"""((?:[^""\\]|\\.)*)""|[^\s""]+")
                .Cast<Match>()
                .Select(a => new TypedValue((int)LispDataType.Text,
                    a.Groups[1].Success ? Regex.Unescape(a.Groups[1].Value) : a.Value))
                .ToArray();
            var result = (ResultBuffer)Call(function, new object[] { new ResultBuffer(args) });
            Append("\n" + Show(result));
        }

        /// <summary>An instance method gets a new instance of its class, as AutoCAD's loader does.</summary>
        private static object Call(MethodInfo method, object[] args)
        {
            // A new instance is made for every call. AutoCAD instead makes one instance per
            // document and reuses it for later calls in that document.
            object target = method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType);
            return method.Invoke(target, args);
        }

        private static string Show(ResultBuffer result)
        {
            if (result == null)
                return "nil";
            // Only the first value is shown; AutoCAD returns a buffer of several values to LISP as
            // a list.
            TypedValue value = result.AsArray()[0];
            return value.TypeCode == (int)LispDataType.T_atom ? "T" : "\"" + value.Value + "\"";
        }

        private void Append(string text)
        {
            _history.AppendText(text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine));
        }

        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: acad PLUGIN.dll [--dwg PATH] [COMMAND ...]");
                return 2;
            }
            string dwg = null;
            var startup = new List<string>();
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "--dwg" && i + 1 < args.Length)
                    dwg = Path.GetFullPath(args[++i]);
                else
                    startup.Add(args[i]);
            }
            var host = new Host(Assembly.LoadFrom(args[0]), dwg);
            host.Shown += (s, e) => startup.ForEach(host.Run);
            Application.Run(host);
            return 0;
        }
    }
}
