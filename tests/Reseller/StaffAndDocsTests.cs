using System;
using System.IO;
using System.Net;
using user;
using Xunit;

namespace FileServerSuite.Tests.Reseller
{
    // The vendor's staff list of the channel site, and the documentation site with its promotion cookies.
    [Collection("ReleaseSites")]
    public class StaffAndDocsTests
    {
        readonly ReleaseSitesFixture site;

        public StaffAndDocsTests(ReleaseSitesFixture site)
        {
            this.site = site;
        }

        static Guid NewPartner(string email)
        {
            Guid id = Guid.NewGuid();
            ResellerTable.AddPartner(id, "Co " + email, "Sam Staff", "", "", "", "", "", "", "", "", "", email,
                AccessTicket.HashPasswordForStoringInConfigFile("Pw#12345", "MD5"), 0, 0, "Partner", "", Guid.Empty, Guid.Empty);
            return id;
        }

        [Fact]
        public void StaffListGivesAStaffAccountTheManageRight()
        {
            Guid staff = NewPartner("sam" + site.Port + "@tallanor.com");
            NewPartner("pat" + site.Port + "@partner.example");

            WebFormsClient web = site.Browser("reseller/mylannolix/channel/");
            web.Get("ListTallanorUsers.aspx");
            Assert.Contains("sam" + site.Port + "@tallanor.com", web.Html);
            Assert.DoesNotContain("pat" + site.Port + "@partner.example", web.Html);
            Assert.Equal("", GladResellerMgr.GetReseller(staff).Rights ?? "");

            web.PostBack("lnkUpdate");
            Assert.Equal("", GladResellerMgr.GetReseller(staff).Rights ?? "");

            web = site.Browser("reseller/mylannolix/channel/", site.AdminToken);
            web.Get("ListTallanorUsers.aspx");
            web.PostBack("lnkUpdate");
            Assert.Equal("[manage]", GladResellerMgr.GetReseller(staff).Rights);
            Assert.Contains("<td>[manage]</td>", web.Html);
        }

        static string Get(string url, string host, string cookie, out string setCookie)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            if (host != null)
                req.Host = host;
            if (cookie != null)
                req.Headers["Cookie"] = cookie;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            {
                setCookie = resp.Headers["Set-Cookie"] ?? "";
                return new StreamReader(resp.GetResponseStream()).ReadToEnd();
            }
        }

        [Fact]
        public void DocumentationPagesKeepThePromotionAndTheLandingPage()
        {
            string setCookie;
            string html = Get(site.BaseUrl + "cloudenterprise/QuickStart.aspx?promo=SPRING2025-LONG-CODE", null, null, out setCookie);
            Assert.Contains("<h1>Quick start</h1>", html);
            Assert.Contains("yp=SPRING2025-LONG-;", setCookie);
            Assert.Contains("lp=/cloudenterprise/QuickStart.aspx;", setCookie);
            Assert.DoesNotContain("googletagmanager", html);

            html = Get(site.BaseUrl + "cloudenterprise/Config.aspx?src=mail7", "docs.filesgateway.example", "lp=/cloudenterprise/QuickStart.aspx", out setCookie);
            Assert.Contains("<h1>Configuration</h1>", html);
            Assert.Contains("yp=mail7; domain=.filesgateway.example;", setCookie);
            Assert.DoesNotContain("lp=", setCookie);
            Assert.Contains("GTM-PLACEHOLDER1", html);

            foreach (string[] page in new[] { new[] { "BrandingGuide", "Branding guide" }, new[] { "BrandingOptions", "Branding options" }, new[] { "ClientDeployment", "Client deployment" } })
            {
                html = Get(site.BaseUrl + "cloudenterprise/" + page[0] + ".aspx", null, "lp=/", out setCookie);
                Assert.Contains("<title>" + page[1] + "</title>", html);
                Assert.DoesNotContain("yp=", setCookie);
            }
        }
    }
}
