/*
 * End-to-end tests that run the built service as a separate process with HOME pointed at a
 * temporary folder, so its settings file lands there, and that talk to its web API over loopback
 * HTTP. A single AnalyticsStandIn is shared by every test in the class through the xUnit class
 * fixture, so the test that counts persons on it clears them first. StartConfiguredAsync seeds a
 * settings file, gives it a free API port and waits for that port to answer. Settings builds the
 * configuration that points the service at the shared analytics server. The tests cover default
 * startup, refusing a second copy, exiting when the API port is taken, saving settings with a
 * backup, listing channels, and synchronising staff with photos.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TelreRex.Analytics.SDK;
using TelreRex.Analytics.SDK.Http;
using Xunit;
using Gui = PercoIntegrationGUI;

namespace PercoIntegration.Tests
{
    /// <summary>
    /// The service as its Program.Main starts it, with HOME at a temporary folder, against the
    /// analytics server stand-in.
    /// </summary>
    public class ServiceTests : IClassFixture<AnalyticsStandIn>
    {
        // A 1x1 PNG.
        private static readonly byte[] Png = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

        /// <summary>
        /// The fixture instance xUnit creates once and hands to every test in this class.
        /// </summary>
        private readonly AnalyticsStandIn _standIn;

        public ServiceTests(AnalyticsStandIn standIn) => _standIn = standIn;

        /// <summary>
        /// The tests both seed and read the service's settings at this path under HOME.
        /// </summary>
        private static string ConfigFile(TempHome home) => Path.Combine(home.Path, "Torlarex", "PercoIntegration", "server_config.json");

        /// <summary>
        /// HOME redirects where the service reads and writes its settings; the staff file path
        /// reaches the service through an environment variable that is always set.
        /// </summary>
        private static RunningProgram StartService(TempHome home, string staffFile = "") =>
            new RunningProgram("src/PercoIntegration", "PercoIntegration", "",
                new Dictionary<string, string> { ["HOME"] = home.Path, ["PERCO_STAFF_XML"] = staffFile });

        /// <summary>
        /// Starts the service on a free port, with the settings the window would save.
        /// </summary>
        private static async Task<(RunningProgram Service, HttpClient Client)> StartConfiguredAsync(TempHome home,
            Gui.ServerConfig config, string staffFile = "")
        {
            // Replaces any port the caller's config held, so each started service listens on a
            // port of its own.
            config.WebApiPort = RunningProgram.FreePort();
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile(home)));
            File.WriteAllText(ConfigFile(home), JsonConvert.SerializeObject(config));
            var service = StartService(home, staffFile);
            // Waits on the port just written into the file, which answers only if the service read
            // that file.
            await service.WaitForHttpAsync(config.WebApiPort);
            return (service, new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{config.WebApiPort}/") });
        }

        /// <summary>
        /// Only channel 1 is bound to a reader. analyticsPort lets a test aim the service at a port
        /// where nothing listens.
        /// </summary>
        private Gui.ServerConfig Settings(int analyticsPort) => new Gui.ServerConfig
        {
            AnalyticServer = new Gui.AnalyticServerSettings("127.0.0.1", analyticsPort.ToString(), AnalyticsStandIn.Login, AnalyticsStandIn.Password),
            PercoIntegration = new Gui.PercoIntegration("127.0.0.1", "211", "ADMIN", "perco"),
            ChannelBinder = new List<Gui.ChannelBinder> { new Gui.ChannelBinder { ChannelIndex = 1, ReaderName = "Reader 1" } }
        };

        [Fact]
        public async Task StartsWithDefaultsAndRefusesASecondCopy()
        {
            using var home = new TempHome();
            using var service = StartService(home);
            // With no settings file, the service is expected to write defaults that include API
            // port 5010, so this test needs that fixed port to be free.
            await service.WaitForHttpAsync(5010);

            var config = JObject.Parse(File.ReadAllText(ConfigFile(home)));
            Assert.Equal(5010, (int)config["WebApiPort"]);
            Assert.Equal("Integration Server", (string)config["Name"]);

            // Uses the same HOME as the first copy. The second copy must exit within 30 seconds
            // with a nonzero code and name MutexIsOwnedException in its output.
            using var second = StartService(home);
            Assert.True(second.Process.WaitForExit(30000));
            Assert.NotEqual(0, second.Process.ExitCode);
            Assert.Contains(nameof(MutexIsOwnedException), second.Log);
        }

        [Fact]
        public void AServiceWhoseWebApiCannotStartExits()
        {
            using var home = new TempHome();
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile(home)));
            // Sets the API port to the analytics server's port, which is already bound, so the
            // service's web API cannot start there.
            File.WriteAllText(ConfigFile(home), JsonConvert.SerializeObject(new Gui.ServerConfig { WebApiPort = _standIn.Port }));
            using var service = StartService(home);

            Assert.True(service.Process.WaitForExit(30000), service.Log);
            Assert.Equal(1, service.Process.ExitCode);
            // Relies on the exact text the service writes for an unhandled exception.
            Assert.Contains("Unhandled exception! System.AggregateException", service.Log);
        }

        [Fact]
        public async Task SaveSettingsRewritesTheConfigAndKeepsABackup()
        {
            using var home = new TempHome();
            // Starts from an empty ServerConfig, so the file has no analytics server section until
            // save_settings replaces it.
            var (service, client) = await StartConfiguredAsync(home, new Gui.ServerConfig());
            using (service)
            {
                var response = await client.PostAsJsonAsync("perco/save_settings", Settings(_standIn.Port));

                Assert.True(await response.Content.ReadAsAsync<bool>());
                var saved = JsonConvert.DeserializeObject<Gui.ServerConfig>(File.ReadAllText(ConfigFile(home)));
                Assert.Equal(_standIn.Port.ToString(), saved.AnalyticServer.Port);
                Assert.Equal("ADMIN", saved.PercoIntegration.Username);
                Assert.Equal("Reader 1", Assert.Single(saved.ChannelBinder).ReaderName);
                // The backup holds the settings from before the save, which is why its
                // AnalyticServer is null.
                var backup = JsonConvert.DeserializeObject<Gui.ServerConfig>(
                    File.ReadAllText(Path.Combine(Path.GetDirectoryName(ConfigFile(home)), "server_config_backup.json")));
                Assert.Null(backup.AnalyticServer);
            }
        }

        [Fact]
        public async Task ChannelsListsTheAnalyticsServersChannels()
        {
            using var home = new TempHome();
            var (service, client) = await StartConfiguredAsync(home, Settings(_standIn.Port));
            using (service)
            {
                var channels = JsonConvert.DeserializeObject<List<Gui.ChannelInfo>>(await client.GetStringAsync("perco/channels"));

                // Order and values match the channel file that AnalyticsStandIn writes.
                Assert.Equal(new[] { "1 Entrance True", "2 Exit False" }, channels.Select(c => $"{c.Index} {c.Name} {c.IsEnabled}"));
                Assert.Equal("nva://127.0.0.1:8080/1", channels[0].Source);

                // After a freshly freed port is saved as the analytics server's port, the channel
                // request must fail. This shows the service uses the newly saved address without a
                // restart.
                var unreachable = Settings(RunningProgram.FreePort());
                Assert.True(await (await client.PostAsJsonAsync("perco/save_settings", unreachable)).Content.ReadAsAsync<bool>());
                Assert.False((await client.GetAsync("perco/channels")).IsSuccessStatusCode);
            }
        }

        [Fact]
        public async Task SynchronizeCopiesStaffWithPhotosAndDropsPersonsPercoNoLongerLists()
        {
            using var home = new TempHome();
            // Deletes every person on the shared server first, so earlier runs cannot change the
            // counts checked at the end.
            var http = AnalyticServiceHttp.Instance.FaceRecognition;
            foreach (var person in await http.GetAllPersonsAsync(_standIn.Parameters, default))
                await http.DeletePersonAsync(new ModifyObjectRequest { ObjectID = person.PersonID }, _standIn.Parameters, default);
            // Tagged with the same source name the synchronisation uses, but with no matching
            // employee, so the run is expected to delete it; the untagged Visitor below must
            // survive.
            var earlier = await http.AddPersonAsync(new PersonData
            {
                FirstName = "Gone",
                ClassSource = new ClassSource { SourceName = "perco", SourceData = new byte[8] }
            }, _standIn.Parameters, default);
            var other = await http.AddPersonAsync(new PersonData { FirstName = "Visitor" }, _standIn.Parameters, default);

            var staffFile = Path.Combine(home.Path, "staff.xml");
            File.WriteAllBytes(Path.Combine(home.Path, "101.png"), Png);
            File.WriteAllBytes(Path.Combine(home.Path, "102.png"), Png);
            var (service, client) = await StartConfiguredAsync(home, Settings(_standIn.Port), staffFile);
            using (service)
            {
                // The staff file does not exist yet, so the first run reports false.
                Assert.False(JsonConvert.DeserializeObject<bool>(await client.GetStringAsync("perco/synchronize_db")));

                // A photo that is no picture fails the run, and the service lets go of its file.
                File.WriteAllText(staffFile, $@"<staff><employee id_internal=""101"" first_name=""Ivan"" last_name=""Petrov""
  middle_name="""" path_photo=""{staffFile}""/></staff>");
                Assert.False(JsonConvert.DeserializeObject<bool>(await client.GetStringAsync("perco/synchronize_db")));
                // Opening with FileShare.None throws if any handle to the file is still open, so
                // this line is the actual check.
                File.Open(staffFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();

                // Entries 101 and 102 point at the PNG files written earlier. Entry 103 has no
                // photo path, and the final assertion expects it to be left out.
                File.WriteAllText(staffFile, $@"<staff>
  <employee id_internal=""101"" first_name=""Ivan"" last_name=""Petrov"" middle_name=""Sergeevich"" path_photo=""{home.Path}/101.png"">
    <identifiers><identifier identifier=""12345""/></identifiers>
  </employee>
  <employee id_internal=""102"" first_name=""Anna"" last_name=""Smirnova"" middle_name="""" path_photo=""{home.Path}/102.png"">
    <identifiers><identifier identifier=""777""/></identifiers>
  </employee>
  <employee id_internal=""103"" first_name=""Oleg"" last_name=""Ivanov"" middle_name="""" path_photo="""">
    <identifiers><identifier identifier=""555""/></identifiers>
  </employee>
</staff>");
                // Passing the service log as the message shows the service's output if the run
                // fails.
                Assert.True(JsonConvert.DeserializeObject<bool>(await client.GetStringAsync("perco/synchronize_db")), service.Log);
            }

            var persons = await http.GetAllPersonsAsync(_standIn.Parameters, default);
            // SourceData is read as two 32-bit integers: the first four bytes give the internal
            // employee id and the next four the first identifier, so entry 101 yields 101 and
            // 12345.
            var perco = persons.Where(p => p.ClassSource?.SourceName == "perco")
                .Select(p => $"{p.LastName} {p.FirstName} {BitConverter.ToInt32(p.ClassSource.SourceData, 0)} {BitConverter.ToInt32(p.ClassSource.SourceData, 4)}")
                .OrderBy(p => p);
            // Sorted as strings, so the expected order is alphabetical by last name.
            Assert.Equal(new[] { "Petrov Ivan 101 12345", "Smirnova Anna 102 777" }, perco);
            Assert.DoesNotContain(persons, p => p.PersonID == earlier.PersonID);
            // Persons from another source, or with none, are left in place by synchronisation.
            Assert.Contains(persons, p => p.PersonID == other.PersonID);
        }
    }
}
