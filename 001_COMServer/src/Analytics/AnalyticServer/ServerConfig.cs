/*
 * Gives the shape of server_config.json as ServerProvider reads it with Newtonsoft.Json. The top
 * level holds a name, a web API port, analytic server settings, optional integration settings and
 * an optional channel binder list. Ports are kept as strings; ServerProvider converts the analytic
 * server port to ushort.
 */
using System.Collections.Generic;

namespace COMServer.Analytics.AnalyticServer
{
    public class ServerConfig
    {
        public string Name { get; set; }
        public int WebApiPort { get; set; }
        public AnalyticServerSettings AnalyticServer { get; set; }
        public VelvivikIntegration? VelvivikIntegration { get; set; }
        public List<ChannelBinder>? ChannelBinder { get; set; }
        /// <summary>
        /// These defaults remain when the JSON omits Name or WebApiPort; AnalyticServer stays null
        /// unless the JSON contains it.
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
        /// With no parameterless constructor, Newtonsoft.Json builds this type through this
        /// constructor, matching JSON names to parameters; that is the only way the get-only Login
        /// and Password get set.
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

    public class VelvivikIntegration
    {
        public VelvivikIntegration(string host, string port, string login, string password)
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
