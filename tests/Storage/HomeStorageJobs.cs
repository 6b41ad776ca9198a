using System;
using System.Text;
using FileServerSuite.Tests.Server;
using user;
using VelteZo;
using Xunit;
using static FileServerSuite.Tests.Storage.StorageNodeTests;

namespace FileServerSuite.Tests.Storage
{
    // What a tenant's home storage serves, whatever its type, the way the client, the cmdlets and WebDAV reach it: through
    // the namespace service (WcfClientLibStorage on /namespace/n.svc) a folder is made and listed, a file is renamed and
    // deleted; through the storage node a file is uploaded (proxiedupload.up) and downloaded (download.dn) by path.
    // inService reads a file's bytes at the storage service itself (user, path in the home storage; null when not there).
    internal static class HomeStorageJobs
    {
        public static void Run(ServerFixture server, string homeStorage, Func<DBUser, string, byte[]> inService)
        {
            Run(server, UserTable.GetUserByEmail(ServerFixture.NewTenantUser(homeStorage)), inService);
        }

        // The same for a user (password Secret#1) whose home storage is set already.
        public static void Run(ServerFixture server, DBUser u, Func<DBUser, string, byte[]> inService)
        {
            string token = StorageByPathTests.SignIn(server, u.Email, "Secret#1");
            WcfClientLibStorage c = new WcfClientLibStorage();
            c.UserEndPoint = server.BaseUrl + "namespace/n.svc/";
            c.x_glad_token = token;

            Result r = c.Storage_MkDir("Jobs");
            Assert.True(r.Success, r.Reason);
            byte[] data = Encoding.UTF8.GetBytes("home storage " + Guid.NewGuid());
            Answer up = Send("PUT", server.BaseUrl + "storage/proxiedupload.up", data, null, "x-glad-token", token, "x-glad-altpath", "Jobs/a.txt");
            Assert.True(up.Status == 200, up.Text);
            Assert.Equal(data, inService(u, "Jobs/a.txt"));

            DirResult dr = c.Storage_Dir("Jobs");
            Assert.True(dr.Success, dr.Reason);
            Assert.Contains(dr.Contents, f => f.Key == "a.txt" && f.Size == data.Length);
            Answer down = Send("GET", server.BaseUrl + "storage/download.dn?f=Jobs/a.txt", null, null, "x-glad-token", token);
            Assert.True(down.Status == 200, down.Text);
            Assert.Equal(data, down.Body);

            r = c.Storage_Rename("Jobs/a.txt", "b.txt");
            Assert.True(r.Success, r.Reason);
            Assert.Equal(data, inService(u, "Jobs/b.txt"));
            Assert.Null(inService(u, "Jobs/a.txt"));
            r = c.Storage_DeleteFile("Jobs/b.txt");
            Assert.True(r.Success, r.Reason);
            Assert.Null(inService(u, "Jobs/b.txt"));
        }
    }
}
