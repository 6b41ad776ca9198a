using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml.Linq;
using FileServerSuite.Tests.Server;
using user;
using VelteZo;
using Xunit;

namespace FileServerSuite.Tests.WebDav
{
    // The WebDAV front (DorriTixModule, the /dav application of the running server web app), with the answers it
    // gives itself: OPTIONS, its Basic and cookie sign-in, LOCK, PROPPATCH and the root's PROPFIND. The verbs that
    // reach files go on to the namespace service (/namespace/n.svc) and the storage handlers.
    [Collection("Server")]
    public class WebDavModuleTests
    {
        readonly ServerFixture m_Server;
        readonly string m_Email = "dav-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com";

        public WebDavModuleTests(ServerFixture server)
        {
            m_Server = server;
            Register(m_Email, "Secret1");
        }

        void Register(string email, string password)
        {
            XNamespace ns = WcfClientLibBase.defaultns;
            XElement body = new XElement(ns + "RegisterAdminUser", new XElement(ns + "FirstName", "Dav"), new XElement(ns + "LastName", "User"),
                new XElement(ns + "Email", email), new XElement(ns + "Password", password));
            WcfClientLibBase client = new WcfClientLibBase();
            client.x_glad_sys_token = AccessTicket.GetSystemToken("test");
            Result r = client.HttpPost(m_Server.BaseUrl + "usermgmt.svc/registeruser", body.ToString(), typeof(Result), "RegisterAdminUserResult") as Result;
            Assert.True(r != null && r.Success);
        }

        HttpWebResponse Send(string method, string path, string authorization, string cookie = null, string depth = null)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(m_Server.BaseUrl + "dav/" + path);
            request.Method = method;
            if (authorization != null)
                request.Headers["Authorization"] = authorization;
            if (cookie != null)
                request.Headers["Cookie"] = cookie;
            if (depth != null)
                request.Headers["Depth"] = depth;
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                return (HttpWebResponse)e.Response;
            }
        }

        static string Basic(string user, string password)
        {
            return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
        }

        static string Read(HttpWebResponse response)
        {
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        [Fact]
        public void OptionsAnswersWithoutSignIn()
        {
            using (HttpWebResponse r = Send("OPTIONS", "", null))
            {
                Assert.Equal(HttpStatusCode.OK, r.StatusCode);
                Assert.Equal("1, 2, ordered-collections", r.Headers["DAV"]);
                Assert.Contains("PROPFIND", r.Headers["Allow"]);
            }
        }

        [Fact]
        public void SignInWithBasicCredentialsThenWithTheCookieItSets()
        {
            using (HttpWebResponse none = Send("LOCK", "a.txt", null))
            {
                Assert.Equal(HttpStatusCode.Unauthorized, none.StatusCode);
                Assert.StartsWith("Basic", none.Headers["WWW-Authenticate"]);
            }
            using (HttpWebResponse wrong = Send("LOCK", "a.txt", Basic(m_Email, "wrong")))
            {
                Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
                Assert.StartsWith("Basic realm=\"" + GladBrandingMgr.DefaultProductName + "\"", wrong.Headers["WWW-Authenticate"]);
            }
            Assert.Equal(HttpStatusCode.Unauthorized, Send("LOCK", "a.txt", "Basic").StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, Send("LOCK", "a.txt", "Bearer " + Convert.ToBase64String(Encoding.UTF8.GetBytes(m_Email + ":Secret1"))).StatusCode);

            string cookie;
            using (HttpWebResponse locked = Send("LOCK", "a.txt", Basic(m_Email, "Secret1")))
            {
                Assert.Equal(HttpStatusCode.Created, locked.StatusCode);
                Assert.StartsWith("<opaquelocktoken:", locked.Headers["Lock-Token"]);
                cookie = locked.Headers["Set-Cookie"].Split(';')[0];
                Assert.StartsWith("y-glad-dav=", cookie);
                Assert.Contains("<D:owner>" + m_Server.BaseUrl + "dav/a.txt</D:owner>", Read(locked));
            }
            Assert.Equal(HttpStatusCode.Created, Send("LOCK", "a.txt", null, cookie).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, Send("LOCK", "a.txt", null, "y-glad-dav=" + AccessTicket.Encrypt("x", 1)).StatusCode);
        }

        // The sign-in cookie of this single-node server, without the SupprtSubdomain setting, is scoped to the host
        // name it was asked at, not shared with that name's parent domain.
        [Fact]
        public void SignInCookieIsScopedToTheHostName()
        {
            string email = "dav-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com";
            Register(email, "Secret1");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(m_Server.BaseUrl + "dav/a.txt");
            request.Method = "LOCK";
            request.Host = "dav.example.com:" + m_Server.Port;
            request.Headers["Authorization"] = Basic(email, "Secret1");
            using (HttpWebResponse r = (HttpWebResponse)request.GetResponse())
            {
                Assert.Equal(HttpStatusCode.Created, r.StatusCode);
                Assert.Contains("; domain=dav.example.com;", r.Headers["Set-Cookie"]);
            }
        }

        // Basic credentials split at the first ':' only, so a password may hold one.
        [Fact]
        public void SignInWithAColonInThePassword()
        {
            string email = "dav-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com";
            Register(email, "Sec:ret1");
            using (HttpWebResponse r = Send("LOCK", "a.txt", Basic(email, "Sec:ret1")))
                Assert.Equal(HttpStatusCode.Created, r.StatusCode);
        }

        [Fact]
        public void RootPropfindAtDepthZeroAndProppatchAnswerFromTheModule()
        {
            string auth = Basic(m_Email, "Secret1");
            HttpWebResponse root = Send("PROPFIND", "", auth, null, "0");
            Assert.Equal(207, (int)root.StatusCode);
            XNamespace dav = "DAV:";
            XElement response = XDocument.Parse(Read(root)).Root.Element(dav + "response");
            Assert.Equal("/dav/", response.Element(dav + "href").Value);
            Assert.NotEmpty(response.Descendants(dav + "collection"));

            HttpWebResponse patch = Send("PROPPATCH", "a.txt", auth);
            Assert.Equal(207, (int)patch.StatusCode);
            Assert.Contains("<a:href>/dav/a.txt</a:href>", Read(patch));
        }
    }
}
