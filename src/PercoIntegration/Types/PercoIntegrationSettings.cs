/*
 * Maps the JSON settings onto objects through Newtonsoft.Json attributes. The root holds an
 * analytic server section, an integration section and a list of channel bindings. Ports are kept
 * as strings, so numeric conversion is left to consumers.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PercoIntegration.Types
{
	public class PercoIntegrationSettings
	{
		[JsonProperty("AnalyticServer")] public AnalyticServerSettings AnalyticServer { get; set; }

		[JsonProperty("PercoIntegration")] public PercoIntegration PercoIntegration { get; set; }
		[JsonProperty("ChannelBinder")] public List<ChannelBinder> ChannelBinder { get; set; }
	}

	public class AnalyticServerSettings
	{
		[JsonProperty("Host")] public string Host { get; set; }
		/// <summary>
		/// Converted to a number by consumers, as ServerProvider does with Convert.ToUInt16.
		/// </summary>
		[JsonProperty("Port")] public string Port { get; set; }
		[JsonProperty("Login")] public string Login { get; set; }
		[JsonProperty("Password")] public string Password { get; set; }
	}

	public class PercoIntegration
	{
		[JsonProperty("Host")] public string Host { get; set; }
		[JsonProperty("Port")] public string Port { get; set; }
		[JsonProperty("Username")] public string Username { get; set; }
		[JsonProperty("Password")] public string Password { get; set; }
	}

	/// <summary>
	/// Pairs an analytics channel index with a reader name; for example, ChannelIndex 2 with a
	/// given ReaderName links channel 2 to that reader.
	/// </summary>
	public class ChannelBinder
	{
		[JsonProperty("ChannelIndex")] public int ChannelIndex { get; set; }
		[JsonProperty("ReaderName")] public string ReaderName { get; set; }
	}
}
