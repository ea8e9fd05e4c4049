using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace Veldabex.Export
{
    /// <summary>
    /// Zip packing of export and sync files.
    /// </summary>
    public static class Compression
    {
        /// <summary>
        /// Returns the content of the first file in the zip archive.
        /// </summary>
        public static Stream UnZipFile(Stream zipStream)
        {
            var result = new MemoryStream();
            using (var zip = new ZipInputStream(zipStream))
            {
                ZipEntry entry;
                while ((entry = zip.GetNextEntry()) != null)
                {
                    if (!entry.IsFile)
                        continue;
                    zip.CopyTo(result);
                    break;
                }
            }
            result.Position = 0;
            return result;
        }
    }
}
