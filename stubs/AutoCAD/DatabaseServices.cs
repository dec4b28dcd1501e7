// Stand-in of AutoCAD's .NET API, namespace Autodesk.AutoCAD.DatabaseServices: the values passed
// between LISP and the plug-in. Not AutoCAD's code.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct TypedValue
    {
        public TypedValue(int typeCode, object value)
        {
            TypeCode = typeCode;
            Value = value;
        }

        internal int TypeCode { get; }

        public object Value { get; }
    }

    public class ResultBuffer
    {
        private readonly TypedValue[] _values;

        public ResultBuffer(params TypedValue[] values) { _values = values; }

        public TypedValue[] AsArray() { return (TypedValue[])_values.Clone(); }
    }
}
