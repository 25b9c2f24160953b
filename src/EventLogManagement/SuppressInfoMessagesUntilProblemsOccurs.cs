using System;
using System.Diagnostics;

namespace Obrotro.UpdateServices.EventLogManagement
{
    /// <summary>
    /// A throttling behaviour that logs warning and error messages, and doesn't log
    /// informational messages except the first one following a warning or an error message.
    /// </summary>
    public class SuppressInfoMessagesUntilProblemsOccurs : IThrottlingBehaviour
    {
        /// <summary>
        /// This starts false, so informational events before any problem are dropped.
        /// </summary>
        private bool m_HadProblemRecord;

        #region IThrottlingBehaviour Members

        /// <summary>
        /// Implements the information suppression logic until a problem
        /// occurs.
        /// </summary>
        /// <param name="manager">Current event log manager.</param>
        /// <param name="eventGroupId">Id of the event group being processed.</param>
        /// <param name="detectedEvent">Detected event log event instance</param>
        public bool ShouldLogDetectedEvent(IEventLogManager manager, string eventGroupId, EventDetails detectedEvent)
        {
            if (detectedEvent == null)
            {
                throw new ArgumentNullException("detectedEvent");
            }
            if (manager == null)
            {
                throw new ArgumentNullException("manager");
            }

            bool shouldLog = false;

            // Only Warning and Error count as problems. Every other entry type takes the
            // informational path.
            if (detectedEvent.EventType == EventLogEntryType.Warning ||
                detectedEvent.EventType == EventLogEntryType.Error)
            {
                // The next information event should be marked with the problem record.
                m_HadProblemRecord = true;
                shouldLog = true;
            }
            else
            {
                // The current non-problem event is logged if the last seen event contained a problem record.
                if (m_HadProblemRecord)
                {
                    // Only the first non-problem event after one or more problems is logged.
                    // Several warnings in a row still release just one.
                    shouldLog = true;
                }

                // Clear the flag: this event is by definition of type informational.
                m_HadProblemRecord = false;
            }

            return shouldLog;
        }

        #endregion
    }
}
