using System;

namespace COMServer.Analytics.AnalyticServer
{
	/// <summary>
	/// Аргументы события для разрыва соединения с сервером
	/// </summary>
	public class ServerDisconnectedEventArgs : EventArgs
	{
	}
}
