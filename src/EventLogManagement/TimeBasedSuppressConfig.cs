using System;
using System.Globalization;

namespace Obrotro.UpdateServices.EventLogManagement
{
    /// <summary>
    /// Contains the time-based suppress configuration values.
    /// 
    /// The suppression feature plugs into the event log manager. Each instance of an event to be logged is 
    /// fed to the event manager, which the manager then reports to the suppressor. The suppressor notes the timestamps
    /// of each instance of the event and uses this information to determine if the event rate has crossed the suppress
    /// limit or not. Note that this means that this reduction does not take into account if the same or different
    /// events are fed to the event manager. Thus, ideally, this should only be used for events that are highly repetitive.
    /// If an service experiences a high event rate and wants to reduce the rate of these events getting logged (in order to
    /// be able to keep the event log file readable), they can create a suppressor, passing these parameters into the constructor
    /// to define the two functions:
    /// 
    /// 1) Suppress Threshold: Defines the threshold for how many events will be logged in a given window of time. For example,
    /// if they pass in a 100 for suppress threshold, and 5 seconds for window of time. The single-window algorithm will check the
    /// suppressor each time an event is fed into the event log manager to determine if 100 events have been logged within the last
    /// 5 (seconds/minutes/hours). If the 100th event has been reached, with any additional events to the event log manager being 
    /// suppressed until the event count is within the threshold window.
    /// 
    /// 2) Removing the suppression: creating the suppressor means that ALL instances of the event are going to be suppressed 
    /// until the suppression threshold is crossed.  One the threshold has been crossed, the suppression algorithm will query the event
    /// log manager for the timestamp of the last suppressed event, and compare the current time against it. If the ThresholdWindowDuration
    /// has elapsed between the last suppressed event and this event (and the event count is within the threshold) then the suppressor will
    /// stop suppressing events and allow them to be logged until the Suppression Threshold is again crossed.
    /// </summary>
    public class TimeBasedSuppressConfig
    {
        /// <summary>
        /// The setters and the constructor store values as given. Zero, negative values, and the
        /// ordering of the quiet duration against the window are left to the caller.
        /// </summary>
        int m_SuppressThresholdCount;
        TimeSpan m_ThresholdWindowDuration;
        TimeSpan m_RemoveSuppressQuietDuration;

        /// <summary>
        /// The minimum amount of time that must elapse after one or more supressed event instances are encountered
        /// in order for suppression to stop. At the very least, you want the suppression to be removed when the 
        /// suppression threshold is crossed.  Thus, RemoveSuppressQuietDuration should be >= ThresholdWindowDuration.
        /// </summary>
        public TimeSpan RemoveSuppressQuietDuration
        {
            get { return m_RemoveSuppressQuietDuration; }
            set { m_RemoveSuppressQuietDuration = value; }
        }

        /// <summary>
        /// The number of occurrances per window of time of an event, where the occurance is reported as 
        /// an instance of the event being fed into the event log manager, that will cause the event supression
        /// to be turned on.
        /// </summary>
        public int SuppressThresholdCount
        {
            get { return m_SuppressThresholdCount; }
            set { m_SuppressThresholdCount = value; }
        }

        /// <summary>
        /// The window of time within which the suppression threshold is measured.  For example,
        /// suppression threshold = 100 and threshold window = 10 seconds, means that the supressor
        /// would respond every time an instance of an event is received with the query: 
        /// Have 100 events been logged in the last 10 seconds (via search of event timestamps maintained
        /// within the event log manager)?
        /// </summary>
        public TimeSpan ThresholdWindowDuration
        {
            get { return m_ThresholdWindowDuration; }
            set { m_ThresholdWindowDuration = value; }
        }

        /// <summary>
        /// Constructor, where the caller indicates the parameters for this dual-threshold valued suppressor.
        /// </summary>
        public TimeBasedSuppressConfig(int thresholdCount, TimeSpan thresholdWindow, TimeSpan quietDuration)
        {
            m_SuppressThresholdCount = thresholdCount;
            m_ThresholdWindowDuration = thresholdWindow;
            m_RemoveSuppressQuietDuration = quietDuration;
        }

        /// <summary>
        /// For diagnostics. Simply returns a string representing the object
        /// </summary>
        /// <returns>The string.</returns>
        public override string ToString()
        {
            // The invariant culture keeps the output identical under any thread culture. The third
            // label differs from the property name RemoveSuppressQuietDuration. For example, (100,
            // 5 s, 10 s) gives SuppressThresholdCount:'100', ThresholdWindowDuration:'00:00:05',
            // UnsuppressQuietDuration:'00:00:10'.
            return String.Format(CultureInfo.InvariantCulture, "SuppressThresholdCount:'{0}', ThresholdWindowDuration:'{1}', UnsuppressQuietDuration:'{2}'",
                                    m_SuppressThresholdCount, m_ThresholdWindowDuration, m_RemoveSuppressQuietDuration);
        }
    }
}
