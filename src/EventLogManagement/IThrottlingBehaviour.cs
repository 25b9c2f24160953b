namespace Obrotro.UpdateServices.EventLogManagement
{
    /// <summary>
    /// Decides whether an event of an event group is written to the event log.
    /// </summary>
    public interface IThrottlingBehaviour
    {
        /// <summary>
        /// Returns true when the detected event should be logged.
        /// </summary>
        /// <param name="manager">Current event log manager.</param>
        /// <param name="eventGroupId">Id of the event group being processed.</param>
        /// <param name="detectedEvent">Detected event log event instance</param>
        bool ShouldLogDetectedEvent(IEventLogManager manager, string eventGroupId, EventDetails detectedEvent);
    }
}
