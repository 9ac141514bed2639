/*
 * Contract for sending analytics events and timing measurements; the label and value arguments are
 * optional and default to null.
 */
using System;
using System.Collections.Generic;

namespace synchronizer.Client
{
    public interface IGoogleAnalyticsClient
    {
        void SendEvent(string category, string action, string label = null, int? value = null);
        /// <summary>
        /// Overload that also carries extra key-value pairs with the event.
        /// </summary>
        void SendEvent(string category, string action, Dictionary<string, string> additionalData, string label = null, int? value = null);
        void SendTimingEvent(string category, string variable, TimeSpan value, string label = null);
        void SendSynchronousAnonymousEvent(string category, string action, string label = null, int? value = null);
    }
}
