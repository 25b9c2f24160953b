using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;

namespace Obrotro.UpdateServices.EventLogManagement
{
    /// <summary>
    /// Writes detected events to the event log of an event source, through the
    /// throttling behaviour of each event group.
    /// </summary>
    public class EventLogManager : IEventLogManager
    {
        private readonly INtEventLog m_EventLog;
        private readonly TimedEventLogWorkItemManager m_TimedWorkItemManager;
        private readonly ConcurrentDictionary<string, IThrottlingBehaviour> m_Behaviours = new ConcurrentDictionary<string, IThrottlingBehaviour>();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="eventSource">Event source the events are written under.</param>
        public EventLogManager(string eventSource)
        {
            m_EventLog = new NTEventLog(eventSource);
            m_TimedWorkItemManager = new TimedEventLogWorkItemManager(this);
        }

        /// <summary>
        /// Sets the throttling behaviour of an event group.
        /// </summary>
        public void SetThrottlingBehaviour(string eventGroupId, IThrottlingBehaviour behaviour)
        {
            m_Behaviours[eventGroupId] = behaviour;
        }

        /// <summary>
        /// Writes an event.
        /// </summary>
        public void LogEvent(EventLogEntryType type, long id, params object[] args)
        {
            m_EventLog.LogEvent(type, id, args);
        }

        /// <summary>
        /// Adds (or updates) a timed event log work item.
        /// </summary>
        public void AddOrUpdateTimedWorkItem(TimedEventLogWorkItem workItem)
        {
            m_TimedWorkItemManager.AddOrUpdateTimedWorkItem(workItem);
        }

        /// <summary>
        /// An error was detected.
        /// </summary>
        public void DetectedError(string eventGroupId, Enum eventId, params object[] args)
        {
            Detected(eventGroupId, EventLogEntryType.Error, eventId, args);
        }

        /// <summary>
        /// A warning was detected.
        /// </summary>
        public void DetectedWarning(string eventGroupId, Enum eventId, params object[] args)
        {
            Detected(eventGroupId, EventLogEntryType.Warning, eventId, args);
        }

        /// <summary>
        /// Information was detected.
        /// </summary>
        public void DetectedInfo(string eventGroupId, Enum eventId, params object[] args)
        {
            Detected(eventGroupId, EventLogEntryType.Information, eventId, args);
        }

        private void Detected(string eventGroupId, EventLogEntryType type, Enum eventId, object[] args)
        {
            var detectedEvent = new EventDetails(DateTime.UtcNow, type, Convert.ToInt64(eventId, CultureInfo.InvariantCulture), args);
            if (!m_Behaviours.TryGetValue(eventGroupId, out var behaviour) || behaviour.ShouldLogDetectedEvent(this, eventGroupId, detectedEvent))
            {
                LogEvent(type, detectedEvent.Id, detectedEvent.Args);
            }
        }
    }
}
