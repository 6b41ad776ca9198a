using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using user;
using Xunit;

namespace FileServerSuite.Tests.User
{
    public class JsonReplyTests
    {
        // What a WCF JSON service answers, read back the way the cmdlets' client does it
        // (JsonParser, then the reply type's FromJson).
        static T ReadReply<T>(object reply, string wrapper) where T : Result, new()
        {
            string json;
            using (MemoryStream ms = new MemoryStream())
            {
                new DataContractJsonSerializer(reply.GetType()).WriteObject(ms, reply);
                json = Encoding.UTF8.GetString(ms.ToArray());
            }
            if (wrapper != null)
                json = "{\"" + wrapper + "\":" + json + "}";

            T result = new T();
            result.FromJson((Dictionary<string, object>)new JsonParser(json, false).Decode());
            return result;
        }

        [Fact]
        public void ServiceRepliesFillTheClientResultsThroughFromJson()
        {
            Guid userId = Guid.NewGuid();
            LoginResult login = new LoginResult { Success = true, Reason = "ok", Cookie = "c00kie", NSEndPoint = "http://127.0.0.1/namespace/n.svc" };
            login.User = new SingleUser { FirstName = "Ann", Email = "ann@example.com", UserGuid = userId, Created = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc) };

            LoginResult read = ReadReply<LoginResult>(login, "JsonLoginResult");
            Assert.True(read.Success);
            Assert.Equal("ok", read.Reason);
            Assert.Equal("c00kie", read.Cookie);
            Assert.Equal(login.NSEndPoint, read.NSEndPoint);
            Assert.Equal("ann@example.com", read.User.Email);
            Assert.Equal(userId, read.User.UserGuid);
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), read.User.Created);

            DirResult dir = new DirResult { Success = true, Path = "docs", Contents = new List<FileNode>() };
            dir.Contents.Add(new FileNode("a.txt") { Size = 1234567890123, ETag = "e1" });
            dir.Contents.Add(new FileNode("sub") { IsFolder = true });

            DirResult readDir = ReadReply<DirResult>(dir, null);
            Assert.True(readDir.Success);
            Assert.Equal("docs", readDir.Path);
            Assert.Equal(2, readDir.Contents.Count);
            Assert.Equal("a.txt", readDir.Contents[0].Key);
            Assert.Equal(1234567890123, readDir.Contents[0].Size);
            Assert.True(readDir.Contents[1].IsFolder);
        }
    }
}
