/*
 * An event argument that carries no data, for a server disconnection.
 */
using System;

namespace COMServer.Analytics.AnalyticServer
{
    public class ServerDisconnectedEventArgs : EventArgs
    {
        public ServerDisconnectedEventArgs()
        {
        }
    }
}
