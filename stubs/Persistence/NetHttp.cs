// Stand-in for the modelling framework's HTTP message helpers (not available here): how the Web API
// persistence client and controllers put argument and result objects into HTTP bodies (XML of the
// data-contract serializer, so Datablocks and plain DTOs travel alike).
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Text;

namespace MDriven.Net.Http
{
    public static class HttpContentSerializer
    {
        public const string MediaType = "application/xml";

        public static byte[] Serialize(object value, Type type)
        {
            var serializer = new DataContractSerializer(type ?? value?.GetType() ?? typeof(object));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, value);
                return stream.ToArray();
            }
        }

        public static object Deserialize(byte[] data, Type type)
        {
            if (data == null || data.Length == 0) return null;
            var serializer = new DataContractSerializer(type);
            using (var stream = new MemoryStream(data))
                return serializer.ReadObject(stream);
        }

        public static T Deserialize<T>(byte[] data) => (T)Deserialize(data, typeof(T));

        public static HttpContent ToContent(object value, Type type = null)
        {
            var content = new ByteArrayContent(Serialize(value, type ?? value?.GetType() ?? typeof(object)));
            content.Headers.ContentType = new MediaTypeHeaderValue(MediaType) { CharSet = Encoding.UTF8.WebName };
            return content;
        }

        public static object FromContent(HttpContent content, Type type)
        {
            if (content == null) return null;
            return Deserialize(content.ReadAsByteArrayAsync().Result, type);
        }
    }
}
