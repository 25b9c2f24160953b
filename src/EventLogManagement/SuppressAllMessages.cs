namespace Obrotro.UpdateServices.EventLogManagement
{
    /// <summary>
    /// A behaviour that doesn't log any events. Use this
    /// behaviour to suppress all messages from being logged.
    /// </summary>
    public class SuppressAllMessages : IThrottlingBehaviour
    {
        #region IThrottlingBehaviour Members

        /// <summary>
        /// Doesn't log any event.
        /// </summary>
        /// <param name="manager">Current event log manager.</param>
        /// <param name="eventGroupId">Id of the event group being processed.</param>
        /// <param name="detectedEvent">Detected event log event instance</param>
        public bool ShouldLogDetectedEvent(IEventLogManager manager, string eventGroupId, EventDetails detectedEvent)
        {
            // Never log the event.
            return false;
        }

        #endregion
    }
}
