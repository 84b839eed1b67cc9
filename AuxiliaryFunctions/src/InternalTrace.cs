using System.Diagnostics;
using System.Globalization;

namespace AuxiliaryFunctions
{
    /// <summary>
    /// Diagnostic messages for the developers, written to the trace listeners.
    /// </summary>
    public static class InternalTrace
    {
        public static void WriteLine(string format, params object[] args)
        {
            Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, format, args));
        }
    }
}
