using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using user;
using Xunit;

namespace FileServerSuite.Tests.User
{
    public class CoreHelperTests
    {
        [Fact]
        public void StringCompressorRoundTripsAndLeavesPlainDescriptions()
        {
            string xml = new string('x', 3000) + "<Name>ü</Name>";
            Assert.Equal(xml, StringCompressor.UnzipFromString(StringCompressor.ZipToString(xml)));
            string packed = StringCompressor.CompressStorageDesc(xml);
            Assert.StartsWith("GZIP", packed);
            Assert.True(packed.Length < xml.Length);
            Assert.Equal(xml, StringCompressor.DecompressStorageDesc(packed));
            Assert.Equal("<plain/>", StringCompressor.DecompressStorageDesc("<plain/>"));
        }

        [Fact]
        public void GitHashIsSha1AndResumesFromItsSavedState()
        {
            byte[] data = new byte[200000];
            new Random(5).NextBytes(data);
            GITHash first = new GITHash();
            first.TransformBlock(data, 0, 70001, null, 0);
            GITHash resumed = new GITHash(first.GetString());
            resumed.TransformBlock(data, 70001, data.Length - 70001, null, 0);
            resumed.TransformFinalBlock(new byte[1], 0, 0);
            Assert.Equal(SHA1.Create().ComputeHash(data), resumed.Hash);
            Assert.Equal(SHA1.Create().ComputeHash(new byte[0]), new GITHash().ComputeHash(new byte[0]));
        }

        [Fact]
        public void DataAtRestStreamStoresCiphertextAndLeavesTheWrittenBuffer()
        {
            byte[] seed = Encoding.ASCII.GetBytes("seed of the test"), plain = Encoding.ASCII.GetBytes("plain data");
            byte[] buffer = (byte[])plain.Clone();
            MemoryStream stored = new MemoryStream();
            new DataAtRestStream(seed, stored).Write(buffer, 0, buffer.Length);
            Assert.Equal(plain, buffer);
            Assert.Equal(plain, DAREHelper.Decrypt(stored.ToArray(), 0, seed));
        }

        [Fact]
        public void Crc32AndBase32MatchTheirStandards()
        {
            CRC32 crc = new CRC32();
            byte[] check = Encoding.ASCII.GetBytes("123456789");
            crc.AddBytes(check, 0, 4);
            crc.AddBytes(check, 4, 5);
            Assert.Equal(new byte[] { 0x26, 0x39, 0xF4, 0xCB }, crc.HashFinal());
            Assert.Equal("foobar", Encoding.ASCII.GetString(Base32Encoding.ToBytes("mzxw 6ytb oi======")));
            Assert.Throws<ArgumentException>(() => Base32Encoding.ToBytes("AB1"));
        }

        [Fact]
        public void JsonParserGivesDictionariesListsAndNumbers()
        {
            var obj = (Dictionary<string, object>)new JsonParser("{\"Success\":true,\"Quota\":12345678901,\"Rate\":1.5,\"Name\":\"a\\\"b\\u00e9\",\"List\":[1,{\"k\":null}],\"Empty\":[]}", false).Decode();
            Assert.True((bool)obj["Success"]);
            Assert.Equal(12345678901L, (long)obj["Quota"]);
            Assert.Equal(1.5, (double)obj["Rate"]);
            Assert.Equal("a\"bé", (string)obj["Name"]);
            List<object> list = (List<object>)obj["List"];
            Assert.Equal(1L, list[0]);
            Assert.Null(((Dictionary<string, object>)list[1])["k"]);
            Assert.Empty((List<object>)obj["Empty"]);

            Assert.Null(new JsonParser("  ", false).Decode());
            Assert.NotNull(new JsonParser("{} trailing", false).Decode());
            Assert.Throws<FormatException>(() => new JsonParser("{} trailing", true).Decode());
            Assert.Throws<FormatException>(() => new JsonParser("{\"a\":}", false).Decode());
        }
    }
}
