/*
 * Reads, writes and copies configuration objects as indented UTF-8 JSON with Newtonsoft.Json,
 * sharing one settings object across all three operations. The ServerConfig variant adds
 * enum-as-string conversion with camelCase names. Cloning is a serialize-then-deserialize round
 * trip through the same settings.
 */
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using TelreRex.Analytics.Config;

namespace PercoIntegration.Configuration
{
    internal abstract class JsonConfigurationFile<TConfig> : IConfigurationFile<TConfig>
    {
        private readonly Encoding _encoding = Encoding.UTF8;
        private readonly Formatting _formatting = Formatting.Indented;
        /// <summary>
        /// Nulls are left out when writing, so a null list such as ChannelBinder is absent from the
        /// file and reads back as null.
        /// </summary>
        protected readonly JsonSerializerSettings JsonSerializerSettings = new()
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        public void WriteConfiguration(string fileName, TConfig configuration)
        {
            var jsonconfig = JsonConvert.SerializeObject(configuration, _formatting, JsonSerializerSettings);
            File.WriteAllText(fileName, jsonconfig, _encoding);
        }

        public TConfig ReadConfiguration(string fileName)
        {
            return JsonConvert.DeserializeObject <TConfig>(File.ReadAllText(fileName, _encoding), JsonSerializerSettings);
        }
        
        public TConfig CloneConfiguration(TConfig configuration)
        {
            return Json.DeepClone(configuration, JsonSerializerSettings);
        }
    }

    internal class JsonServerConfig : JsonConfigurationFile<ServerConfig>
    {
        public JsonServerConfig()
        {
            // This runs after the base field initializer, so read, write and clone all see this
            // converter.
            JsonSerializerSettings.Converters = new System.Collections.Generic.List<JsonConverter>
            {
                new StringEnumConverter
                {
                    NamingStrategy = new CamelCaseNamingStrategy()
                }
            };
        }
    }

    internal static class Json
    {
        public static T DeepClone<T>(T obj, JsonSerializerSettings settings = default)
        {
            // Only what serializes survives, and the copy shares no object references with the
            // original.
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(obj, settings), settings);
        }
    }
}
