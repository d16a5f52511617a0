/*
 * Keeps a live link to an analytics server over HTTP. It probes the server with a server-info
 * request, loads the server's channel list, and then opens an event stream filtered to
 * face-identified events on those channels. Each such event is re-raised as a VelvivikEvent
 * through OnEvent. A background loop re-probes every ten seconds while connected; on failure it
 * cancels the stream and raises Disconnected. ConnectAsync, Disconnect, the loop and the stream
 * task all share _isConnected and EventStreamTokenSource, and channels must be loaded before the
 * stream starts because both the filter and the event source lookup read them.
 */
using TelreRex.Analytics.SDK;
using TelreRex.Analytics.SDK.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using COMServer.Analytics.Events;


namespace COMServer.Analytics.AnalyticServer
{
    public class AnalyticsServer : IAnalyticsServer
    {
        private AnalyticServiceHttp HttpService { get; } = AnalyticServiceHttp.Instance;
        /// <summary>
        /// Five seconds bounds every request twice: once as the Timeout in the request parameters
        /// and once through CancelAfter on the per-call token source.
        /// </summary>
        private TimeSpan Timeout { get; } = TimeSpan.FromSeconds(5);
        private TimeSpan CheckInterval { get; } = TimeSpan.FromSeconds(10);
        /// <summary>
        /// CancellationToken.None, so the constructor's connect attempt cannot be cancelled while
        /// it waits for the lock.
        /// </summary>
        private CancellationToken CancellationToken { get; } = CancellationToken.None;
        /// <summary>
        /// Cancelled only by Disconnect and, being get-only, never replaced, so the health loop
        /// started in the constructor is the only one.
        /// </summary>
        private CancellationTokenSource LifeTime { get; } = new CancellationTokenSource();

        /// <summary>
        /// Replaced on each successful connect; the first instance lets Disconnect and the health
        /// loop call Cancel before any stream has started.
        /// </summary>
        private CancellationTokenSource EventStreamTokenSource { get; set; } = new CancellationTokenSource();
        private readonly SemaphoreSlim _connectLock = new SemaphoreSlim(1, 1);

        public event EventHandler<COMServer.Analytics.Events.VelvivikEvent>? OnEvent;
        public event EventHandler? Disconnected;
        public event EventHandler? Connected;

        /// <summary>
        /// Filled by GetChannelsAsync and read by GetFilter and OnEventReceived.
        /// </summary>
        private readonly List<ChannelInfo> _channelInfo = new List<ChannelInfo>();

        private ServerMarker Marker { get; }
        public Credential Credential { get; }

        public Uri Uri => new UriBuilder(Marker.Scheme, Marker.Host, Marker.Port).Uri;

        private Uri RealUri => new UriBuilder("http", Marker.Host, Marker.Port).Uri;
        private RequestParameters ServerParameter { get; }



        /// <summary>
        /// Set by ConnectAsync; cleared by Disconnect, by a failed probe in the health loop, and by
        /// a stream that ends on its own.
        /// </summary>
        private bool _isConnected;
        
        public AnalyticsServer(ServerMarker marker, Credential credential)
        {
            Marker = marker ?? throw new ArgumentNullException(nameof(marker));
            Credential = credential ?? throw new ArgumentNullException(nameof(credential));
            // The connect task is not awaited, so the constructor returns before the probe and
            // channel load finish. The health check runs until Disconnect cancels LifeTime.
            ConnectAsync(CancellationToken);
            CheckActiveConnectionAsync(LifeTime.Token);
            ServerParameter = Setup();
        }
        private RequestParameters Setup()
            => new RequestParameters
            {
                ServerAddress = RealUri,
                User = new ServerUser(Credential.Login, Credential.Password),
                Timeout = Timeout
            };

        /// <summary>
        /// Connects only when the probe succeeds and no connection is already up. The channel list
        /// is loaded before Connected is raised and before the stream filter is built from it.
        /// Returns false when the server is unreachable or already connected. One call connects at
        /// a time; a concurrent call waits for it.
        /// </summary>
        public async Task<bool> ConnectAsync(CancellationToken cancellationToken)
        {
            // Awaited outside try so that a cancelled wait, which throws without taking the lock,
            // never reaches the Release in finally.
            await _connectLock.WaitAsync(cancellationToken);
            try
            {
                // The probe runs before the flag is checked, so even a call made while already
                // connected sends one server-info request.
                if (await CheckAsync() && !_isConnected)
                {
                    // Rethrows on failure, so the exception leaves ConnectAsync with the lock
                    // released, no Connected event raised and the flag still false.
                    await GetChannelsAsync();

                    Connected?.Invoke(this, EventArgs.Empty);

                    _isConnected = true;

                    // A source cancelled by Disconnect or the health loop cannot be reset, so each
                    // stream gets a new one.
                    EventStreamTokenSource = new CancellationTokenSource();

                    // Not awaited: the stream runs in the background, and its end is reported only
                    // through RunAsync's finally.
                    var _ = RunAsync(EventStreamTokenSource.Token);

                    return true;
                }

                return false;
            }
            finally
            {
                _connectLock.Release();
            }
        }

        public async Task<PersonData> GetPerson(string personID)
        {
            // A per-call source, so each person lookup is cut off after Timeout.
            var timeoutToken = new CancellationTokenSource();
            timeoutToken.CancelAfter(Timeout);
            return await HttpService.FaceRecognition.GetPersonAsync(personID, ServerParameter, timeoutToken.Token);
        }

        /// <summary>
        /// Stops the health check and the event stream; ConnectAsync starts a new stream.
        /// </summary>
        public void Disconnect()
        {
            LifeTime.Cancel();
            EventStreamTokenSource.Cancel();
            _isConnected = false;
        }

        private async Task CheckActiveConnectionAsync(CancellationToken cancellationToken)
        {
            while (true)
            {
                // With the LifeTime token this delay is the loop's only exit: after Disconnect it
                // throws and the task ends cancelled.
                await Task.Delay(CheckInterval, cancellationToken);

                // Probes only while connected; this loop detects a lost connection but never
                // reconnects.
                if (!_isConnected)
                    continue;

                if (!await CheckAsync())
                {
                    // Cancelling first makes RunAsync's finally see a requested cancellation and
                    // stay silent, so Disconnected is raised once, here.
                    EventStreamTokenSource.Cancel();
                    _isConnected = false;
                    Disconnected?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        private async Task<bool> CheckAsync()
        {
            var parameters = new RequestParameters
            {
                ServerAddress = RealUri,
                User = new ServerUser(Credential.Login, Credential.Password),
                Timeout = Timeout
            };

            try
            {
                var token = new CancellationTokenSource();
                token.CancelAfter(Timeout);
                await HttpService.Server.GetServerInfoAsync(parameters, token.Token);
                return true;
            }
            catch (Exception)
            {
                // Any failure, including the timeout cancelling the token, counts as unreachable.
                return false;
            }
        }

        private async Task GetChannelsAsync()
        {
            var channelInfoRequest = new RequestParameters
            {
                ServerAddress = RealUri,
                User = new ServerUser(Credential.Login, Credential.Password),
                Timeout = Timeout
            };
            try
            {
                var token = new CancellationTokenSource();
                token.CancelAfter(Timeout);
                var analyticsChannels =
                    await HttpService.Channels.GetAnalyticsChannelsInfoAsync(channelInfoRequest, token.Token);
                _channelInfo.AddRange(analyticsChannels);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // Rethrown so that ConnectAsync aborts before raising Connected.
                throw;
            }
        }

        /// <summary>
        /// The handler is detached in finally so a stopped or failed stream stops forwarding
        /// events. A stream that ends or fails by itself, not cancelled, loses the connection.
        /// </summary>
        private async Task RunAsync(CancellationToken cancellationToken)
        {
            var filter = GetFilter();

            var reader = new LowMemoryAllocationEventsStreamReader(RealUri,
                new ServerUser(Credential.Login, Credential.Password), filter);

            reader.EventReceived += OnEventReceived;

            try
            {
                await reader.StartAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                reader.EventReceived -= OnEventReceived;
                if (!cancellationToken.IsCancellationRequested)
                {
                    _isConnected = false;
                    Disconnected?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        private void OnEventReceived(object? sender, AnalyticsEvent ev)
        {
            // Only face-identified events are forwarded; all others are dropped.
            if (ev is not FaceIdentifiedEvent parsedEvent)
                return;

            // The channel is matched by Index; an event from a channel not in the loaded list gets
            // a null source.
            var source = _channelInfo.FirstOrDefault(x => x.Index == parsedEvent.ChannelID)?.Source;

            // Source becomes the server Uri, then "; ", then the converted marker, with nothing
            // after the separator when no source was found.
            var marker = source is not null ? MarkerConverter.ConvertMarker(source!) : String.Empty;
            var velvivikEvent = new Analytics.Events.VelvivikEvent(parsedEvent.Event)
            {
                ChannelId = parsedEvent.ChannelID,
                Source = $"{Uri}; {marker}",
                Id = parsedEvent.ID,
                ObjectId = parsedEvent.ObjectID,
                Timestamp = parsedEvent.Timestamp,
                PersonID = parsedEvent.PersonID
            };
           

            OnEvent?.Invoke(this, velvivikEvent);
        }

        /// <summary>
        /// Builds one filter per loaded channel, each asking only for face-identified events
        /// without object or scene pictures, so the stream covers just the channels known at
        /// connect time.
        /// </summary>
        private EventsStreamFilter GetFilter() => new()
        {
            ChannelFilters = _channelInfo.Select(ch => new ChannelFilter()
            {
                ChannelID = ch.Index,
                Events = new List<FilterEventSettings>()
                {
                    new FilterEventSettings()
                    {
                        EventType = EventType.FaceIdentified,
                        IncludeObjectPicture = false,
                        IncludeScenePicture = false
                    }
                }
            }).ToList()
        };
    }

}
