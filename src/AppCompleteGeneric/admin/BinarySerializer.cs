/*
 * Converts an object to and from the binary XML encoding of DataContractSerializer, passing the
 * known types from KnownTypesHelper so derived types can round-trip; each call builds its own
 * serializer.
 */
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using MDriven.Persistence;

namespace AppCompleteGeneric.admin
{
  public static class BinarySerializer
  {
    public static byte[] Serialize<T>(T obj)
    {

      var serializer = new DataContractSerializer(typeof(T), KnownTypesHelper.GetKnownTypes(null));

      var stream = new MemoryStream();
      // The writer is disposed before ToArray, so its buffered output is flushed into the stream
      // first.
      using (XmlDictionaryWriter xdw = XmlDictionaryWriter.CreateBinaryWriter(stream))
      {
        serializer.WriteObject(xdw, obj);
      }
      return stream.ToArray();
    }

    public static T Deserialize<T>(byte[] data)
    {
      var serializer = new DataContractSerializer(typeof(T), KnownTypesHelper.GetKnownTypes(null));

      using (var stream = new MemoryStream(data))
      {
        try
        {
          using (XmlDictionaryReader xdw = XmlDictionaryReader.CreateBinaryReader(stream, XmlDictionaryReaderQuotas.Max))
          {
            return (T)serializer.ReadObject(xdw);
          }
        }
        catch
        {
          // Any read failure, such as truncated or non-binary data, yields default(T), which is
          // null for reference types, instead of an exception.
          return default(T);
        }
      }
    }
  }
}
