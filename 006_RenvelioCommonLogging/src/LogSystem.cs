using System;
using System.Diagnostics;

namespace Renvelio.Common.Logging
{
    /// <summary>
    /// The system log: writes to the trace source named LogSystem, so the host's config decides
    /// where the lines go and from which level.
    /// </summary>
    public class LogSystem
    {
        private static readonly TraceSource SOURCE = new TraceSource("LogSystem");

        public static void Debug(string message)
        {
            SOURCE.TraceEvent(TraceEventType.Verbose, 0, message);
        }

        public static void Warn(string message)
        {
            SOURCE.TraceEvent(TraceEventType.Warning, 0, message);
        }

        public static void Warn(Exception ex)
        {
            Warn(ex.ToString());
        }

        public static void Error(Exception ex)
        {
            SOURCE.TraceEvent(TraceEventType.Error, 0, ex.ToString());
        }
    }
}
