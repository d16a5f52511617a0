// Stand-in for the analytics server's core library (TelreRex.Analytics.Core), which cannot be had
// here: only what TelreRex.Analytics.Config uses.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TelreRex.Analytics.Core.Configuration
{
    public class ServerConfig
    {
        public Dictionary< int, ChannelConfig > Channels { get; set; } = new Dictionary< int, ChannelConfig >();
    }

    public class ChannelConfig
    {
        public SourceConfig Source { get; set; } = new SourceConfig();
        public List< DetectorSettings > Detectors { get; set; } = new List< DetectorSettings >();
        public List< IAutomationTrigger > Triggers { get; set; } = new List< IAutomationTrigger >();
        public List< IAutomationAction > Actions { get; set; } = new List< IAutomationAction >();
    }

    public class SourceConfig
    {
        /// <summary>
        /// A test source made in memory; it is never written to the file.
        /// </summary>
        [JsonIgnore]
        public bool VirtualTest { get; set; }
    }

    /// <summary>
    /// Compared by value.
    /// </summary>
    public record ServerInformation
    {
        public string Version { get; set; }
    }

    public interface IConfigurationProvider
    {
        ServerConfig CurrentConfiguration { get; }
        ServerConfig GetCurrentConfigClone();
    }

    public interface IConfigurationManager
    {
        bool TryUpdate( ServerConfig newConfiguration );
    }
}
