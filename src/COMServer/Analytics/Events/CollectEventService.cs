/*
 * Forwards every PercoEvent raised by the provider's current server to the event pusher, from
 * construction until disposal.
 */
using System;
using COMServer.Analytics.AnalyticServer;

namespace COMServer.Analytics.Events
{
    public class CollectEventService : ICollectEventService, IDisposable
    {
        private IServerProvider ServerProvider { get; }
        private IEventsPusher EventPusher { get; }
        /// <summary>
        /// Read through the provider each time, so Subscribe and Unsubscribe use whichever server
        /// it returns at that moment.
        /// </summary>
        private IServer Server => ServerProvider.Server;

        public CollectEventService(IServerProvider serverProvider, IEventsPusher eventPusher)
        {
            ServerProvider = serverProvider ?? throw new ArgumentNullException(nameof(serverProvider));
            EventPusher = eventPusher ?? throw new ArgumentNullException(nameof(eventPusher));
            Subscribe();
        }

        private void Subscribe()
        {
            Server.OnEvent += Server_Event;
        }

        private void Unsubscribe()
        {
            Server.OnEvent -= Server_Event;
        }

        private void Server_Event(object sender, PercoEvent ev)
        {
            // Runs on the server's event thread and waits while Process holds the pusher's lock.
            EventPusher.Process(ev);
        }

        public void Dispose()
        {
            Unsubscribe();
        }
    }
}
