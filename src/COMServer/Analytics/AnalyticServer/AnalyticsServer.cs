/*
 * Keeps a connection to an analytics server named by a marker and turns its face-identified events
 * into PercoEvent notifications on OnEvent. ConnectAsync checks that the server answers, loads the
 * channel list and starts a background event stream filtered to those channels. A ten-second
 * health check cancels the stream and raises Disconnected when the server stops answering. Uri
 * keeps the marker's own scheme and serves as the public identity and event source prefix, while
 * every request goes over http to the same host and port through RealUri.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using COMServer.Analytics.Events;
using TelreRex.Analytics.SDK;
using TelreRex.Analytics.SDK.Http;

namespace COMServer.Analytics.AnalyticServer
{
    public class AnalyticsServer : IAnalyticsServer, IServer
    {
        /// <summary>
        /// Set only by ConnectAsync; cleared by Disconnect, by a failed health check, or when
        /// RunAsync's stream ends without cancellation.
        /// </summary>
        private bool _isConnected;
        private ServerMarker Marker { get; }
        public Credential Credential { get; }
        public Uri Uri => new UriBuilder(Marker.Scheme, Marker.Host, Marker.Port).Uri;
        private Uri RealUri => new UriBuilder("http", Marker.Host, Marker.Port).Uri;
        private RequestParameters ServerParameter { get; }
        private AnalyticServiceHttp HttpService { get; } = AnalyticServiceHttp.Instance;
        /// <summary>
        /// Each request is bounded twice by this value: once in its RequestParameters and once by a
        /// token cancelled after it.
        /// </summary>
        private TimeSpan Timeout { get; } = TimeSpan.FromSeconds(5);
        private TimeSpan CheckInterval { get; } = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Always None, so the connect attempt made by the constructor cannot be cancelled.
        /// </summary>
        private CancellationToken CancellationToken { get; } = CancellationToken.None;
        private CancellationTokenSource LifeTime { get; } = new CancellationTokenSource();

        /// <summary>
        /// Replaced on each successful connect; cancelling it stops the current stream without
        /// RunAsync raising Disconnected.
        /// </summary>
        private CancellationTokenSource EventStreamTokenSource { get; set; } = new CancellationTokenSource();
        private readonly SemaphoreSlim _connectLock = new SemaphoreSlim(1, 1);
        public event EventHandler<PercoEvent> OnEvent;
        public event EventHandler Disconnected;
        public event EventHandler Connected;

        /// <summary>
        /// Filled by GetChannelsAsync and read by GetFilter to build the stream filter and by
        /// OnEventReceived to find an event's source.
        /// </summary>
        private readonly List<ChannelInfo> _channelInfo = new List<ChannelInfo>();

        public AnalyticsServer(ServerMarker marker, Credential credential)
        {
            Marker = marker ?? throw new ArgumentNullException(nameof(marker));
            Credential = credential ?? throw new ArgumentNullException(nameof(credential));
            // Not awaited, and it runs before ServerParameter is set; connection failures only
            // yield false. The health check runs until Disconnect cancels LifeTime.
            ConnectAsync(CancellationToken);
            CheckActiveConnectionAsync(LifeTime.Token);
            ServerParameter = Setup();
        }

        private RequestParameters Setup()
        {
            return new RequestParameters
            {
                ServerAddress = RealUri,
                User = new ServerUser(Credential.Login, Credential.Password),
                Timeout = Timeout
            };
        }

        public async Task<bool> ConnectAsync(CancellationToken cancellationToken)
        {
            // One call connects at a time; a concurrent call waits and then finds the connection.
            await _connectLock.WaitAsync(cancellationToken);
            try
            {
                // Connects only when the server answers and no connection is marked; a call while
                // already connected returns false.
                if(await CheckAsync() && !_isConnected)
                {
                    // Channels must load before the stream starts because GetFilter builds its
                    // filter from them; if loading throws, the exception leaves ConnectAsync after
                    // the lock is released and _isConnected stays false.
                    await GetChannelsAsync();
                    Connected?.Invoke(this, EventArgs.Empty);
                    _isConnected = true;
                    // A fresh source per connection, because the previous one may already be
                    // cancelled.
                    EventStreamTokenSource = new CancellationTokenSource();
                    // The event stream runs in the background; when it ends or fails by itself
                    // RunAsync marks the connection lost.
                    _ = RunAsync(EventStreamTokenSource.Token);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            finally
            {
                _connectLock.Release();
            }
        }

        public async Task<PersonData> GetPerson(string personID)
        {
            // Each call gets its own token, so a lookup is abandoned after Timeout.
            var timeoutToken = new CancellationTokenSource();
            timeoutToken.CancelAfter(Timeout);
            return await HttpService.FaceRecognition.GetPersonAsync(personID, ServerParameter, timeoutToken.Token);
        }

        public void Disconnect()
        {
            // Stops the health check and the event stream; ConnectAsync starts a new stream.
            LifeTime.Cancel();
            EventStreamTokenSource.Cancel();
            _isConnected = false;
        }

        private async Task CheckActiveConnectionAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Cancellation makes Delay throw OperationCanceledException, which ends the loop
                // inside the unobserved task.
                await Task.Delay(CheckInterval, cancellationToken);

                // Only watches an existing connection; a failure here does not reconnect.
                if (_isConnected)
                {
                    var isActive = await CheckAsync();
                    if (!isActive)
                    {
                        // Cancelling first lets RunAsync see the token cancelled, so Disconnected
                        // is raised only from here.
                        EventStreamTokenSource.Cancel();
                        _isConnected = false;
                        Disconnected?.Invoke(this, EventArgs.Empty);
                    }
                }
            }
        }

        private async Task<bool> CheckAsync()
        {
            RequestParameters parameters = new RequestParameters
            {
                ServerAddress = RealUri,
                User = new ServerUser(Credential.Login, Credential.Password),
                Timeout = Timeout
            };

            try
            {
                var timeoutToken = new CancellationTokenSource();
                timeoutToken.CancelAfter(Timeout);
                // The reply is ignored; answering at all counts as alive, and any exception,
                // including the timeout cancellation, yields false.
                await HttpService.Server.GetServerInfoAsync(parameters, timeoutToken.Token);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private async Task GetChannelsAsync()
        {
            RequestParameters channelInfoRequest = new RequestParameters
            {
                ServerAddress = RealUri,
                User = new ServerUser(Credential.Login, Credential.Password),
                Timeout = Timeout
            };
            try
            {
                var timeoutToken = new CancellationTokenSource();
                timeoutToken.CancelAfter(Timeout);
                var channelInfo = await HttpService.Channels.GetAnalyticsChannelsInfoAsync(channelInfoRequest, timeoutToken.Token);
                // Appends to the existing list rather than replacing it.
                _channelInfo.AddRange(channelInfo);
            }
            catch (Exception e)
            {
                // Logged and rethrown so ConnectAsync fails instead of connecting without
                // channels.
                Console.WriteLine(e.Message);
                throw;
            }
        }

        private async Task RunAsync(CancellationToken cancellationToken)
        {
            // One ChannelFilter per loaded channel; with no channels the filter lists none.
            EventsStreamFilter filter = GetFilter();

            LowMemoryAllocationEventsStreamReader reader =
                new LowMemoryAllocationEventsStreamReader(RealUri, new ServerUser(Credential.Login, Credential.Password), filter);
            reader.EventReceived += OnEventReceived;
            try
            {
                await reader.StartAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // Detaching keeps the finished reader from calling into this server again.
                reader.EventReceived -= OnEventReceived;
                // A stream that ends or fails without being cancelled has lost the connection.
                if (!cancellationToken.IsCancellationRequested)
                {
                    _isConnected = false;
                    Disconnected?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        private void OnEventReceived(object sender, AnalyticsEvent ev)
        {
            // Only FaceIdentifiedEvent is forwarded; every other event type is dropped.
            if (ev is FaceIdentifiedEvent faceIdentifiedEvent)
            {
                var channel = _channelInfo.FirstOrDefault(x => x.Index == faceIdentifiedEvent.ChannelID);
                string source = channel?.Source;
                string markerString = source != null ? source.ConvertMarker() : String.Empty;

                PercoEvent percoEvent = new PercoEvent(ev.Event)
                {
                    ChannelId = ev.ChannelID,
                    Source = Uri + "; " + markerString,
                    Id = ev.ID,
                    ObjectId = ev.ObjectID,
                    Timestamp = ev.Timestamp,
                    PersonID = faceIdentifiedEvent.PersonID
                };
                // Raised synchronously on the stream reader's thread, so a slow handler delays the
                // next event.
                OnEvent?.Invoke(this, percoEvent);
            }
        }

        private EventsStreamFilter GetFilter()
        {
            return new EventsStreamFilter
            {
                ChannelFilters = _channelInfo.Select(ch => new ChannelFilter
                {
                    ChannelID = ch.Index,
                    Events = new List<FilterEventSettings>
                    {
                        new FilterEventSettings
                        {
                            // Pictures are left out, so events carry identifiers only.
                            EventType = EventType.FaceIdentified,
                            IncludeObjectPicture = false,
                            IncludeScenePicture = false
                        }
                    },
                }).ToList()
            };
        }
    }
}
