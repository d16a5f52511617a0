/*
 * Converts PointF to and from a JSON string "x, y" of invariant-culture floats. Parsing goes
 * through Converters.ConvertToPointF, so unreadable text becomes PointF.Empty rather than an
 * error.
 */
namespace TelreRex.Analytics.Config {
  using System;
  using System.Drawing;
  using System.Globalization;

  using Newtonsoft.Json;
  using Newtonsoft.Json.Linq;

  public class PointFConverter : JsonConverter {
    public override Boolean CanConvert(Type objectType) {
      return objectType == typeof(PointF);
    }

    public override void WriteJson(JsonWriter writer, Object value, JsonSerializer serializer) {
      var pointf = (PointF) value;
      new JValue(pointf.X.ToString(CultureInfo.InvariantCulture) + ", " +
                 pointf.Y.ToString(CultureInfo.InvariantCulture)).WriteTo(writer);
    }

    public override Object ReadJson(JsonReader reader, Type objectType, Object existingValue, JsonSerializer serializer) {
      // For a JSON string token, ToString yields the raw text without quotes, which is the form
      // the comma parser expects.
      String serializedPointF = JToken.Load(reader).ToString();
      return Converters.ConvertToPointF(serializedPointF);
    }
  }
}
