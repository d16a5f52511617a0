/*
 * Reads, writes and clones configuration objects as UTF-8, indented JSON through Newtonsoft.Json.
 * The generic base holds the encoding, formatting and serializer settings. The server variant
 * fills those settings with converters in its constructor, so every read, write and clone of a
 * ServerConfig uses the same converters.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using TelreRex.Analytics.Core;
using TelreRex.Analytics.Core.Configuration;

namespace TelreRex.Analytics.Config
{
    internal abstract class JsonConfigurationFile< TConfig >
        : IConfigurationFile< TConfig >
    {

        protected Encoding Encoding = Encoding.UTF8;
        protected Formatting Formatting = Formatting.Indented;
        /// <summary>
        /// Null properties are left out of written files, and null JSON values do not overwrite
        /// defaults on read.
        /// </summary>
        protected readonly JsonSerializerSettings JsonSerializerSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        public void WriteConfiguration( string fileName, TConfig configuration )
        {
            string json = JsonConvert.SerializeObject( configuration, Formatting, JsonSerializerSettings );
            File.WriteAllText( fileName, json, Encoding );
        }

        public TConfig ReadConfiguration( string fileName )
        {
            string json = File.ReadAllText( fileName, Encoding );
            return JsonConvert.DeserializeObject< TConfig >( json, JsonSerializerSettings );
        }

        public TConfig CloneConfiguration( TConfig configuration )
        {
            // Uses the same settings as reading and writing, so anything those settings drop on
            // serialization is missing from the clone.
            return Json.DeepClone< TConfig >( configuration, JsonSerializerSettings );
        }
    }

    internal class JsonServerConfig
        : JsonConfigurationFile< ServerConfig >
    {
        public JsonServerConfig()
        {
            // Replaces any converter list on the settings, and enums are stored as camelCase names
            // instead of numbers.
            JsonSerializerSettings.Converters = new List< JsonConverter >()
            {
                new StringEnumConverter
                {
                    NamingStrategy = new CamelCaseNamingStrategy()
                },
                new SquareByteArrayConverter(),
                new RectangleFConverter(),
                new PointFConverter(),
                new SizeFConverter(),
                new ColorConverter(),
                new DetectorTypesReadConverter(),
                new DetectorTypesWriteConverter(),
                new AutomationTriggerReadConverter(),
                new AutomationTriggerWriteConverter(),
                new AutomationActionReadConverter(),
                new AutomationActionWriteConverter()
            };
        }
    }
}
