/*
 * Builds one server object at construction from a JSON file in a machine or home data folder. The
 * constructor first fixes the file path, then reads the analytic server section and passes a
 * marker with scheme "nva" and a credential to the injected factory. Channel bindings are read
 * from the same file again on each call, so file edits show up without rebuilding the provider.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using PercoIntegration;
using PercoIntegration.Configuration;
using PercoIntegration.Types;

namespace COMServer.Analytics.AnalyticServer
{
	public class ServerProvider : IServerProvider
	{
		private IServerFactoryProvider ServerFactoryProvider { get; }
		private string ConfigFileName { get; set; }

		public IServer Server { get; }

		public ServerProvider(IServerFactoryProvider serverFactoryProvider)
		{
			// The path must be set before settings are read, because GetAnalyticsServerSettings
			// opens ConfigFileName.
			SetConfigFileName();
			ServerFactoryProvider = serverFactoryProvider ?? throw new ArgumentNullException(nameof(serverFactoryProvider));

			var serverSettings = GetAnalyticsServerSettings();
			// Port is stored as a string in the file; Convert.ToUInt16 throws if it is not a
			// number or is above 65535, for example "70000".
			Server = ServerFactoryProvider.CreateServer(
				new ServerMarker("nva", serverSettings.Host, Convert.ToUInt16(serverSettings.Port)),
				new Credential(serverSettings.Login, serverSettings.Password));
		}
		
		/// <summary>
		/// Задать путь к файлу конфигурации
		/// </summary>
		private void SetConfigFileName()
		{
			// On Windows the ProgramData folder is used and elsewhere HOME, so on Linux the file
			// is $HOME/Torlarex/PercoIntegration/server_config.json.
			var environment = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "ProgramData" : "HOME";
			var programDataPath = Environment.GetEnvironmentVariable(environment);
			var programPath = Path.Combine(programDataPath, "Torlarex", "PercoIntegration");
			ConfigFileName = Path.Combine(programPath, "server_config.json");
		}

		private AnalyticServerSettings GetAnalyticsServerSettings()
		{
			using var reader = new StreamReader(ConfigFileName);
			var json = reader.ReadToEnd();
			var settings = JsonConvert.DeserializeObject<ServerConfig>(json);
			return settings.AnalyticServer;
		}

		public List<ChannelBinder> GetChannelBinderSettings()
		{
			using var reader = new StreamReader(ConfigFileName);
			var json = reader.ReadToEnd();
			var settings = JsonConvert.DeserializeObject<ServerConfig>(json);
			return settings.ChannelBinder;
		}
	}
}
