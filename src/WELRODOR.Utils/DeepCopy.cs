/*
 * Makes an independent copy of an object graph by serialising it with BinaryFormatter into a
 * memory stream and deserialising it back.
 */
namespace WELRODOR.Utils
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;

    [ComVisible(true)]
    public static class DeepCopy {
        public static T Clone<T>(T source) {
            // Checks the declared type T, not the runtime type, and does so before the null check.
            if (!typeof(T).IsSerializable) {
                throw new ArgumentException("The type must be serializable.", "source");
            }
            if (ReferenceEquals(source, null)) {
                return default(T);
            }
            IFormatter formatter = new BinaryFormatter();
            Stream stream = new MemoryStream();
            using (stream) {
                formatter.Serialize(stream, source);
                stream.Seek(0, SeekOrigin.Begin);
                return (T)formatter.Deserialize(stream);
            }
        }
    }
}
