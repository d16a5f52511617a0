/*
 * The event record passed to subscribers, with its Newtonsoft.Json field names.
 */
using System;
using Newtonsoft.Json;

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

        [JsonProperty("channel")]
        public int ChannelId { get; set; }

        /// <summary>
        /// Ignore omits source and object from the JSON when they are null.
        /// </summary>
        [JsonProperty("source", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Source { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("object", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ObjectId { get; set; }

        /// <summary>
        /// Serialized as a JSON date string.
        /// </summary>
        [JsonProperty("timestamp")]
        public DateTime Timestamp { get; set; }

        [JsonProperty("person_id")]
        public string PersonID { get; set; }
    }
}
