using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace WELRODOR.Utils
{
    /// <summary>
    /// Deep copies of [Serializable] object graphs, such as the snapshot a model takes after
    /// loading to tell later edits apart.
    /// </summary>
    public static class DeepCopy
    {
        /// <summary>A copy sharing no reference with the source; null gives null.</summary>
        public static T Clone<T>(T source)
        {
            if (source == null)
            {
                return default(T);
            }

            var formatter = new BinaryFormatter();
            using (var stream = new MemoryStream())
            {
                formatter.Serialize(stream, source);
                stream.Position = 0;
                return (T)formatter.Deserialize(stream);
            }
        }
    }
}
