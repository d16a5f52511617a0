using System;

namespace COMServer.Analytics.AnalyticServer
{
	/// <summary>
	/// Аргументы события для соединения с сервером
	/// </summary>
	public class ServerConnectedEventArgs : EventArgs
	{
	}
}
