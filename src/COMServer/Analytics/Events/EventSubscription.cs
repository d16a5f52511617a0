/*
 * Buffers events for one waiter in a bounded channel and hands back the first one for a requested
 * channel. A timeout, if set, writes a null marker into the channel, which ends the wait with
 * null. Dispose runs the owner's removal callback and stops the timer.
 */
using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace COMServer.Analytics.Events
{
    public class EventSubscription: IEventSubscription, IDisposable
    {
        /// <summary>
        /// At most 100 events wait unread; beyond that OnEventReceived refuses new ones.
        /// </summary>
        private const int Capacity = 100;

        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly Channel<PercoEvent> _channel = Channel.CreateBounded<PercoEvent>(new BoundedChannelOptions(Capacity)
        {
            AllowSynchronousContinuations = false,
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait
        });
        private int _eventCount;
        private readonly CancellationToken _ct;
        private readonly Action<EventSubscription> _onDispose;

        public EventSubscription(Action<EventSubscription> onDispose)
        {
            _onDispose = onDispose ?? throw new ArgumentNullException(nameof(onDispose));
            _ct = _cts.Token;
        }

        public EventSubscription WithTimeout(TimeSpan timeout)
        {
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    await Task.Delay(timeout, _ct).ConfigureAwait(false);
                    // Exchange resets the counter each interval; an interval whose count was below
                    // one writes the null marker.
                    if (Interlocked.Exchange(ref _eventCount, 0) < 1)
                    {
                        // TryWrite fails silently on a full buffer, so the marker can be lost when
                        // 100 events are already queued.
                        _channel.Writer.TryWrite(null);
                    }
                }
                // ReSharper disable once FunctionNeverReturns
            }, _ct);
            return this;
        }

        public void Dispose()
        {
            // Removes itself from the owner first so no further events are written after the timer
            // stops.
            _onDispose(this);
            _cts.Cancel();
            _cts.Dispose();
        }

        public bool OnEventReceived(PercoEvent @event)
        {
            // TryWrite never waits, so the Wait full mode has no effect here; a full buffer
            // returns false.
            return _channel.Writer.TryWrite(@event);
        }

        public async Task<PercoEvent> Events(int? channelID, CancellationToken cancellationToken)
        {
            while (await _channel.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
            {
                while (_channel.Reader.TryRead(out var item))
                {
                    // A null item is the timeout marker and ends the wait.
                    if (item is null)
                        return null;

                    // Events for other channels are consumed and discarded, not kept for a later
                    // call.
                    if (item.ChannelId != channelID)
                        continue;

                    return item;
                }
            }

            return null;
        }
    }
}
