/*
 * Buffers events from any number of producers in a bounded queue and lets a single consumer await
 * the next event for one channel ID. OnEventReceived counts events on the awaited channel. The
 * optional WithTimeout loop resets that count each interval and, if it was zero, queues a null
 * that makes Events return null. Dispose runs the owner's callback, then cancels the loop.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using TelreRex.Analytics.SDK;

namespace COMServer.Analytics.Events
{
    public class EventSubscription : IEventSubscription, IDisposable
    {
        private const int Capacity = 100;
        /// <summary>
        /// Cancelled by Dispose, which makes the Task.Delay in the timeout loop throw and so ends
        /// that loop.
        /// </summary>
        private readonly CancellationToken _ct;
        private readonly CancellationTokenSource _cts;
        private readonly Channel<PercoEvent> _channel;
        private readonly Action<EventSubscription> _onDispose;
        /// <summary>
        /// Counts events on the awaited channel since the last timeout tick; Interlocked is used
        /// because producers and the timer loop touch it from different threads.
        /// </summary>
        private int _eventCount = 0;
        /// <summary>
        /// Set by Events and stays null until then.
        /// </summary>
        private int? _channelID;

        public EventSubscription(Action<EventSubscription> onDispose)
        {
            _cts = new CancellationTokenSource();
            _channel = Channel.CreateBounded<PercoEvent>(new BoundedChannelOptions(Capacity)
            {
                AllowSynchronousContinuations = false,
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.Wait,
            });
            _onDispose = onDispose ?? throw new ArgumentNullException(nameof(onDispose));
            this._ct = _cts.Token;

        }

        public void Dispose()
        {
            _onDispose(this);
            _cts.Cancel();
            _cts.Dispose();
        }

        /// <summary>
        /// An event that arrives while the queue holds 100 items is dropped and false is returned,
        /// because TryWrite does not wait. Only an event on the awaited channel counts as activity
        /// for the timeout.
        /// </summary>
        public bool OnEventReceived(PercoEvent @event)
        {
            if (@event.ChannelId == _channelID)
                Interlocked.Increment(ref _eventCount);
            return _channel.Writer.TryWrite(@event);
        }

        /// <returns>следующее событие, полученное каналом с ID channelID, или null по таймауту</returns>
        public async Task<PercoEvent> Events(int? channelID, CancellationToken cancellationToken)
        {
            _channelID = channelID;
            // Events for other channels that are read here are discarded, not kept for later
            // calls; cancellation of the token ends the wait with an exception instead of null.
            while (await _channel.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
                while (_channel.Reader.TryRead(out PercoEvent? @event))
                    if (@event is null) return null;
                    else if (@event.ChannelId == channelID) return @event;

            return null;
        }

        public EventSubscription WithTimeout(TimeSpan timeout)
        {
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    await Task.Delay(timeout, _ct).ConfigureAwait(false);

                    // Example: with a 5 second timeout, two matching events in an interval leave
                    // the count at 2 and nothing is queued; an interval with none queues null, so
                    // a waiting Events returns null.
                    if (Interlocked.Exchange(ref _eventCount, 0) < 1)
                        _channel.Writer.TryWrite(null);
                }
            }, _ct);

            return this;
        }
    }
}
