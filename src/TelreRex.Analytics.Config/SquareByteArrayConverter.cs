/*
 * Stores a two-dimensional byte array as a JSON object holding its two lengths and its row-major
 * bytes, passed through Deflate.Compress and Base64-encoded. Reading decodes and decompresses the
 * bytes, then fills a new array of the stored shape. Tokens that are not objects, and objects
 * missing any property, read as null.
 */
namespace TelreRex.Analytics.Config {
  using System;

  using Newtonsoft.Json;
  using Newtonsoft.Json.Linq;

  using TelreRex.Analytics.Core;

  public class SquareByteArrayConverter : JsonConverter {
    private const String SquareArrayDataPropertyName = "Data";

    private const String SquareArrayWidthPropertyName = "Width";

    private const String SquareArrayHeightPropertyName = "Height";

    public override Boolean CanConvert(Type objectType) {
      return objectType == typeof(Byte[,]);
    }

    public override void WriteJson(JsonWriter writer, Object value, JsonSerializer serializer) {
      var serializedBitmap = new JObject();
      // A null or non-Byte[,] value writes a JSON null only when the serializer includes nulls.
      // Otherwise nothing is written.
      if (!(value is Byte[,] array)) {
        if (serializer.NullValueHandling == NullValueHandling.Include) {
          writer.WriteNull();
        }

        return;
      }

      // Buffer.BlockCopy copies a rectangular array in row-major order, and array.Length counts
      // every element, so a 2 by 3 array gives 6 bytes.
      var singleArray = new Byte[array.Length];
      Buffer.BlockCopy(array, 0, singleArray, 0, array.Length);
      var arrayData = JToken.FromObject(Convert.ToBase64String(Deflate.Compress(singleArray)));
      var arrayHeight = JToken.FromObject(array.GetLength(0));
      var arrayWidth = JToken.FromObject(array.GetLength(1));
      // "Width" receives GetLength(0) and "Height" receives GetLength(1). ReadJson uses Width and
      // then Height as the first and second lengths, so a round trip restores the original shape.
      serializedBitmap.AddFirst(new JProperty(SquareArrayHeightPropertyName, arrayWidth));
      serializedBitmap.AddFirst(new JProperty(SquareArrayWidthPropertyName, arrayHeight));
      serializedBitmap.AddFirst(new JProperty(SquareArrayDataPropertyName, arrayData));
      serializedBitmap.WriteTo(writer);
    }

    public override Object ReadJson(JsonReader reader, Type objectType, Object existingValue, JsonSerializer serializer) {
      if (reader.TokenType != JsonToken.StartObject) {
        return null;
      }

      var byteArrayJObject = JObject.Load(reader);
      if ((byteArrayJObject[SquareArrayDataPropertyName] == null) ||
          (byteArrayJObject[SquareArrayWidthPropertyName] == null) ||
          (byteArrayJObject[SquareArrayHeightPropertyName] == null)) {
        return null;
      }

      var serializedArray = byteArrayJObject[SquareArrayDataPropertyName].Value<String>();
      var length1 = byteArrayJObject[SquareArrayWidthPropertyName].Value<Int32>();
      var length2 = byteArrayJObject[SquareArrayHeightPropertyName].Value<Int32>();
      Byte[] bitmapData = Deflate.Decompress(Convert.FromBase64String(serializedArray));
      var byteArray = new Byte[length1, length2];
      // The copy length comes from the decompressed data. Fewer bytes than length1 * length2 leave
      // the remaining elements zero, and more bytes make BlockCopy throw.
      Buffer.BlockCopy(bitmapData, 0, byteArray, 0, bitmapData.Length);
      return byteArray;
    }
  }
}
