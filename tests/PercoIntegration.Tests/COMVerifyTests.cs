using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using COMServer;
using COMServer.Analytics.AnalyticServer;
using TelreRex.Analytics.SDK;
using TelreRex.Analytics.SDK.Http;
using Xunit;

namespace PercoIntegration.Tests
{
    /// <summary>
    /// COMVerify as PERCo creates it, with HOME at a folder whose server_config.json points at the
    /// analytics server stand-in and binds "Reader 1" to channel 1.
    /// </summary>
    public class COMVerifyTests : IClassFixture<AnalyticsStandIn>
    {
        /// <summary>
        /// The value both ref strings start with, so a test can tell whether Verify wrote to them.
        /// </summary>
        private const string Unchanged = "as passed";
        private readonly AnalyticsStandIn _standIn;

        public COMVerifyTests(AnalyticsStandIn standIn) => _standIn = standIn;

        private TempHome PrepareHome()
        {
            // The file is written before each test creates its COMVerify. Port is given as a JSON
            // string.
            var home = new TempHome("HOME");
            var folder = Directory.CreateDirectory(Path.Combine(home.Path, "Torlarex", "PercoIntegration"));
            File.WriteAllText(Path.Combine(folder.FullName, "server_config.json"),
                $"{{ \"AnalyticServer\": {{ \"Host\": \"127.0.0.1\", \"Port\": \"{_standIn.Port}\", \"Login\": \"{AnalyticsStandIn.Login}\"," +
                $" \"Password\": \"{AnalyticsStandIn.Password}\" }}, \"ChannelBinder\": [ {{ \"ChannelIndex\": 1, \"ReaderName\": \"Reader 1\" }} ] }}");
            return home;
        }

        /// <summary>
        /// With percoSource false the person has no ClassSource at all, the case Verify answers
        /// with its not-bound reason.
        /// </summary>
        private async Task<string> AddPersonAsync(byte[] sourceData, bool percoSource = true)
        {
            var person = new PersonData
            {
                FirstName = "Test",
                ClassSource = percoSource ? new ClassSource { SourceName = "perco", SourceData = sourceData } : null
            };
            return (await AnalyticServiceHttp.Instance.FaceRecognition.AddPersonAsync(person, _standIn.Parameters, default)).PersonID;
        }

        /// <summary>
        /// Card(101, 12345) gives eight bytes, the two integers in the machine's byte order: on a
        /// little-endian machine 65 00 00 00 39 30 00 00. The identifier "12345" matches the second
        /// one.
        /// </summary>
        private static byte[] Card(int idInternal, int card)
        {
            var data = new byte[8];
            BitConverter.GetBytes(idInternal).CopyTo(data, 0);
            BitConverter.GetBytes(card).CopyTo(data, 4);
            return data;
        }

        /// <summary>
        /// Calls Verify and, while it waits, shows the faces to the cameras in turn, again and again.
        /// </summary>
        private async Task<(int Result, string DenyReason, string ErrorMessage)> VerifyAsync(ICOMVerify verify, string identifier,
            int timeout, string reader, params (string Person, int Channel)[] faces)
        {
            // Verify blocks until it answers or times out, so it runs on the pool while this
            // method feeds faces.
            var call = Task.Run(() =>
            {
                string denyReason = Unchanged, errorMessage = Unchanged;
                var result = verify.Verify(identifier, timeout, reader, 0, ref denyReason, ref errorMessage);
                return (result, denyReason, errorMessage);
            });
            // The 30-second cap keeps the loop finite if Verify hangs. The 10-second WaitAsync
            // then fails the test with a TimeoutException instead of waiting forever.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!call.IsCompleted && DateTime.UtcNow < deadline)
            {
                foreach (var (person, channel) in faces)
                    await _standIn.ShowFaceAsync(person, channel);
                // Waits at most 200 ms, less once Verify returns, so faces keep arriving for the
                // whole of Verify's wait.
                await Task.WhenAny(call, Task.Delay(200));
            }
            var answer = await call.WaitAsync(TimeSpan.FromSeconds(10));
            // Faces still on the way end up with no one waiting.
            await Task.Delay(300);
            return answer;
        }

        [Fact]
        public async Task MatchingCardIsConfirmed()
        {
            using var home = PrepareHome();
            var person = await AddPersonAsync(Card(101, 12345));
            ICOMVerify verify = new COMVerify();

            var answer = await VerifyAsync(verify, "12345", 10, "Reader 1", (person, 1));

            Assert.Equal((0, Unchanged, Unchanged), answer);
        }

        [Fact]
        public async Task DenyReasonsAndErrors()
        {
            using var home = PrepareHome();
            var matching = await AddPersonAsync(Card(101, 12345));
            var other = await AddPersonAsync(Card(102, 777));
            var unbound = await AddPersonAsync(null, percoSource: false);
            var shortData = await AddPersonAsync(new byte[] { 1, 2, 3, 4 });
            ICOMVerify verify = new COMVerify();

            // A reader with no bound channel is refused without any face being shown.
            Assert.Equal((0, "Данный считыватель не привязан к камере", Unchanged), await VerifyAsync(verify, "12345", 10, "Reader 9"));
            // With no faces and a 3-second timeout, Verify gives up with the no-face reason.
            Assert.Equal((0, "Лицо не обнаружено", Unchanged), await VerifyAsync(verify, "12345", 3, "Reader 1"));
            Assert.Equal((0, "Личность не подтверждена", Unchanged), await VerifyAsync(verify, "12345", 10, "Reader 1", (other, 1)));
            Assert.Equal((0, "Персона не привязана к Perco", Unchanged), await VerifyAsync(verify, "12345", 10, "Reader 1", (unbound, 1)));

            // Four bytes are too few for the eight-byte card layout. This is an error, result 1
            // with a message, not a refusal, so the deny reason stays untouched.
            var (result, denyReason, errorMessage) = await VerifyAsync(verify, "12345", 10, "Reader 1", (shortData, 1));
            Assert.Equal((1, Unchanged), (result, denyReason));
            Assert.NotEqual(Unchanged, errorMessage);

            // A face on another channel does not end the wait for this reader's channel, nor keep it
            // going past its timeout.
            Assert.Equal((0, Unchanged, Unchanged), await VerifyAsync(verify, "12345", 10, "Reader 1", (other, 2), (matching, 1)));
            // Faces only on channel 2 must not stretch the 3-second wait. The 10-second bound
            // leaves room for the test's own 30-second loop to end once Verify has returned.
            var watch = Stopwatch.StartNew();
            Assert.Equal((0, "Лицо не обнаружено", Unchanged), await VerifyAsync(verify, "12345", 3, "Reader 1", (other, 2)));
            Assert.InRange(watch.Elapsed.TotalSeconds, 0, 10);

            // The IDispatch name lookup must map Verify to dispatch id 123.
            var dispIds = new int[1];
            var iid = Guid.Empty;
            verify.GetIDsOfNames(ref iid, new[] { "Verify" }, 1, 0, dispIds);
            Assert.Equal(123, dispIds[0]);
        }

        /// <summary>
        /// Shows faces on channel 1 until as many open event streams as expected get one.
        /// </summary>
        private static async Task<int> StreamsAsync(AnalyticsStandIn standIn, int expected)
        {
            // Starting at -1 makes the first try run for any expected count. There are up to 50
            // tries 100 ms apart, about five seconds, and each returns how many open streams got
            // the face.
            var streams = -1;
            for (var i = 0; i < 50 && streams != expected; i++, await Task.Delay(100))
                streams = await standIn.ShowFaceAsync("1", 1);
            return streams;
        }

        [Fact]
        public async Task AnalyticsServerConnectsOnceAndLosesTheConnectionOnDisconnectOrWhenTheServerStops()
        {
            var disconnected = new TaskCompletionSource();
            var standIn = new AnalyticsStandIn();
            try
            {
                // The constructor already starts a connection, which the next call waits for.
                var server = new AnalyticsServer(new ServerMarker("nva", "127.0.0.1", (ushort)standIn.Port),
                    new Credential(AnalyticsStandIn.Login, AnalyticsStandIn.Password));
                server.Disconnected += (_, _) => disconnected.TrySetResult();

                // The constructor's connect is still on its way: this one waits for it and connects no more.
                Assert.False(await server.ConnectAsync(default));
                // Exactly one stream shows that the two connects opened only one connection.
                Assert.Equal(1, await StreamsAsync(standIn, 1));

                server.Disconnect();
                Assert.Equal(0, await StreamsAsync(standIn, 0));
                // True here, unlike the first call, because this call made a new connection
                // itself.
                Assert.True(await server.ConnectAsync(default));
                Assert.Equal(1, await StreamsAsync(standIn, 1));
            }
            finally
            {
                standIn.Dispose();
            }
            // The server stopped: its event stream ended, well before the health check would notice.
            await disconnected.Task.WaitAsync(TimeSpan.FromSeconds(5));
        }
    }
}
