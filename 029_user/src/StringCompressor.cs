using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace user
{
    public class StringCompressor
    {
        const string StorageDescMark = "GZIP";

        /// <summary>
        /// GZip of the UTF-8 text, in Base64.
        /// </summary>
        public static string ZipToString(string text)
        {
            byte[] raw = Encoding.UTF8.GetBytes(text);
            using (MemoryStream ms = new MemoryStream())
            {
                using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress, true))
                {
                    gz.Write(raw, 0, raw.Length);
                }
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        public static string UnzipFromString(string zipped)
        {
            using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(zipped)))
            using (GZipStream gz = new GZipStream(ms, CompressionMode.Decompress))
            using (StreamReader sr = new StreamReader(gz, Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }

        /// <summary>
        /// A storage description made short for headers and tickets: "GZIP" and the zipped text.
        /// </summary>
        public static string CompressStorageDesc(string desc)
        {
            if (string.IsNullOrEmpty(desc))
                return desc;
            return StorageDescMark + ZipToString(desc);
        }

        /// <summary>
        /// Reverses CompressStorageDesc; a description that was not compressed comes back as it is.
        /// </summary>
        public static string DecompressStorageDesc(string desc)
        {
            if (string.IsNullOrEmpty(desc) || !desc.StartsWith(StorageDescMark))
                return desc;
            return UnzipFromString(desc.Substring(StorageDescMark.Length));
        }
    }
}
