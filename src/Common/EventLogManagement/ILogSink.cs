using static Obrotro.Xaxd.Cdf.Net.Trace;

namespace Obrotro.UpdateServices.EventLogManagement
{
    /// <summary>
    /// A caller's sink for log messages (Log.FixedLogSink).
    /// </summary>
    public interface ILogSink
    {
        /// <summary>
        /// An informational message.
        /// </summary>
        void TraceMsg(string message, LogSourceModule source);

        /// <summary>
        /// A message of another level.
        /// </summary>
        void TraceMsg(SeverityLevel level, string message, LogSourceModule source);

        /// <summary>
        /// An error message.
        /// </summary>
        void TraceErr(string message, LogSourceModule source);

        /// <summary>
        /// A detailed entry or exit message.
        /// </summary>
        void TraceEntryExit(string message, LogSourceModule source);

        /// <summary>
        /// An entry or exit message of another level.
        /// </summary>
        void TraceEntryExit(SeverityLevel level, string message, LogSourceModule source);
    }
}
