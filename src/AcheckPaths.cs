/*
 * Builds per-process file names in the temp directory so that AutoCAD sessions running side by
 * side use separate files. Each name carries the process id, e.g. id 4120 gives
 * acheck_cmd_4120.txt and acheck_palette_4120.log.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using System.Diagnostics;
using System.IO;

namespace AcheckPalette
{
    public static class AcheckPaths
    {
        private static string T(string stem)
        {
            return Path.Combine(Path.GetTempPath(),
                "acheck_" + stem + Suffix + ".txt");
        }

        public static string Cmd     { get { return T("cmd"); } }
        public static string Report  { get { return T("report"); } }
        public static string Preview { get { return T("preview"); } }
        public static string Pick    { get { return T("pick"); } }
        public static string Log     { get { return Path.Combine(
                                       Path.GetTempPath(),
                                       "acheck_palette" + Suffix + ".log"); } }

        /// <summary>Directory to watch, as a full path.</summary>
        public static string Dir { get { return Path.GetTempPath(); } }

        /// <summary>
        /// Hands the process id to AutoLISP as a text string, the same digits Suffix uses; the
        /// arguments are ignored.
        /// </summary>
        [LispFunction("ackpid")]
        public static ResultBuffer AckPid(ResultBuffer args)
        {
            return new ResultBuffer(new TypedValue(
                (int)LispDataType.Text,
                Process.GetCurrentProcess().Id.ToString()));
        }

        /// <summary>
        /// Computed once, when the class is first used.
        /// </summary>
        public static string Suffix { get; } =
            "_" + Process.GetCurrentProcess().Id.ToString();
    }
}
