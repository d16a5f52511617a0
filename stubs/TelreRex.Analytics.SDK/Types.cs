// Replacement for the analytics server's client library (TelreRex.Analytics.SDK), which cannot be
// had here: the data its callers use, as the analytics server and its stand-in send them.
using System;
using System.Collections.Generic;

namespace TelreRex.Analytics.SDK
{
    public class ServerInfo
    {
        public string Name { get; set; }
        public string Version { get; set; }
    }

    public class ChannelInfo
    {
        public int Index { get; set; }
        public string Name { get; set; }
        public bool IsEnabled { get; set; }
        public string Source { get; set; }
    }

    public class PersonData
    {
        public string PersonID { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string MiddleName { get; set; }
        public byte[] Photo { get; set; }
        public bool IsDeleted { get; set; }
        public ClassSource ClassSource { get; set; }
        public List<PersonGroup> Groups { get; set; }
    }

    /// <summary>
    /// Ties a person to an outside system: its name and that system's own data.
    /// </summary>
    public class ClassSource
    {
        public string SourceName { get; set; }
        public byte[] SourceData { get; set; }
    }

    public class PersonGroup
    {
    }

    public class ModifyObjectRequest
    {
        public string ObjectID { get; set; }
    }

    public enum EventType
    {
        FaceIdentified
    }

    public class EventsStreamFilter
    {
        public List<ChannelFilter> ChannelFilters { get; set; }
    }

    public class ChannelFilter
    {
        public int ChannelID { get; set; }
        public List<FilterEventSettings> Events { get; set; }
    }

    public class FilterEventSettings
    {
        public EventType EventType { get; set; }
        public bool IncludeObjectPicture { get; set; }
        public bool IncludeScenePicture { get; set; }
    }

    /// <summary>
    /// An event of the stream; Event holds the name of its EventType.
    /// </summary>
    public class AnalyticsEvent
    {
        public string Event { get; set; }
        public int ChannelID { get; set; }
        public string ID { get; set; }
        public string ObjectID { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public class FaceIdentifiedEvent : AnalyticsEvent
    {
        public string PersonID { get; set; }
    }
}
