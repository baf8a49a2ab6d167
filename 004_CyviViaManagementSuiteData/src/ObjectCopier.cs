using System;
using CyviVia.ManagementSuite.Database;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml.Serialization;

namespace CyviVia.ManagementSuite.Data
{
    /// <summary>
    /// ObjectCopier - provides deep copy functionality for objects using serialization and memory stream (C#)
    /// </summary>
    public static class ObjectCopier
    {
        /// <summary>
        /// Perform a deep Copy of the object, via Serialization.
        /// </summary>
        /// <example>MyObject newObject = ObjectCopier.Clone(oldObject);</example>
        /// <typeparam name="T">The type of object being copied.</typeparam>
        /// <param name="source">The object instance to copy</param>
        /// <returns>The copied object</returns>
        public static T Clone<T>(T source)
        {
            // The check uses the declared type T, not the runtime type of source.
            if (!typeof(T).IsSerializable)
            {
                throw new ArgumentException(String.Format("The type {0} is not serializable.", source.GetType()));
            }

            // Don't serialize a null object, simply return the default for that object
            if (Object.ReferenceEquals(source, null))
            {
                return default(T);
            }

            // BinaryFormatter copies the whole object graph, including private fields, so every
            // type in the graph must be [Serializable].
            System.Runtime.Serialization.IFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            using (System.IO.Stream stream = new System.IO.MemoryStream())
            {
                formatter.Serialize(stream, source);
                stream.Seek(0, System.IO.SeekOrigin.Begin);
                return (T)formatter.Deserialize(stream);
            }
        }

        /// <summary>
        /// Gets the bytes from an object
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        public static byte[] GetBytes(object obj)
        {
            if (!obj.GetType().IsSerializable)
            {
                throw new ArgumentException(String.Format("The type {0} is not serializable.", obj.GetType()));
            }

            System.Runtime.Serialization.IFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            using (System.IO.Stream stream = new System.IO.MemoryStream())
            {
                formatter.Serialize(stream, obj);
                // After serializing, the position equals the number of bytes written.
                long streamPosition = stream.Position;
                const int intMaxValue = int.MaxValue;
                // Array lengths and Stream.Read counts are int, so larger payloads cannot be
                // returned.
                if (streamPosition > intMaxValue)
                {
                    throw new ApplicationException("Object size is too large");
                }

                stream.Seek(0, System.IO.SeekOrigin.Begin);
                byte[] buffer = new byte[streamPosition];
                int readCount = stream.Read(buffer, 0, (int)streamPosition);
                if (readCount != streamPosition)
                {
                    throw new ApplicationException(String.Format("Failed to read all bytes for object: {0}, read {1}, expected {2}", obj.GetType(), readCount, streamPosition));
                }

                return buffer;
            }
        }

        /// <summary>
        /// Serialize object to Stream
        /// </summary>
        /// <param name="writer">Stream to write XML to</param>
        /// <param name="o">Object to serialize</param>
        /// <returns>true if successful, false if serialization failed</returns>
        public static bool SerializeObjectToStream(Stream writer, object o)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(o.GetType());

                // Objects implementing ISerializeCallbacks get BeforeExport before they are
                // written.
                ISerializeCallbacks callback = o as ISerializeCallbacks;
                if (callback != null)
                {
                    callback.BeforeExport();
                }

                serializer.Serialize(writer, o);
                return true;

            }
            catch (Exception e)
            {
                // Failures are logged and reported as false, never thrown.
                RollingLog.Log(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Serialize an object instance to a string
        /// </summary>
        /// <param name="o"></param>
        /// <returns></returns>
        public static string SerializeObjectToString(object o)
        {
            byte[] bytes = SerializeObjectToMemory(o);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Serialize an object to a memory stream
        /// </summary>
        /// <param name="o"></param>
        /// <returns></returns>
        public static byte[] SerializeObjectToMemory(object o)
        {
            try
            {
                using (MemoryStream serialBuffer = new MemoryStream())
                {
                    if (SerializeObjectToStream(serialBuffer, o) == false)
                    {
                        // Returns null when serialization failed.
                        return null;
                    }

                    //Convert Memory stream into bytes
                    byte[] serializedObjectInBytes = new byte[serialBuffer.Length];
                    serialBuffer.Seek(0, SeekOrigin.Begin);
                    serialBuffer.Read(serializedObjectInBytes, 0, (int)serialBuffer.Length);
                    return serializedObjectInBytes;
                }
            }
            catch (Exception e)
            {
                RollingLog.Log("SerializeObjectToMemory failed: " + e);
                return null;
            }
        }

        /// <summary>
        /// Deserialize an object from an input stream
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="s"></param>
        /// <returns></returns>
        public static T DeserializeObjectFromStream<T>(TextReader s)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            T result = (T)serializer.Deserialize(s);
            // AfterImport runs only after the object has been fully deserialized.
            ISerializeCallbacks callback = result as ISerializeCallbacks;
            if (callback != null)
            {
                callback.AfterImport();
            }

            return result;
        }

        /// <summary>
        /// Deserialize an object from a string
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="data"></param>
        /// <returns></returns>
        public static T DeserializeObjectFromString<T>(string data)
        {
            using (StringReader sr = new StringReader(data))
            {
                return DeserializeObjectFromStream<T>(sr);
            }
        }
    }
}
