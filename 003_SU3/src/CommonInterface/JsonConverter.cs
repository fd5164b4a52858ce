using Newtonsoft.Json;

namespace SU3.CommonInterface
{
    /// <summary>
    /// JSON text for T with Newtonsoft's default settings, the same form JObject.FromObject
    /// writes. Text that is not a T reads as null (default), so a caller can try one shape, then
    /// another.
    /// </summary>
    public class JsonConverter<T>
    {
        public static JsonConverter<T> Instance { get; } = new JsonConverter<T>();

        public string Serialize(T value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public T Deserialize(string json)
        {
            if (string.IsNullOrEmpty(json))
                return default(T);

            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (JsonException)
            {
                return default(T);
            }
        }
    }
}
