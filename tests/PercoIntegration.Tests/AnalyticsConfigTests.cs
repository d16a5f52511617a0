/*
 * Tests the JSON configuration store of the analytics side and the converters it uses.
 * AppConfiguration keeps server_config.json in a folder under HOME and creates the file on
 * construction if there is none. It saves a channel's detectors, triggers and actions under a type
 * tag, keeps a backup copy of the previous file, and reads them back as the right subclasses. An
 * unknown or missing tag reads as a null entry. TryUpdate takes only a clone, and
 * ServerInformationChanged fires only on a real change. The drawing converters write Color,
 * PointF, SizeF, RectangleF and byte[,] as text, and turn malformed text into Empty or null.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using TelreRex.Analytics.Config;
using TelreRex.Analytics.Core;
using TelreRex.Analytics.Core.Configuration;
using Xunit;
using ColorConverter = TelreRex.Analytics.Config.ColorConverter;
using SizeFConverter = TelreRex.Analytics.Config.SizeFConverter;

namespace PercoIntegration.Tests
{
    public class AnalyticsConfigTests
    {
        /// <summary>
        /// The per-test folder the configuration is expected in, under the temporary HOME, so each
        /// test starts with no file.
        /// </summary>
        private static string ConfigDir(TempHome home) => Path.Combine(home.Path, "Torlarex", "Analytics");

        [Fact]
        public void SavesAndReloadsTaggedDetectorsTriggersAndActions()
        {
            // HOME is redirected before AppConfiguration is built, because its constructor already
            // writes the file, as the next assert checks.
            using var home = new TempHome("HOME");
            var configuration = new AppConfiguration();
            var file = Path.Combine(ConfigDir(home), "server_config.json");
            Assert.True(File.Exists(file));

            var clone = configuration.GetCurrentConfigClone();
            var channel = new ChannelConfig();
            channel.Detectors.Add(new CrossLineDetectorSettings
            {
                Begin = new PointF(0.25f, 0.5f), End = new PointF(1, 2), Color = Color.FromArgb(10, 20, 30),
                Area = new RectangleF(1, 2, 3, 4), MinObjectSize = new SizeF(5, 6), Mask = new byte[,] { { 1, 2, 3 }, { 4, 5, 6 } }
            });
            channel.Detectors.Add(new FaceDetectorSettings());
            channel.Triggers.Add(new LineCrossedInTrigger());
            channel.Triggers.Add(new MinObjectViolatedTrigger());
            channel.Actions.Add(new RaiseEventAction());
            // Only the clone changes; the live configuration takes it through TryUpdate.
            clone.Channels[3] = channel;

            Assert.True(configuration.TryUpdate(clone));
            Assert.True(File.Exists(Path.Combine(ConfigDir(home), "server_config_backup.json")));
            // The detector is stored under its tag, here LineCrossing, not under its class name,
            // and that tag is what selects the class on reading.
            Assert.Contains("\"DetectorType\": \"LineCrossing\"", File.ReadAllText(file));

            // A new AppConfiguration reads the file from disk, so the asserts check what was
            // written, not the object kept in memory.
            var reloaded = new AppConfiguration().CurrentConfiguration.Channels[3];
            var line = Assert.IsType<CrossLineDetectorSettings>(reloaded.Detectors[0]);
            Assert.Equal(new PointF(0.25f, 0.5f), line.Begin);
            Assert.Equal(new PointF(1, 2), line.End);
            // Colors are compared by ARGB value only, since Color equality also looks at how the
            // color was made, not just at its channels.
            Assert.Equal(Color.FromArgb(10, 20, 30).ToArgb(), line.Color.ToArgb());
            Assert.Equal(new RectangleF(1, 2, 3, 4), line.Area);
            Assert.Equal(new SizeF(5, 6), line.MinObjectSize);
            // The 2-by-3 mask must keep both its dimensions and its element order.
            Assert.Equal(new byte[,] { { 1, 2, 3 }, { 4, 5, 6 } }, line.Mask);
            Assert.IsType<FaceDetectorSettings>(reloaded.Detectors[1]);
            Assert.IsType<LineCrossedInTrigger>(reloaded.Triggers[0]);
            Assert.IsType<MinObjectViolatedTrigger>(reloaded.Triggers[1]);
            Assert.IsType<RaiseEventAction>(Assert.Single(reloaded.Actions));
        }

        [Fact]
        public void MissingOrUnknownTagsReadAsNull()
        {
            using var home = new TempHome("HOME");
            Directory.CreateDirectory(ConfigDir(home));
            // The file is written before construction, so AppConfiguration loads it instead of
            // creating a default one.
            File.WriteAllText(Path.Combine(ConfigDir(home), "server_config.json"),
                "{ \"Channels\": { \"1\": { \"Detectors\": [ { \"DetectorType\": \"Unknown\" }, { } ]," +
                " \"Triggers\": [ { \"TriggerType\": \"Unknown\" } ], \"Actions\": [ { } ] } } }");

            var channel = new AppConfiguration().CurrentConfiguration.Channels[1];

            // An unknown tag and an object with no tag both give null, and the list keeps both
            // entries.
            Assert.Equal(new DetectorSettings[] { null, null }, channel.Detectors);
            Assert.Null(Assert.Single(channel.Triggers));
            Assert.Null(Assert.Single(channel.Actions));
        }

        [Fact]
        public void UpdateRules()
        {
            using var home = new TempHome("HOME");
            var configuration = new AppConfiguration();
            // Handing back the live configuration object instead of a clone throws.
            Assert.Throws<InvalidOperationException>(() => configuration.TryUpdate(configuration.CurrentConfiguration));

            var raised = 0;
            configuration.ServerInformationChanged += (_, _) => raised++;
            // An empty ServerInformation counts as no change, and the same version sent twice
            // raises the event once: 0, then 1 after both 2.1 calls.
            configuration.UpdateServerInformation(new ServerInformation());
            Assert.Equal(0, raised);
            configuration.UpdateServerInformation(new ServerInformation { Version = "2.1" });
            configuration.UpdateServerInformation(new ServerInformation { Version = "2.1" });
            Assert.Equal(1, raised);

            var clone = configuration.GetCurrentConfigClone();
            clone.Channels[1] = new ChannelConfig { Source = new SourceConfig { VirtualTest = true } };
            Assert.True(configuration.TryUpdate(clone));
            // A fresh clone shows the flag, so the update became the current configuration.
            Assert.True(configuration.GetCurrentConfigClone().Channels[1].Source.VirtualTest);
        }

        [Fact]
        public void AnalyticsConfigurationLoadsAnExistingFileOnly()
        {
            // No variables are redirected: this class is given the file path directly.
            using var home = new TempHome();
            var file = Path.Combine(home.Path, "analytics.json");
            File.WriteAllText(file, "{ \"Channels\": { \"4\": { \"Detectors\": [ { \"DetectorType\": \"Face\" } ] } } }");

            var configuration = new PercoIntegration.Configuration.AnalyticsConfiguration(file);

            Assert.IsType<FaceDetectorSettings>(Assert.Single(configuration.CurrentConfiguration.Channels[4].Detectors));
            // A missing file throws ArgumentException here, while AppConfiguration creates a
            // default file instead.
            Assert.Throws<ArgumentException>(() => new PercoIntegration.Configuration.AnalyticsConfiguration(Path.Combine(home.Path, "none.json")));
        }

        /// <summary>
        /// Writes and reads with the same converter, so both of its directions are tested together.
        /// </summary>
        private static T RoundTrip<T>(T value, JsonConverter converter) =>
            JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value, converter), converter);

        /// <summary>
        /// Calls ReadJson directly, so what it returns is seen as it is, including null for a
        /// struct such as RectangleF, which a typed deserialize could not hand back.
        /// </summary>
        private static object Read<T>(string json, JsonConverter converter)
        {
            using var reader = new JsonTextReader(new StringReader(json));
            // Moves onto the first token, where the serializer would have left the reader before
            // calling the converter.
            reader.Read();
            return converter.ReadJson(reader, typeof(T), null, JsonSerializer.CreateDefault());
        }

        [Fact]
        public void DrawingConvertersRoundTrip()
        {
            Assert.Equal(Color.FromArgb(1, 2, 3).ToArgb(), RoundTrip(Color.FromArgb(1, 2, 3), new ColorConverter()).ToArgb());
            Assert.Equal(new PointF(-1.5f, 2), RoundTrip(new PointF(-1.5f, 2), new PointFConverter()));
            Assert.Equal(new SizeF(3, 4.25f), RoundTrip(new SizeF(3, 4.25f), new SizeFConverter()));
            Assert.Equal(new RectangleF(1, 2, 3, 4), RoundTrip(new RectangleF(1, 2, 3, 4), new RectangleFConverter()));
            var mask = new byte[,] { { 1, 0 }, { 0, 1 }, { 7, 9 } };
            // A 3-by-2 array keeps its shape and order through the round trip.
            Assert.Equal(mask, RoundTrip(mask, new SquareByteArrayConverter()));
        }

        [Fact]
        public void DrawingConvertersTurnBadTextIntoEmptyOrNull()
        {
            // Two numbers instead of three give Color.Empty, and so does 300, which is beyond the
            // 0 to 255 a channel holds.
            Assert.Equal((object)Color.Empty, Read<Color>("\"1, 2\"", new ColorConverter()));
            Assert.Equal((object)Color.Empty, Read<Color>("\"1, 2, 300\"", new ColorConverter()));
            Assert.Equal((object)PointF.Empty, Read<PointF>("\"x, 2\"", new PointFConverter()));
            Assert.Equal((object)SizeF.Empty, Read<SizeF>("\"5\"", new SizeFConverter()));
            // A Location that cannot be read falls back to PointF.Empty while Size is still read.
            // A missing Location makes the whole rectangle null.
            Assert.Equal((object)new RectangleF(PointF.Empty, new SizeF(3, 4)),
                Read<RectangleF>("{ \"Location\": \"a, b\", \"Size\": \"3, 4\" }", new RectangleFConverter()));
            Assert.Null(Read<RectangleF>("{ \"Size\": \"3, 4\" }", new RectangleFConverter()));
            // Empty Data with a width gives null, and so does a JSON null.
            Assert.Null(Read<byte[,]>("{ \"Data\": \"\", \"Width\": 1 }", new SquareByteArrayConverter()));
            Assert.Null(Read<byte[,]>("null", new SquareByteArrayConverter()));
        }
    }
}
