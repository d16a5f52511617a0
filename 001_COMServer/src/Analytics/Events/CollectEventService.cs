/*
 * Forwards every event the analytics server raises to the event pusher. The constructor attaches a
 * handler to the server's OnEvent, and each raised PercoEvent goes to IEventsPusher.Process.
 * Dispose detaches the handler.
 */
using COMServer.Analytics.AnalyticServer;
using System;

namespace COMServer.Analytics.Events
{
    public class CollectEventService : ICollectEventService, IDisposable
    {
        private IServerProvider ServerProvider { get; }
        private IEventsPusher EventPusher { get; }

        /// <summary>
        /// The server is read from the provider on every access, so Subscribe and Unsubscribe each
        /// use whatever server the provider returns at that moment.
        /// </summary>
        private COMServer.Analytics.AnalyticServer.IServer Server => this.ServerProvider.Server;

        public CollectEventService(IServerProvider serverProvider, IEventsPusher eventPusher)
        {
            this.ServerProvider = serverProvider ?? throw new ArgumentNullException(nameof(serverProvider));
            this.EventPusher = eventPusher ?? throw new ArgumentNullException(nameof(eventPusher));

            Subscribe();
        }

        private void Subscribe()
        {
            this.Server.OnEvent += Server_Event;
        }

        private void Unsubscribe()
        {
            this.Server.OnEvent -= Server_Event;
        }

        private void Server_Event(object? sender, PercoEvent ev)
        {
            this.EventPusher.Process(ev);
        }

        public void Dispose()
        {
            Unsubscribe();
        }
    }
}
