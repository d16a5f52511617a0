/*
 * Fans each incoming event out to the active subscriptions and lets callers wait for the next
 * event on a channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace COMServer.Analytics.Events
{
    public class EventPusher : IEventsPusher
    {
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Copy-on-write array: adding or removing a subscription builds a new array under
        /// _syncRoot.
        /// </summary>
        private IEventSubscription[] _eventSubscriptions = Array.Empty<IEventSubscription>();

        public async Task<PercoEvent> Observe(int? channelID, TimeSpan timeout, CancellationToken cancellationToken)
        {
            EventSubscription sub = Observe();
            // A zero or negative timeout adds no timer, so the wait ends only on a matching event
            // or cancellation.
            if (timeout > TimeSpan.Zero)
                sub = sub.WithTimeout(timeout);
            // Disposing removes the subscription after the first result, so each call waits for
            // one event.
            using (sub)
                return await sub.Events(channelID, cancellationToken).ConfigureAwait(false);
        }

        private EventSubscription Observe()
        {
            var sub = new EventSubscription(x =>
            {
                lock (_syncRoot)
                _eventSubscriptions = _eventSubscriptions.Where(s => s!=x).ToArray();
            });
            lock (_syncRoot)
                _eventSubscriptions = _eventSubscriptions.Append(sub).ToArray();
            return sub;
        }

        public void Process(PercoEvent @event)
        {
            lock (_syncRoot)
            {
                // Holding the lock across delivery keeps a subscription from being removed while
                // events are being handed to it.
                Send(@event, _eventSubscriptions);
            }
        }

        private void Send(PercoEvent @event, IReadOnlyList<IEventSubscription> subscriptions)
        {
            for (int i = 0; i < subscriptions.Count; i++)
            {
                try
                {
                    // False means that subscription's buffer is full and the event is dropped for
                    // it.
                    if (!subscriptions[i].OnEventReceived(@event))
                        LogEventSkipped(@event);
                }
                catch (Exception e)
                {
                    // A failing subscription is logged and the rest still receive the event.
                    Console.WriteLine(e.Message);
                }
            }
        }

        private void LogEventSkipped(PercoEvent @event)
        {
        }
    }
}
