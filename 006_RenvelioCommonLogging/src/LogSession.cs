using System.Diagnostics;

namespace Renvelio.Common.Logging
{
    /// <summary>
    /// The session log: writes to the trace source named LogSession.
    /// </summary>
    public class LogSession
    {
        private static readonly TraceSource SOURCE = new TraceSource("LogSession");

        public static void Info(string message)
        {
            SOURCE.TraceEvent(TraceEventType.Information, 0, message);
        }
    }
}
