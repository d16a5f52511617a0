/*
 * Hands each incoming PercoEvent to short-lived waiters. A caller of the public Observe registers
 * a subscription, waits for a matching event, and the subscription removes itself when disposed.
 * Process offers each event to every registered subscription. The subscription list is an array
 * that is replaced as a whole under a lock, so each delivery works on a stable snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace COMServer.Analytics.Events
{
    public class EventPusher : IEventsPusher
    {
        private readonly object _syncRoot = new();
        /// <summary>
        /// The array is never changed in place, only replaced, so an array already passed to Send
        /// is unaffected by later adds or removals.
        /// </summary>
        private IEventSubscription[] _eventSubscriptions = Array.Empty<IEventSubscription>();

        public EventPusher()
        {
        }

        private EventSubscription Observe()
        {
            var eventSubscription = new EventSubscription(x =>
            {
                lock (_syncRoot)
                {
                    _eventSubscriptions = _eventSubscriptions
                        .Where(s => !ReferenceEquals(s, x))
                        .ToArray();
                }
            });

            lock (_syncRoot)
            {
                _eventSubscriptions = _eventSubscriptions
                    .Append(eventSubscription)
                    .ToArray();
            }

            return eventSubscription;
        }

        public async Task<PercoEvent?> Observe(int? channelID, TimeSpan timeout, CancellationToken cancellationToken)
        {
            var subscription = Observe();

            if (timeout > TimeSpan.Zero)
                subscription = subscription.WithTimeout(timeout);

            using (subscription)
            {
                var result = await subscription.Events(channelID, cancellationToken)
                                               .ConfigureAwait(false);

                return result;
            }
        }

        public void Process(PercoEvent @event)
        {
            // Delivery holds the same lock as adding and removing, so a new registration waits
            // until every subscriber has been offered the event. Monitor is reentrant, so a
            // subscriber that removes itself during delivery on this thread does not deadlock.
            lock (_syncRoot)
            {
                Send(@event, _eventSubscriptions);
            }
        }

        private void Send(PercoEvent @event, IReadOnlyList<IEventSubscription> subscriptions)
        {
            foreach (var subscription in subscriptions)
            {
                // A subscriber that throws is caught and its message is written to the console, so
                // the remaining subscribers still receive the event.
                try
                {
                    var notifyResult = subscription.OnEventReceived(@event);

                    if (!notifyResult)
                    {
                        LogEventSkipped(@event);
                    }
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(ex.Message);
                }
            }
        }

        private void LogEventSkipped(PercoEvent @event)
        {
        }
    }
}
