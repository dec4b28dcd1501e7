// Stand-in of AutoCAD's .NET API, namespace Autodesk.AutoCAD.Runtime: only the members the
// plug-in uses. Not AutoCAD's code; the host program (Host.cs) reads these attributes.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>Marks a static method as a command typed on the command line.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }

        internal string GlobalName { get; }
    }

    /// <summary>Marks a method taking and returning a ResultBuffer as a LISP function.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class LispFunctionAttribute : Attribute
    {
        public LispFunctionAttribute(string globalName) { GlobalName = globalName; }

        internal string GlobalName { get; }
    }

    public enum LispDataType
    {
        Text,
        T_atom,
    }
}
