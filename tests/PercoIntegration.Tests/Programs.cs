/*
 * Starts the solution's built programs as child dotnet processes from the build output next to
 * this test assembly, gathers their standard output and error into one shared log, and stops them
 * on dispose. FreePort returns a loopback port number for a program to listen on, and
 * WaitForHttpAsync polls that port until something answers. AnalyticsStandIn builds on
 * RunningProgram: it writes a two-channel JSON file to a temporary path, launches the
 * stubs/AnalyticsServer program on a free port with fixed credentials, and blocks until it
 * answers. It then offers a camera call and SDK request parameters aimed at that server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using TelreRex.Analytics.SDK.Http;
using Xunit;

namespace PercoIntegration.Tests
{
    /// <summary>
    /// One of the solution's programs, started from its own build output as a process.
    /// </summary>
    public sealed class RunningProgram : IDisposable
    {
        // This assembly runs from tests/PercoIntegration.Tests/bin/<Configuration>/<framework>/.
        private static readonly DirectoryInfo Output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/', '\\'));
        /// <summary>
        /// Five Parent steps climb from the framework folder past configuration, bin, the test
        /// project and tests to the repository root; a different output depth would point Root
        /// somewhere else.
        /// </summary>
        private static readonly string Root = Output.Parent.Parent.Parent.Parent.Parent.FullName;

        private readonly Process _process;
        /// <summary>
        /// Both asynchronous read handlers write here from other threads, so every access locks on
        /// this builder.
        /// </summary>
        private readonly StringBuilder _output = new StringBuilder();

        public RunningProgram(string projectFolder, string name, string arguments, IDictionary<string, string> environment = null)
        {
            // Reuses this assembly's configuration and framework folder names, so the started
            // program must be built with the same configuration and target framework as the tests.
            var folder = Path.Combine(Root, projectFolder, "bin", Output.Parent.Name, Output.Name);
            var start = new ProcessStartInfo("dotnet", $"{name}.dll {arguments}")
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Entries override inherited variables of the same name; a null dictionary leaves the
            // inherited environment unchanged.
            foreach (var (key, value) in environment ?? new Dictionary<string, string>())
                start.Environment[key] = value;
            _process = new Process { StartInfo = start };
            // e.Data is null when the stream closes, and AppendLine then adds only an empty line.
            _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.Start();
            // Reading can only begin after Start; until it does, nothing drains the redirected
            // pipes.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public string Log { get { lock (_output) return _output.ToString(); } }

        public Process Process => _process;

        public static int FreePort()
        {
            // Port 0 makes the operating system pick an unused port; the listener is stopped
            // straight away so the caller can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Waits until the program answers any HTTP request on the port.
        /// </summary>
        public async Task WaitForHttpAsync(int port)
        {
            using var client = new HttpClient();
            // 150 tries with 200 ms pauses give roughly 30 seconds. Any HTTP response counts as an
            // answer, even an error status, because GetAsync does not throw on status codes; only
            // connection failures lead to a retry.
            for (var i = 0; i < 150; i++)
            {
                // Fails at once with the collected log if the program has already exited, rather
                // than waiting out all the tries.
                Assert.False(_process.HasExited, Log);
                try
                {
                    await client.GetAsync($"http://127.0.0.1:{port}/");
                    return;
                }
                catch (HttpRequestException)
                {
                    await Task.Delay(200);
                }
            }
            Assert.Fail("No answer on port " + port + Environment.NewLine + Log);
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree. WaitForExit without a timeout also waits for
            // the redirected streams to finish, so Log is complete afterwards.
            if (!_process.HasExited)
                _process.Kill(true);
            _process.WaitForExit();
            _process.Dispose();
        }
    }

    /// <summary>
    /// The analytics server stand-in on a loopback port, with two channels.
    /// </summary>
    public sealed class AnalyticsStandIn : IDisposable
    {
        public const string Login = "admin";
        public const string Password = "secret";
        /// <summary>
        /// GetTempFileName creates an empty file; the constructor fills it and Dispose deletes it.
        /// </summary>
        private readonly string _channels = Path.GetTempFileName();
        private readonly RunningProgram _program;

        public AnalyticsStandIn()
        {
            // Channel 1 is enabled and channel 2 is disabled; ServiceTests expects these exact
            // values to come back through the service.
            File.WriteAllText(_channels, "[ { \"Index\": 1, \"Name\": \"Entrance\", \"IsEnabled\": true, \"Source\": \"nva://127.0.0.1:8080/1\" }," +
                " { \"Index\": 2, \"Name\": \"Exit\", \"IsEnabled\": false, \"Source\": \"nva://127.0.0.1:8080/2\" } ]");
            _program = new RunningProgram("stubs/AnalyticsServer", "AnalyticsServer",
                $"--urls http://127.0.0.1:{Port} --login {Login} --password {Password} --channels {_channels}");
            // Blocks because a constructor cannot await. Port already has a value here, since
            // property initializers run before the constructor body.
            _program.WaitForHttpAsync(Port).GetAwaiter().GetResult();
        }

        public int Port { get; } = RunningProgram.FreePort();

        /// <summary>
        /// Shows the person's face to the channel's camera; answers how many open readers got it.
        /// </summary>
        public async Task<int> ShowFaceAsync(string person, int channel)
        {
            using var camera = new HttpClient();
            camera.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes($"{Login}:{Password}")));
            // Basic authentication uses the same login and password the server was started with.
            // The reply body is parsed as an integer, so an answer that is not a number throws.
            var answer = await camera.PostAsync($"http://127.0.0.1:{Port}/camera/face_identified?person={person}&channel={channel}", null);
            return int.Parse(await answer.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Builds a new object on each read, for the SDK's HTTP calls, with the same port and
        /// credentials and a 10 second timeout.
        /// </summary>
        public RequestParameters Parameters => new RequestParameters
        {
            ServerAddress = new Uri($"http://127.0.0.1:{Port}"),
            User = new ServerUser(Login, Password),
            Timeout = TimeSpan.FromSeconds(10)
        };

        public void Dispose()
        {
            // Stops the program before deleting the channel file it was given.
            _program.Dispose();
            File.Delete(_channels);
        }
    }
}
