using System;
using System.Diagnostics;
using System.Security.Permissions;
using System.Globalization;

namespace Obrotro.UpdateServices.EventLogManagement
{
    /// <summary>
    /// NTEventLog - Event Log implementation
    /// </summary>
    public class NTEventLog : EventLog, INtEventLog
    {
        // Singleton instance
        private static readonly NTEventLog Instance = new NTEventLog();

        /// <summary>
        /// LogError - Track error into event log
        /// </summary>
        public static void LogError(Enum id, params object[] args)
        {
            // Convert.ToInt64 takes the enum's underlying numeric value, so any enum type can
            // serve as an event id. The invariant culture keeps the result independent of the
            // thread culture.
            Instance.WriteEvent(Convert.ToInt64(id, CultureInfo.InvariantCulture), args, EventLogEntryType.Error);
        }

        /// <summary>
        /// LogWarning - Track warning into event log
        /// </summary>
        public static void LogWarning(Enum id, params object[] args)
        {
            Instance.WriteEvent(Convert.ToInt64(id, CultureInfo.InvariantCulture), args, EventLogEntryType.Warning);
        }

        /// <summary>
        /// LogInfo - Track information into event log
        /// </summary>
        public static void LogInfo(Enum id, params object[] args)
        {
            Instance.WriteEvent(Convert.ToInt64(id, CultureInfo.InvariantCulture), args, EventLogEntryType.Information);
        }

        /// <summary>
        /// LogEvent (from INtEventLog)
        /// </summary>
        public void LogEvent(EventLogEntryType type, long id, params object[] args)
        {
            // Log event
            WriteEvent(id, args, type);
        }

        /// <summary>
        /// RegisterEventSource
        /// </summary>
        public static void RegisterEventSource(string eventLogSource)
        {
            EventLogManagement.Log.TraceMsg("RegisterEventSource: eventLogSource = {0}", eventLogSource);
            // Null and empty sources are both rejected before assignment, and both raise
            // ArgumentNullException.
            if (String.IsNullOrEmpty(eventLogSource))
            {
                throw new ArgumentNullException("eventLogSource");
            }
            // This sets Source on the shared singleton, so it applies to every later LogError,
            // LogWarning and LogInfo call in the process.
            Instance.Source = eventLogSource;
        }

        /// <summary>
        /// Common write event helper - to log event by ID and event type
        /// </summary>
        private void WriteEvent(long eventId, object[] args, EventLogEntryType type)
        {
            // Any failure while writing is traced and swallowed, so logging never throws back into
            // the caller.
            try
            {
                // OR the correct flag
                long id = eventId;
                // MMC expects the severity bits to be set, while other tools look for the 
                // type bits to be set.
                // so set both. 
                switch (type)
                {
                    case EventLogEntryType.Warning:
                        id |= 0x80000000L; // Adding the warning severity to the two high bits
                        break;
                    case EventLogEntryType.Information:
                        id |= 0x40000000L; // Adding the information severity to the two high bits
                        break;
                    case EventLogEntryType.Error:
                        // Error sets both high bits, the union of the warning and information
                        // masks. For example, id 0x1234 becomes 0xC0001234.
                        id |= 0xC0000000L;  // Adding the error severity to the two high bits
                        break;
                    // Other entry types, such as the audit types, keep the id unchanged.
                    default:
                        break;
                }
                // The category is always 0. The severity-tagged id is what identifies the message.
                EventInstance ev = new EventInstance(id, 0);
                ev.EntryType = type;
                base.WriteEvent(ev, args);
            }
            catch (Exception ex)
            {
                EventLogManagement.Log.TraceMsg("An error has occured while tracing error to event log. Original event id {0}, EventLog type {1}, Exception: \n{2}", eventId, type.ToString(), ex);
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        internal NTEventLog(string eventSource)
        {
            EventLogManagement.Log.TraceMsg("RegisterEventSource: eventLogSource = {0}", eventSource);
            if (String.IsNullOrEmpty(eventSource))
            {
                throw new ArgumentNullException("eventSource", "event source cannot be null or empty");
            }
            Source = eventSource;
        }

        /// <summary>
        /// Private constructor to enforce singleton 
        /// </summary>
        private NTEventLog()
        {
        }
    }
}
