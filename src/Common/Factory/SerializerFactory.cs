using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Xml.Serialization;
using MovieMaker.Common.Base;
using MovieMaker.Common.Model;
using MovieMaker.LogFactory.ITF;
using Newtonsoft.Json;

namespace MovieMaker.Common.Factory
{
    public static class SerializerFactory
    {
        public static ISerializer GetSerilizer(SerializerProviderType type, ILog logger)
        {
            switch (type)
            {
                case SerializerProviderType.SerializerJsonNet:
                    return new StreamSerializer(logger,
                        (obj, stream) => { var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(obj)); stream.Write(bytes, 0, bytes.Length); },
                        (t, stream) => JsonConvert.DeserializeObject(new StreamReader(stream, Encoding.UTF8).ReadToEnd(), t));
                case SerializerProviderType.SerializerXml:
                    return new StreamSerializer(logger,
                        (obj, stream) => new XmlSerializer(obj.GetType()).Serialize(stream, obj),
                        (t, stream) => new XmlSerializer(t).Deserialize(stream));
                case SerializerProviderType.ProtobufNet:
                    return new StreamSerializer(logger,
                        (obj, stream) => ProtoBuf.Meta.RuntimeTypeModel.Default.Serialize(stream, obj),
                        (t, stream) => ProtoBuf.Meta.RuntimeTypeModel.Default.Deserialize(stream, null, t));
                case SerializerProviderType.vision:
                    return new StreamSerializer(logger,
                        (obj, stream) => new BinaryFormatter().Serialize(stream, obj),
                        (t, stream) => new BinaryFormatter().Deserialize(stream));
                default:
                    return null;
            }
        }

        /// <summary>
        /// Writes and reads files through one format; failures are logged and give false or
        /// default.
        /// </summary>
        private class StreamSerializer : ISerializer
        {
            private readonly ILog m_logger;
            private readonly Action<object, Stream> m_write;
            private readonly Func<Type, Stream, object> m_read;

            public StreamSerializer(ILog logger, Action<object, Stream> write, Func<Type, Stream, object> read)
            {
                m_logger = logger;
                m_write = write;
                m_read = read;
            }

            public bool Serialize(object obj, string path)
            {
                try
                {
                    using (var stream = File.Create(path))
                    {
                        m_write(obj, stream);
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    m_logger?.Log(LogType.Error, "serialize " + path + " fail.", ex);
                    return false;
                }
            }

            public T DeSerialize<T>(string path)
            {
                try
                {
                    using (var stream = File.OpenRead(path))
                    {
                        return (T)m_read(typeof(T), stream);
                    }
                }
                catch (Exception ex)
                {
                    m_logger?.Log(LogType.Error, "deserialize " + path + " fail.", ex);
                    return default(T);
                }
            }
        }
    }
}
