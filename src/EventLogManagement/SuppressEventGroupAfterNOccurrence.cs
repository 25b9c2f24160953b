using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace Obrotro.UpdateServices.EventLogManagement
{
    /// <summary>
    /// This is a throttling behaviour similar to SuppressFirstNEvents. N specificifies the maximum
    /// number of events that can be logged within a window of throttleThresholdPeriod. The difference
    /// is that the old values inside of the window are discarded as time progresses and old values 
    /// age. Also, once the window receives more than N event, the behaviour logs the throttleThresholdMessage
    /// and stops logging any events. At this point the only way to restart the logging of events is to
    /// receive no incoming events within idleResetPeriod. Once no event has been recorded within 
    /// the idleResetPeriod, the throttle is removed and the idleResetMessage is logged.
    /// </summary>
    public class SuppressEventGroupAfterNOccurrence : IThrottlingBehaviour
    {
        private readonly int m_EventThreshold;
        private readonly TimeSpan m_IdleResetPeriod;
        private readonly long m_IdleResetMessage;
        private readonly Enum m_IdleResetMessageEnum;
        private readonly object[] m_IdleResetMessageArguments;
        private readonly TimeSpan m_ThrottleThresholdPeriod;
        private readonly long m_ThrottleThresholdReachedMessage;
        private readonly Enum m_ThrottleThresholdReachedMessageEnum;
        private readonly object[] m_ThrottleThresholdMessageArguments;
        private bool m_IsThrottled;
        private readonly List<DateTime> m_OccurrenceHistory;
        private readonly object m_StateLock = new object();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="n">Max number of events in window.</param>
        /// <param name="throttleThresholdPeriod">Size of window.</param>
        /// <param name="throttleThresholdReachedMessage">Message to log when reached n events in window .</param>
        /// <param name="idleResetPeriod">Time with no logged events before throttle is removed.</param>
        /// <param name="idleResetMessage">Message to log when throttle is removed.</param>
        public SuppressEventGroupAfterNOccurrence(int n, TimeSpan throttleThresholdPeriod, Enum throttleThresholdReachedMessage, TimeSpan idleResetPeriod, Enum idleResetMessage)
            : this(n, throttleThresholdPeriod, throttleThresholdReachedMessage, null, idleResetPeriod, idleResetMessage, null)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="n">Max number of events in window.</param>
        /// <param name="throttleThresholdPeriod">Size of window.</param>
        /// <param name="throttleThresholdReachedMessage">Message to log when reached n events in window .</param>
        /// <param name="throttlingMessageArgs">Arguments to send to the message that logs the throttling behaviour.</param>
        /// <param name="idleResetPeriod">Time with no logged events before throttle is removed.</param>
        public SuppressEventGroupAfterNOccurrence(int n, TimeSpan throttleThresholdPeriod, Enum throttleThresholdReachedMessage, object[] throttlingMessageArgs, TimeSpan idleResetPeriod)
            : this(n, throttleThresholdPeriod, throttleThresholdReachedMessage, throttlingMessageArgs, idleResetPeriod, null, null)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="n">Max number of events in window.</param>
        /// <param name="throttleThresholdPeriod">Size of window.</param>
        /// <param name="throttleThresholdReachedMessage">Message to log when reached n events in window .</param>
        /// <param name="throttlingMessageArgs">Arguments to send to the message that logs the throttling behaviour.</param>
        /// <param name="idleResetPeriod">Time with no logged events before throttle is removed.</param>
        /// <param name="idleResetMessage">Message to log when throttle is removed.</param>
        /// <param name="idleResetMessageArgs">Arguments to send to the message that logs the end of throttling.</param>
        public SuppressEventGroupAfterNOccurrence(int n, TimeSpan throttleThresholdPeriod, Enum throttleThresholdReachedMessage, object[] throttlingMessageArgs, TimeSpan idleResetPeriod, Enum idleResetMessage, object[] idleResetMessageArgs)
        {
            // With n of 0, no event is ever logged. The first event already finds Count (0) not
            // below the threshold and starts the throttle.
            m_EventThreshold = n;
            m_ThrottleThresholdPeriod = throttleThresholdPeriod;
            m_ThrottleThresholdReachedMessageEnum = throttleThresholdReachedMessage;
            // Convert.ToInt64 of a null enum gives 0.
            m_ThrottleThresholdReachedMessage = Convert.ToInt64(throttleThresholdReachedMessage, CultureInfo.InvariantCulture);

            // A null argument list is normalised to an empty array, so LogEvent always receives an
            // array.
            if (throttlingMessageArgs == null)
            {
                throttlingMessageArgs = new object[0];
            }
            m_ThrottleThresholdMessageArguments = throttlingMessageArgs;

            m_IdleResetPeriod = idleResetPeriod;
            m_IdleResetMessageEnum = idleResetMessage;
            m_IdleResetMessage = Convert.ToInt64(idleResetMessage, CultureInfo.InvariantCulture);

            // Reset arguments are only normalised when a reset message exists. Otherwise they stay
            // null and are never read, because RemoveThrottleForEventGroup checks the enum first.
            if (m_IdleResetMessageEnum != null && idleResetMessageArgs == null)
            {
                idleResetMessageArgs = new object[0];
            }
            m_IdleResetMessageArguments = idleResetMessageArgs;

            m_OccurrenceHistory = new List<DateTime>();
        }

        /// <summary>
        /// Removes the throttle when the idle period passes.
        /// </summary>
        /// <param name="timedWorkItemId"></param>
        /// <param name="eventLogManager"></param>
        internal void RemoveThrottleForEventGroup(string timedWorkItemId, IEventLogManager eventLogManager)
        {
            if (m_IdleResetMessageEnum != null)
            {
                eventLogManager.LogEvent(EventLogEntryType.Information, m_IdleResetMessage, m_IdleResetMessageArguments);
            }

            // This runs as the timed work item's action once the idle period has passed.
            lock (m_StateLock)
            {
                m_IsThrottled = false;
            }
        }

        /// <summary>
        /// Discards any occurrences older than m_ThrottleThresholdPeriod.
        /// </summary>
        /// <param name="now">The current time.</param>
        private void DiscardExpiredOccurrences(DateTime now)
        {
            // Stale entries are collected first and removed afterwards, because a List cannot be
            // changed while it is being enumerated.
            List<DateTime> staleEntries = new List<DateTime>();
            lock (m_StateLock)
            {
                foreach (DateTime previousTime in m_OccurrenceHistory)
                {
                    // The comparison is strict, so an entry exactly one window old is kept. For
                    // example, with a 5 s window and now = 12:00:10, entries at :03 and :04 go and
                    // :06 stays.
                    if (now - previousTime > m_ThrottleThresholdPeriod)
                    {
                        staleEntries.Add(previousTime);
                    }
                    else
                    {
                        // Entries are appended in arrival order, so scanning stops at the first
                        // one still inside the window.
                        break;
                    }
                }
                foreach (DateTime outOfDateOccurrence in staleEntries)
                {
                    // Remove deletes the first equal value. Because the stale entries form a
                    // prefix, this removes exactly that prefix, even when timestamps repeat.
                    m_OccurrenceHistory.Remove(outOfDateOccurrence);
                }
            }
        }

        /// <summary>
        /// Log the time of occurrence.
        /// </summary>
        /// <param name="detectedEvent">Information about the last logged entrry.</param>
        private void LogEventOccurrence(EventDetails detectedEvent)
        {
            if (m_IsThrottled)
            {
                // While throttled, the history shrinks to the latest event, so the window count
                // restarts from there once the throttle lifts.
                m_OccurrenceHistory.Clear();
            }
            m_OccurrenceHistory.Add(detectedEvent.Time);
        }

        #region IThrottlingBehaviour Members

        /// <summary>
        /// Logs events, but throttles them past a given threshold.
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
            if (!m_IsThrottled)
            {
                DiscardExpiredOccurrences(detectedEvent.Time);
                // For example, with n = 3 the first three events in a window are logged. The
                // fourth logs the threshold message, starts the throttle and is itself not logged.
                if (m_OccurrenceHistory.Count < m_EventThreshold)
                {
                    shouldLog = true;
                }
                else
                {
                    // exceeded threshold, output throttling message
                    Log.TraceMsg("Exceeded throttle limit, output throttling message {0}", m_ThrottleThresholdReachedMessageEnum);
                    // This is logged once per throttle as a Warning. Later events skip this branch
                    // while m_IsThrottled is set.
                    manager.LogEvent(EventLogEntryType.Warning, m_ThrottleThresholdReachedMessage, m_ThrottleThresholdMessageArguments);
                    m_IsThrottled = true;
                }
            }

            // This runs for the triggering event and for every suppressed one. Each submits a fire
            // time of its own time plus the idle period under the eventGroupId key. For example,
            // with a 10 min idle period and events at 12:00 and 12:04, the reset is due at 12:14.
            if (m_IsThrottled)
            {
                // Add a work item to remove the throttle at the appropriate time.
                TimedEventLogWorkItem timedWorkItem = new TimedEventLogWorkItem(eventGroupId, detectedEvent.Time + m_IdleResetPeriod, RemoveThrottleForEventGroup);
                manager.AddOrUpdateTimedWorkItem(timedWorkItem);
            }

            // Every event is recorded, logged or not, so suppressed events still count toward the
            // window.
            LogEventOccurrence(detectedEvent);

            return shouldLog;
        }

        #endregion
    }
}
