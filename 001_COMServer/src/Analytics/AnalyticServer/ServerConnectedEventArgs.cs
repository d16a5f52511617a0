/*
 * An event argument that carries no data, for a server connection.
 */
using System;

namespace COMServer.Analytics.AnalyticServer
{
    public class ServerConnectedEventArgs : EventArgs
    {
        public ServerConnectedEventArgs()
        {
        }
    }
}
