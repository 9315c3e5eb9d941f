/*
 * Turns messages into JSON text and back with DataContractJsonSerializer, taking the contract from
 * the generic argument, so deserialization yields that exact class.
 */
using System.IO;
using System.Runtime.Serialization.Json;

namespace LorlaVik.MTTransporter.Json
{
    // Simple JSON serial/deserializer.
    public class Serializer<MsgType> 
    {
        public static string ToJson(MsgType msg)
        { 
           MemoryStream stream = new MemoryStream();
           DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(MsgType));
           ser.WriteObject(stream, msg);
           // Rewind so the reader returns the written JSON, not an empty tail.
           stream.Position = 0;
           StreamReader sr = new StreamReader(stream);
           return sr.ReadToEnd();
        }

        public static MsgType FromJson(string msg)
        { 
           MemoryStream stream = new MemoryStream();
           StreamWriter sw = new StreamWriter(stream);
           sw.Write(msg);
           // Flush moves the buffered text into the stream before it is rewound and parsed.
           sw.Flush();
           DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(MsgType));
           stream.Position = 0;
           return (MsgType)ser.ReadObject(stream);
        }
    }
}
