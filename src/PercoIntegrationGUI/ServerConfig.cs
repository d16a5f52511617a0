/*
 * Data shapes for the server config JSON and the channel data used by the window. ServerConfig
 * holds the analytics server settings, the integration connection settings, and a list of
 * reader-name to channel-index pairs. ChannelInfo matches one entry of the service's channel list,
 * and ChannelBinding is one editable row in the window.
 */
namespace PercoIntegrationGUI
{
    public class ServerConfig
    {
        public string Name { get; set; }
        public int WebApiPort { get; set; }
        
        public AnalyticServerSettings AnalyticServer { get; set; }
        public PercoIntegration PercoIntegration { get; set; }
        public System.Collections.Generic.List<ChannelBinder> ChannelBinder { get; set; }

        /// <summary>
        /// Newtonsoft calls this before setting properties, so these defaults stay when the JSON
        /// leaves the fields out.
        /// </summary>
        public ServerConfig()
        {
            Name = "Integration Server";
            WebApiPort = 5010;
        }
    }

    public class AnalyticServerSettings
    {
        /// <summary>
        /// Login and Password have no setters, so Newtonsoft can fill them only through these
        /// constructor parameters, matched by name.
        /// </summary>
        public AnalyticServerSettings(string host, string port, string login, string password)
        {
            Host = host;
            Port = port;
            Login = login;
            Password = password;
        }

        public string Host { get; set; }
        public string Port { get; set; }
        public string Login { get; }
        public string Password { get; }
    }

    public class PercoIntegration
    {
        public PercoIntegration(string host, string port, string login, string password)
        {
            Host = host;
            Port = port;
            // The login argument is stored as Username, which is the name written to JSON.
            Username = login;
            Password = password;
        }

        public string Host { get; set; }
        public string Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class ChannelBinder
    {
        public int ChannelIndex { get; set; }
        public string ReaderName { get; set; }
    }

    public class ChannelInfo
    {
        public int Index { get; set; }
        public string Name { get; set; }
        public bool IsEnabled { get; set; }
        public string Source { get; set; }
    }

    public class ChannelBinding
    {
        public System.Collections.Generic.IReadOnlyList<string> Channels { get; set; }
        public string ReaderName { get; set; }
        public string SelectedChannel { get; set; }
        /// <summary>
        /// Holds the stored ChannelIndex, but saving works out the index again from
        /// SelectedChannel.
        /// </summary>
        public int SelectedChannelId { get; set; }
    }
}
