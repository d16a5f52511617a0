/*
 * Plain settings holders: the server's name and Web API port, the analytics server and Perco
 * connection details, and a list of channel-index-to-reader-name pairs.
 */
using System.Collections.Generic;
using COMServer.Analytics.Events;

namespace COMServer.Analytics.AnalyticServer
{
    public class ServerConfig
    {
        public string Name { get; set; }
        public int WebApiPort { get; set; }
        public AnalyticServerSettings AnalyticServer { get; set; }
        public PercoIntegration PercoIntegration { get; set; }
        public List<ChannelBinder> ChannelBinder { get; set; }

        public ServerConfig()
        {
            // Defaults apply when nothing else assigns these properties; WebApiPort starts at
            // 5010.
            Name = "Integration Server";
            WebApiPort = 5010;
        }
    }
    
    public class AnalyticServerSettings
    {
        /// <summary>
        /// Port is kept as a string here, unlike WebApiPort.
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
        /// <summary>
        /// Login and Password have no setters, so only this constructor sets them.
        /// </summary>
        public string Login { get; }
        public string Password { get; }
    }
    
    public class PercoIntegration
    {
        public PercoIntegration(string host, string port, string login, string password)
        {
            Host = host;
            Port = port;
            // The constructor's login argument is stored as Username.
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
