// Replacement of the JSON helper, over the framework's DataContractJsonSerializer.
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Json
{
    public static class Serializer
    {
        public static string Serialize(object o)
        {
            var m = new MemoryStream();
            new DataContractJsonSerializer(o.GetType()).WriteObject(m, o);
            return Encoding.UTF8.GetString(m.ToArray());
        }

        public static T Deserialize<T>(string json) =>
            (T)new DataContractJsonSerializer(typeof(T)).ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(json)));

        public static string ToReadable(string json) => JsonNode.Parse(json).ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }
}
