using System;

namespace Obrotro.UpdateServices.EventLogManagement
{
    /// <summary>
    /// A throttling behaviour that suppresses the first N events and logs 
    /// the events that follow them, or all events once the suppression time span
    /// has elapsed since the first event. This keeps the log files from being
    /// cluttered with too much information.
    /// </summary>
    public class SuppressFirstNEvents : IThrottlingBehaviour
    {
        /// <summary>
        /// This is null until the first event arrives, and it marks the start of the suppression
        /// window.
        /// </summary>
        private DateTime? m_FirstEventLogTime;
        private readonly TimeSpan m_SuppressionTimeSpan;
        private readonly int m_EventCap;
        private int m_SuppressedEventCount;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="n">Number of events to suppress.</param>
        public SuppressFirstNEvents(int n)
            : this(n, TimeSpan.MaxValue)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="n">Number of events to suppress.</param>
        /// <param name="suppressionTimeSpan">Time after the first event during which events are suppressed.</param>
        public SuppressFirstNEvents(int n, TimeSpan suppressionTimeSpan)
        {
            // The one-argument constructor passes TimeSpan.MaxValue. No DateTime difference can
            // exceed that, so only the count ends suppression.
            m_SuppressionTimeSpan = suppressionTimeSpan;
            m_EventCap = n;
        }

        #region IThrottlingBehaviour Members

        /// <summary>
        /// Implements the SuppressFirstNEvents logic.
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

            bool shouldLog;
            // Once m_EventCap events have been suppressed, every event is logged and the counter
            // stops growing. With n of 0, nothing is suppressed.
            if (m_SuppressedEventCount >= m_EventCap)
            {
                // We're past the suppression threshold: log the event.
                shouldLog = true;
            }
            else if (m_FirstEventLogTime == null)
            {
                // Suppress the first event, and record the time at which it occured.
                m_FirstEventLogTime = detectedEvent.Time;
                // The first event counts as one of the n. For example, with n = 3, events 1 to 3
                // are suppressed and the 4th is logged.
                ++m_SuppressedEventCount;
                shouldLog = false;
            }
            else if (detectedEvent.Time - m_FirstEventLogTime.Value > m_SuppressionTimeSpan ||
                     m_SuppressedEventCount >= m_EventCap)
            {
                // Either the suppression window has elapsed or we've suppressed enough events, log the event.
                shouldLog = true;
            }
            else
            {
                // Inside the suppression window: don't log.
                ++m_SuppressedEventCount;
                // Only suppressed events advance the count. Events logged because the window
                // elapsed leave it unchanged.
                shouldLog = false;
            }

            return shouldLog;
        }

        #endregion
    }
}
