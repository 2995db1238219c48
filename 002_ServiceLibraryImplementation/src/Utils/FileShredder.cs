using System.IO;
using System.Security.Cryptography;

namespace ServiceLibrary.Implementation.Utils
{
    internal static class FileShredder
    {
        /// <summary>
        /// Overwrites the file's bytes with random data, writes them through to the disk and deletes
        /// the file. A missing file is left alone.
        /// </summary>
        public static void ShredFile(string filePath)
        {
            if (!File.Exists(filePath))
                return;

            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Write, FileShare.None))
            {
                stream.Write(RandomNumberGenerator.GetBytes((int)stream.Length));
                stream.Flush(flushToDisk: true);
            }
            File.Delete(filePath);
        }
    }
}
