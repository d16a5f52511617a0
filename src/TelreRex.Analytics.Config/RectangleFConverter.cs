/*
 * Writes a RectangleF as a JSON object with "Size" and "Location" string properties, each in the
 * "a, b" form the point and size converters use, and reads it back through Converters. A missing
 * property makes ReadJson return null, and a malformed one gives an empty point or size inside the
 * rectangle.
 */
namespace TelreRex.Analytics.Config {
  using System;
  using System.Drawing;
  using System.Globalization;

  using Newtonsoft.Json;
  using Newtonsoft.Json.Linq;

  public class RectangleFConverter : JsonConverter {
    #region Constants and Fields

    private const String LocationLabel = "Location";

    private const String SizeLabel = "Size";

    #endregion

    #region JsonConverter Overrides Methods

    public override Boolean CanConvert(Type objectType) {
      return objectType == typeof(RectangleF);
    }

    public override void WriteJson(JsonWriter writer, Object value, JsonSerializer serializer) {
      var rectF = (RectangleF) value;
      var result = new JObject();
      var location = new JValue(rectF.Location.X.ToString(CultureInfo.InvariantCulture) + ", " +
                                rectF.Location.Y.ToString(CultureInfo.InvariantCulture));
      var size = new JValue(rectF.Size.Width.ToString(CultureInfo.InvariantCulture) + ", " +
                            rectF.Size.Height.ToString(CultureInfo.InvariantCulture));
      // AddFirst prepends, so Size comes before Location in the output. Reading looks the
      // properties up by name, so the order does not matter.
      result.AddFirst(new JProperty(LocationLabel, location));
      result.AddFirst(new JProperty(SizeLabel, size));
      result.WriteTo(writer);
    }

    public override Object ReadJson(JsonReader reader, Type objectType, Object existingValue, JsonSerializer serializer) {
      var coordsJObject = JObject.Load(reader);
      if ((coordsJObject[LocationLabel] == null) || (coordsJObject[SizeLabel] == null)) {
        return null;
      }
      // Value<String> expects string tokens. For example, {"Size": "3, 4", "Location": "1, 2"}
      // gives a rectangle at (1, 2) that is 3 wide and 4 high.
      var serializedLocation = coordsJObject[LocationLabel].Value<String>();
      var serializedSize = coordsJObject[SizeLabel].Value<String>();
      var location = Converters.ConvertToPointF(serializedLocation);
      var size = Converters.ConvertToSizeF(serializedSize);
      var coords = new RectangleF(location, size);
      return coords;
    }

    #endregion
  }
}
