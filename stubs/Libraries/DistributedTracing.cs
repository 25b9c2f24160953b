// Stand-in for Obrotro.Xaxd.DistributedTracing, the maker's distributed-tracing helpers. Only the members that
// Log.cs calls, working on System.Diagnostics.Activity.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Obrotro.Xaxd.DistributedTracing
{
    /// <summary>
    /// Collects the properties of an activity for logging.
    /// </summary>
    public static class ActivityLoggingHelper
    {
        /// <summary>
        /// Puts the activity's ids, and its tags and baggage when asked, into the dictionary.
        /// </summary>
        public static void CollectActivityProperties(IDictionary<string, object> properties, Activity activity, bool includeTags, bool includeBaggage)
        {
            properties["ActivityId"] = activity.Id;
            if (activity.ParentId != null)
            {
                properties["ParentActivityId"] = activity.ParentId;
            }

            if (includeTags)
            {
                foreach (var tag in activity.Tags)
                {
                    properties[tag.Key] = tag.Value;
                }
            }

            if (includeBaggage)
            {
                foreach (var item in activity.Baggage)
                {
                    properties[item.Key] = item.Value;
                }
            }
        }
    }

    /// <summary>
    /// The activity source's clock.
    /// </summary>
    public static class ObrotroActivitySource
    {
        /// <summary>
        /// Gets the UTC time stamped on activities and log rows.
        /// </summary>
        public static DateTime GetActivityUtcNow()
        {
            return DateTime.UtcNow;
        }
    }
}
