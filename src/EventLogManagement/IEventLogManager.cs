using System;
using System.Diagnostics;

namespace Obrotro.UpdateServices.EventLogManagement
{
    /// <summary>
    /// Writes events to the event log.
    /// </summary>
    public interface INtEventLog
    {
        /// <summary>
        /// Writes an event.
        /// </summary>
        void LogEvent(EventLogEntryType type, long id, params object[] args);
    }

    /// <summary>
    /// Runs timed event log work items.
    /// </summary>
    public interface ITimedEventLogWorkItemManager
    {
        /// <summary>
        /// Adds (or updates) a timed event log work item.
        /// </summary>
        void AddOrUpdateTimedWorkItem(TimedEventLogWorkItem workItem);
    }

    /// <summary>
    /// Writes detected events to the event log through each event group's throttling behaviour.
    /// </summary>
    public interface IEventLogManager : INtEventLog, ITimedEventLogWorkItemManager
    {
        /// <summary>
        /// Sets the throttling behaviour of an event group.
        /// </summary>
        void SetThrottlingBehaviour(string eventGroupId, IThrottlingBehaviour behaviour);

        /// <summary>
        /// An error was detected.
        /// </summary>
        void DetectedError(string eventGroupId, Enum eventId, params object[] args);

        /// <summary>
        /// A warning was detected.
        /// </summary>
        void DetectedWarning(string eventGroupId, Enum eventId, params object[] args);

        /// <summary>
        /// Information was detected.
        /// </summary>
        void DetectedInfo(string eventGroupId, Enum eventId, params object[] args);
    }
}
