/*
 * Holds one event passed from the analytics server to waiting subscribers, with Newtonsoft.Json
 * attributes mapping each property to its JSON name.
 */
using Newtonsoft.Json;
using System;

namespace COMServer.Analytics.Events
{
    public class PercoEvent
    {
        public PercoEvent(string eventType)
        {
            Event = eventType;
        }

        [JsonProperty("event")]
        public string Event { get; protected set; }

        [JsonProperty(PropertyName = "channel")]
        public int ChannelId { get; set; }

        /// <summary>
        /// With DefaultValueHandling.Ignore, a null Source or ObjectId is left out of serialized
        /// JSON rather than written as null.
        /// </summary>
        [JsonProperty(PropertyName = "source", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Source { get; set; }

        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "object", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ObjectId { get; set; }

        [JsonProperty(PropertyName = "timestamp")]
        public DateTime Timestamp { get; set; }

        [JsonProperty(PropertyName = "person_id")]
        public string PersonID { get; set; }
    }
}
