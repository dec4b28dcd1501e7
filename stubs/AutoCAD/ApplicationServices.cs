// Stand-in of AutoCAD's .NET API: the active document and its command-line editor. Not AutoCAD's
// code; the host program (Host.cs) makes the document and shows what the editor writes.
using System;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class Document
    {
        internal Document(string name)
        {
            Name = name;
            Editor = new Editor();
        }

        /// <summary>The drawing's full path, or a bare name for a drawing never saved.</summary>
        public string Name { get; }

        public Editor Editor { get; }
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; internal set; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public class Editor
    {
        internal static event Action<string> Written;

        /// <summary>Writes to the command line's history and to standard output.</summary>
        public void WriteMessage(string message)
        {
            Console.Write(message);
            Written?.Invoke(message);
        }
    }
}
