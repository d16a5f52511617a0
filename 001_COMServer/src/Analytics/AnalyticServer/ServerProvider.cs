/*
 * Finds the JSON config file under the data folder given by an environment variable and builds the
 * single server from its analytic server section, always with the "nva" scheme. The path is set
 * first because both readers use it. Settings are read once in the constructor, while
 * GetChannelBinderSettings reads the file again on each call. Construction throws if the file is
 * missing or the login or password is null.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime;
using System.Runtime.InteropServices;

namespace COMServer.Analytics.AnalyticServer
{
    public class ServerProvider : IServerProvider
    {
        private IServerFactoryProvider ServerFactoryProvider { get; }
        private string ConfigFileName { get; set; }
        public IServer Server { get; }

        public ServerProvider(IServerFactoryProvider serverFactoryProvider)
        {
            SetConfigFileName();
            ServerFactoryProvider = serverFactoryProvider ?? throw new ArgumentNullException(nameof(serverFactoryProvider));
            var analyticsServerSettings = GetAnalyticsServerSettings();

            // A null port string converts to 0 rather than throwing; a non-numeric or out-of-range
            // one throws.
            Server = ServerFactoryProvider.CreateServer(
                new ServerMarker("nva",
                    analyticsServerSettings.Host,
                    Convert.ToUInt16(analyticsServerSettings.Port)),
                new Credential(analyticsServerSettings.Login, analyticsServerSettings.Password));
        }

        private void SetConfigFileName()
        {
            // Uses the ProgramData variable on Windows and HOME elsewhere; if the variable is
            // unset, Path.Combine gets a null first part and throws.
            var programDataPath = Environment.GetEnvironmentVariable(
                RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                    ? "ProgramData"
                    : "HOME");
            var velvivikDataPath = Path.Combine(programDataPath, "Torlarex", "VelvivikIntegration");
            ConfigFileName = Path.Combine(velvivikDataPath, "server_config.json");
        }

        private AnalyticServerSettings GetAnalyticsServerSettings()
        {
            using var reader = new StreamReader(ConfigFileName);
            string json = reader.ReadToEnd();

            var configFile = JsonConvert.DeserializeObject<ServerConfig>(json);
            // Null if the file has no AnalyticServer section, which makes the constructor fail
            // when it reads Host.
            return configFile.AnalyticServer;
        }

        public List<ChannelBinder> GetChannelBinderSettings()
        {
            using var reader = new StreamReader(ConfigFileName);
            string json = reader.ReadToEnd();

            var configFile = JsonConvert.DeserializeObject<ServerConfig>(json);
            // Null when the file has no ChannelBinder section.
            return configFile.ChannelBinder;
        }

    }
}
