/*
 * Defines the shape of the saved settings: a server name and Web API port, connection details for
 * the analytics server and for PercoIntegration, and a list binding channel indexes to reader
 * names.
 */
using System.Collections.Generic;

namespace PercoIntegration.Configuration
{
    public class ServerConfig
    {
        public string Name { get; set; }
        public int WebApiPort { get; set; }

        public AnalyticServerSettings AnalyticServer { get; set; }
        public PercoIntegration PercoIntegration { get; set; }
        public List<ChannelBinder> ChannelBinder { get; set; }

        /// <summary>
        /// Deserialization starts from these defaults, so a file without Name or WebApiPort still
        /// yields "Integration Server" and 5010.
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
        /// With no parameterless constructor, Newtonsoft.Json builds this type through these
        /// parameters, matching them to JSON property names. That is the only way Login and
        /// Password get values.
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
}
