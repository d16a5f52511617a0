/*
 * Deep-copies an object through a JSON text round trip that uses the same settings both ways, so
 * only members the serializer round-trips survive.
 */
namespace TelreRex.Analytics.Config {
  using Newtonsoft.Json;

  internal static class Json {
    public static T DeepClone<T>(T obj, JsonSerializerSettings settings = null) {
      return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(obj, settings), settings);
    }
  }
}
