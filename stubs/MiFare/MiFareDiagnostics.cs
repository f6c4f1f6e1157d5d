// Stands in for MiFareDiagnostics, the maker's addition to the MiFare PC/SC library: a settable sink to
// which the library writes a line for each thing it does (the callers point it at their own log file).
using System;

namespace MiFare
{
    public static class MiFareDiagnostics
    {
        public static Action<string> Log { get; set; }

        internal static void Write(string line)
        {
            var log = Log;
            if (log == null)
                return;
            try { log(line); } catch (Exception) { }
        }
    }
}
