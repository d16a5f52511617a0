/*
 * Converts SizeF to and from a JSON string "width, height" in invariant culture. Parsing goes
 * through Converters.ConvertToSizeF, so unreadable text becomes SizeF.Empty.
 */
namespace TelreRex.Analytics.Config {
  using System;
  using System.Drawing;
  using System.Globalization;

  using Newtonsoft.Json;
  using Newtonsoft.Json.Linq;

  public class SizeFConverter : JsonConverter {
    public override Boolean CanConvert(Type objectType) {
      return objectType == typeof(SizeF);
    }

    public override void WriteJson(JsonWriter writer, Object value, JsonSerializer serializer) {
      var sizeF = (SizeF) value;
      // Uses the same ", " layout as PointFConverter, so both share the comma split in Converters.
      new JValue(sizeF.Width.ToString(CultureInfo.InvariantCulture) + ", " +
                 sizeF.Height.ToString(CultureInfo.InvariantCulture)).WriteTo(writer);
    }

    public override Object ReadJson(JsonReader reader, Type objectType, Object existingValue, JsonSerializer serializer) {
      String serializedSizeF = JToken.Load(reader).ToString();
      return Converters.ConvertToSizeF(serializedSizeF);
    }
  }
}
