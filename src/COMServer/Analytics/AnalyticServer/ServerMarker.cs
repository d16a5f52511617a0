/*
 * Describes a server endpoint as a scheme, a host and a port; scheme and host must not be null,
 * while any port value from 0 to 65535 is accepted as given.
 */
using System;

namespace COMServer.Analytics.AnalyticServer
{
	/// <summary>
	/// Информация о сервере Nva
	/// </summary>
	public class ServerMarker
	{
		public string Host { get; }
		public ushort Port { get; }
		public string Scheme { get; }

		public ServerMarker(string scheme, string host, ushort port)
		{
			Scheme = scheme ?? throw new ArgumentNullException(nameof(scheme));
			Host = host ?? throw new ArgumentNullException(nameof(host));
			Port = port;
		}
	}
}
