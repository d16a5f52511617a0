/*
 * Converts System.Drawing.Color to and from a JSON string of three invariant-culture channel
 * values, such as "255, 128, 0", and parses through Converters.ConvertToColor. Alpha is not
 * written, so a color read back is opaque (alpha 255) and unnamed.
 */
namespace TelreRex.Analytics.Config {
  using System;
  using System.Drawing;
  using System.Globalization;

  using Newtonsoft.Json;
  using Newtonsoft.Json.Linq;

  public class ColorConverter : JsonConverter {
    public override Boolean CanConvert(Type objectType) {
      return objectType == typeof(Color);
    }

    public override void WriteJson(JsonWriter writer, Object value, JsonSerializer serializer) {
      var color = (Color) value;
      // Invariant culture keeps the digits independent of the machine's locale, and the ", "
      // separator matches the comma split in ConvertToColor.
      new JValue(color.R.ToString(CultureInfo.InvariantCulture) + ", " +
                 color.G.ToString(CultureInfo.InvariantCulture) + ", " +
                 color.B.ToString(CultureInfo.InvariantCulture)).WriteTo(writer);
    }

    public override Object ReadJson(JsonReader reader, Type objectType, Object existingValue, JsonSerializer serializer) {
      String serializedColor = JToken.Load(reader).ToString();
      return Converters.ConvertToColor(serializedColor);
    }
  }
}
