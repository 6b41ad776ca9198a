using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using user;
using Xunit;

namespace FileServerSuite.Tests.Reseller
{
    // The release-management and download sites of both brands (separate tables, pages and settings), by HTTP
    // against the running sites: the admin's release build from the build server to S3, the history actions,
    // the public download pages and the admin checks.
    [Collection("ReleaseSites")]
    public class ReleaseSiteTests
    {
        readonly ReleaseSitesFixture site;

        public ReleaseSiteTests(ReleaseSitesFixture site)
        {
            this.site = site;
        }

        // Site folder, the page that builds a release, the build on the build server and where its Windows client lands in S3.
        public static IEnumerable<object[]> Brands()
        {
            yield return new object[] { "reseller/Releases/", "Releases.aspx", "9.2.5084.40442", "releases", "9.2.5084.40442/tallanor/WClientInstaller_9.2.2429.40436.exe" };
            yield return new object[] { "reseller/ReleaseLannoLix/", "AdminCreateRelease.aspx", "4.0.10388.57033", "lannolix-releases", "lannolix/10388/WClientInstaller_4.0.1234.0.exe" };
        }

        static Dictionary<string, string> Json(string json)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(json, "\"([^\"]*)\":\"([^\"]*)\""))
                values[m.Groups[1].Value] = m.Groups[2].Value;
            return values;
        }

        static string Form(params string[] pairs)
        {
            List<string> parts = new List<string>();
            for (int i = 0; i + 1 < pairs.Length; i += 2)
                parts.Add(Uri.EscapeDataString(pairs[i]) + "=" + Uri.EscapeDataString(pairs[i + 1]));
            return string.Join("&", parts);
        }

        // A release saved from the admin's release box (all numbers given, so no local build folder is read).
        static int NewRelease(WebFormsClient admin, string build, string date, string bullets)
        {
            admin.PostRaw("Ajax/SaveRelease.aspx", Form("PKey", "0", "BuildNumber", build, "ReleaseDate", date, "AgentNumber", build,
                "MacClientNumber", "9.9", "DownloadURL", "https://downloads.example/" + build + ".exe", "DownloadText", "Installer " + build,
                "Notes", "Read me", "NewBullets", bullets));
            return int.Parse(Json(admin.Html)["CreatedPKey"]);
        }

        static string WaitFor(WebFormsClient web, string page, string text)
        {
            for (int i = 0; i < 60; i++)
            {
                Thread.Sleep(500);
                web.Get(page);
                if (web.Html.Contains(text))
                    return web.Html;
            }
            return web.Html;
        }

        [Theory]
        [MemberData(nameof(Brands))]
        public void AdminBuildsAReleaseFromTheBuildServerIntoS3(string brand, string createPage, string version, string bucket, string clientKey)
        {
            WebFormsClient admin = site.Browser(brand, site.AdminToken);
            admin.Get(createPage);
            Assert.Contains("id=\"Version\" value=\"" + version + "\"", admin.Html);
            if (createPage == "Releases.aspx")
                Assert.Contains("a folder named \"scripts\" exists", admin.Html);
            else
            {
                admin.Get("Ajax/GetAllVersionNumbers.aspx?gcbuildurl=" + Uri.EscapeDataString(site.BaseUrl + "builds/lannolix/build10388.57033_4.0.1234.0_1.2.3/"));
                Assert.Equal("extracted successfully", admin.Html.Trim());
            }

            admin.Get("Ajax/DownloadFolder.aspx?v=" + version);
            Assert.DoesNotContain("ERROR", admin.Html);
            Assert.Contains("Downloaded All Files Successfully", WaitFor(admin, "Ajax/GetDownloadProgress.aspx", "Downloaded All Files Successfully"));
            admin.Get("Ajax/UploadFolder.aspx");
            Assert.Contains("Upload completed at", admin.Html);
            Assert.Equal("content of " + clientKey.Substring(clientKey.LastIndexOf('/') + 1), site.S3Get(bucket, clientKey));
            admin.Get("Ajax/GetUploadProgress.aspx");
            Assert.DoesNotContain("S3 Upload failed", admin.Html);

            admin.PostRaw("Ajax/SaveRelease.aspx", Form("PKey", "0", "BuildNumber", version, "ReleaseDate", "01/02/2020", "NewBullets", "Faster sync\nNew sign-in page", "Notes", "Upgrade first"));
            int pkey = int.Parse(Json(admin.Html)["CreatedPKey"]);
            admin.Get("AdminEditDownloads.aspx?k=" + pkey);
            Assert.Contains("value=\"https://s3.amazonaws.com/" + bucket + "/" + clientKey + "\"", admin.Html);
            Assert.Contains("HIDDEN", admin.Html);
            admin.Get("AdminEditRelease.aspx?k=" + pkey);
            Assert.Contains("value=\"New sign-in page\"", admin.Html);
        }

        [Theory]
        [MemberData(nameof(Brands))]
        public void AdminEditsPublishesAndDeletesReleases(string brand, string createPage, string version, string bucket, string clientKey)
        {
            WebFormsClient admin = site.Browser(brand, site.AdminToken);
            int pkey = NewRelease(admin, "7.1.100.1", "03/04/2021", "First\nSecond");
            admin.Get("AdminHistory.aspx");
            Assert.Contains("<span id=\"status_" + pkey + "\" class=\"relHidden\"", admin.Html);

            admin.PostRaw("Ajax/ChangeReleaseHistoryStatus.aspx", Form("PKey", pkey.ToString(), "IsLive", "1"));
            Assert.Equal("1", Json(admin.Html)["NewStatus"]);
            admin.Get("History.aspx");
            Assert.Contains("id=\"release_" + pkey + "\"", admin.Html);
            admin.PostRaw("Ajax/ChangeReleaseHistoryStatus.aspx", Form("PKey", pkey.ToString(), "IsLive", "0"));
            Assert.Equal("0", Json(admin.Html)["NewStatus"]);
            admin.Get("History.aspx");
            Assert.DoesNotContain("id=\"release_" + pkey + "\"", admin.Html);

            admin.Get("AdminEditRelease.aspx?k=" + pkey);
            MatchCollection bullets = Regex.Matches(admin.Html, "class=\"bullet\" data-k=\"(\\d+)\" value=\"([^\"]*)\"");
            Assert.Equal(2, bullets.Count);
            string first = bullets[0].Groups[1].Value, second = bullets[1].Groups[1].Value;
            admin.PostRaw("Ajax/SaveRelease.aspx", Form("PKey", pkey.ToString(), "BuildNumber", "7.1.100.2", "ReleaseDate", "03/05/2021", "AgentNumber", "7.1.9",
                "MacClientNumber", "9.9", "DownloadURL", "https://downloads.example/a.exe", "DownloadText", "Installer", "Notes", "",
                "NewBullets", "Third", "BulletIDS", first + "," + second, "Bullet_" + first, "First, edited", "Bullet_" + second, ""));
            Assert.Equal("1", Json(admin.Html)["AddedBullets"]);
            Assert.Equal(second, Json(admin.Html)["BulletsDeleted"]);
            admin.Get("AdminEditRelease.aspx?k=" + pkey + "&created=1");
            Assert.Contains("value=\"7.1.100.2\"", admin.Html);
            Assert.Contains("value=\"First, edited\"", admin.Html);
            Assert.Contains("value=\"Third\"", admin.Html);
            Assert.Contains("showToast('successToast');", admin.Html);

            admin.PostRaw("Ajax/SaveLinks.aspx", Form("ReleaseHistoryPKey", pkey.ToString(), "QType", "add", "UpgradeURL", "https://downloads.example/up.zip", "UpgradeTxt", "Upgrade"));
            Assert.Equal("0", Json(admin.Html)["Status"]);
            admin.Post("AdminEditDownloads.aspx?k=" + pkey + "&b=7.1.100.2", "btnMakeLive");
            Assert.Contains("Status: VISIBLE", admin.Html);
            admin.PostRaw("Ajax/SaveLinks.aspx", Form("ReleaseHistoryPKey", pkey.ToString(), "QType", "update", "UpgradeURL", "https://downloads.example/up2.zip", "UpgradeTxt", "Upgrade 2"));
            Assert.Equal("1", Json(admin.Html)["Status"]);
            admin.Get("AdminEditDownloads.aspx?k=" + pkey);
            Assert.Contains("value=\"https://downloads.example/up2.zip\"", admin.Html);

            admin.PostRaw("Ajax/DeleteRelease.aspx", Form("PKey", pkey.ToString()));
            Assert.Equal("1", Json(admin.Html)["Success"]);
            admin.Get("AdminEditRelease.aspx?k=" + pkey);
            Assert.Contains("The release was not found.", admin.Html);
            admin.PostRaw("Ajax/DeleteRelease.aspx", Form("PKey", "0"));
            Assert.Equal("0", Json(admin.Html)["Success"]);
        }

        [Theory]
        [MemberData(nameof(Brands))]
        public void PublicPagesOfferTheLiveRelease(string brand, string createPage, string version, string bucket, string clientKey)
        {
            WebFormsClient admin = site.Browser(brand, site.AdminToken);
            int pkey = NewRelease(admin, "8.3.7001.2", "12/31/2030", "Shiny");
            admin.PostRaw("Ajax/ChangeReleaseHistoryStatus.aspx", Form("PKey", pkey.ToString(), "IsLive", "1"));
            admin.PostRaw("Ajax/SaveLinks.aspx", Form("ReleaseHistoryPKey", pkey.ToString(), "QType", "add",
                "WindowsClient1URL", "https://downloads.example/wc.exe", "WindowsClient1Txt", "Windows client 8.3",
                "MacClient2URL", "https://downloads.example/mac.dmg", "MacClient2Txt", "Mac client 8.3"));
            admin.Post("AdminEditDownloads.aspx?k=" + pkey, "btnMakeLive");
            site.S3Put(bucket, "8.3.7001.2/acme/acme-setup.exe", "setup");

            WebFormsClient web = site.Browser(brand);
            web.Get("History.aspx");
            Assert.Contains("<li class=\"list-group-item \">Shiny</li>", web.Html);
            web.Get("LatestDownloads.aspx");
            Assert.Contains("Release 8.3.7001.2 (build 7001)", web.Html);
            Assert.Contains("href=\"https://downloads.example/wc.exe\">Windows client 8.3</a>", web.Html);
            Assert.Contains("id=\"LnkStandalone\" class=\"disabled\" href=\"javascript:;\">Not Available</a>", web.Html);
            web.Get("LatestPartnerDownloads.aspx?p=acme");
            Assert.Contains("<a href=\"https://s3.amazonaws.com/" + bucket + "/8.3.7001.2/acme/acme-setup.exe\">acme-setup.exe</a>", web.Html);
            web.Get("LatestPartnerDownloads.aspx");
            Assert.Contains("No downloads are available.", web.Html);
            web.Get("PartnerDownload.aspx");
            Assert.Contains("Download version 8.3.7001.2", web.Html);
            Assert.Matches("href=\"getfile.aspx\\?[^\"]*ver=8.3.7001.2\"", web.Html);
            web.Get("LatestInstallEntGUIDownload.aspx");
            Assert.Equal(302, web.Status);
            Assert.StartsWith("https://s3.amazonaws.com/" + bucket + "/", web.Location);
            admin.Get("PortalDownload.aspx");
            Assert.Contains("id=\"ALnkMacNew\" href=\"https://downloads.example/mac.dmg\"", admin.Html);

            web.Get("getfile.aspx");
            Assert.Contains("ERROR. File not found.", web.Html);
            if (createPage == "Releases.aspx")
            {
                // A file of the local download folder is streamed; nothing outside it.
                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(site.Run, "releases", "Releases", "notes"));
                System.IO.File.WriteAllText(System.IO.Path.Combine(site.Run, "releases", "Releases", "notes", "readme.txt"), "read me");
                web.Get("getfile.aspx?f=notes/readme.txt");
                Assert.Equal("read me", web.Html);
                web.Get("getfile.aspx?f=../../../../../../etc/passwd");
                Assert.Contains("ERROR. File not found.", web.Html);
            }
        }

        [Fact]
        public void GetAllVersionNumbersReadsTheBuildFolderHeading()
        {
            WebFormsClient admin = site.Browser("reseller/ReleaseLannoLix/", site.AdminToken);
            admin.Get("AdminCreateRelease.aspx");
            admin.Get("Ajax/GetAllVersionNumbers.aspx?gcbuildurl=" + Uri.EscapeDataString(site.BaseUrl + "builds/lannolix/"));
            Assert.Equal("error", admin.Html.Trim());
            admin.Get("Ajax/GetAllVersionNumbers.aspx?gcbuildurl=" + Uri.EscapeDataString(site.BaseUrl + "builds/lannolix/build10388.57033_4.0.1234.0_1.2.3/"));
            Assert.Equal("extracted successfully", admin.Html.Trim());

            // The release saved next takes the client version read from the heading.
            admin.PostRaw("Ajax/SaveRelease.aspx", Form("PKey", "0", "BuildNumber", "4.0.10388.57034", "ReleaseDate", "01/01/2019"));
            int pkey = int.Parse(Json(admin.Html)["CreatedPKey"]);
            admin.Get("AdminEditRelease.aspx?k=" + pkey);
            Assert.Contains("id=\"AgentNumber\" value=\"4.0.1234.0\"", admin.Html);
        }

        [Fact]
        public void GetAllVersionNumbersReadsNoPageOutsideTheBuildServer()
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(site.Run, "releases", "Releases", "notes"));
            System.IO.File.WriteAllText(System.IO.Path.Combine(site.Run, "releases", "Releases", "notes", "build.html"), "<H1>Index of /builds/lannolix/build10388.57033_4.0.1234.0_1.2.3/</H1>");
            WebFormsClient admin = site.Browser("reseller/ReleaseLannoLix/", site.AdminToken);
            admin.Get("AdminCreateRelease.aspx");
            admin.Get("Ajax/GetAllVersionNumbers.aspx?gcbuildurl=" + Uri.EscapeDataString(site.BaseUrl + "reseller/Releases/getfile.aspx?f=notes/build.html"));
            Assert.Equal("error", admin.Html.Trim());
        }

        [Fact]
        public void UpdateAwsCredentialsKeepsTheKeysEncryptedInTheClusterSettings()
        {
            WebFormsClient member = site.Browser("reseller/ReleaseLannoLix/", site.UserToken);
            member.Get("UPDATEAWSCREDENTIALS.aspx");
            Assert.Equal("/portal/LoginPage.aspx", member.Location);

            WebFormsClient admin = site.Browser("reseller/ReleaseLannoLix/", site.AdminToken);
            admin.Post("UPDATEAWSCREDENTIALS.aspx", "btnSave", "TxtAwsAccessKeyId", "AKIDPAGE", "TxtAwsSecretAccessKey", "secret-2", "TxtAwsBucketName", "lannolix-releases");
            Assert.Contains("alert('Saved Successfully');top.location.href='AdminCreateRelease.aspx';", admin.Html);
            Assert.Equal("AKIDPAGE", SecureWebConfigSettings.GetSetting("AwsAccessKeyId"));
            Assert.Equal("secret-2", SecureWebConfigSettings.GetSetting("AwsSecretAccessKey"));
            Assert.Equal("lannolix-releases", SecureWebConfigSettings.GetSetting("AwsBucketName"));
        }

        [Theory]
        [MemberData(nameof(Brands))]
        public void AdminPagesSendOthersToTheSignIn(string brand, string createPage, string version, string bucket, string clientKey)
        {
            foreach (string token in new[] { null, site.UserToken })
            {
                WebFormsClient web = site.Browser(brand, token);
                foreach (string page in new[] { createPage, "AdminHistory.aspx", "AdminEditRelease.aspx?k=1", "AdminEditDownloads.aspx?k=1", "PortalDownload.aspx", "Ajax/DeleteRelease.aspx" })
                {
                    web.Get(page);
                    Assert.Equal(302, web.Status);
                    Assert.Equal("/portal/LoginPage.aspx", web.Location);
                }
                web.PostRaw("Ajax/SaveLinks.aspx", Form("ReleaseHistoryPKey", "1", "QType", "add"));
                Assert.Equal("0", Json(web.Html)["Success"]);
            }
        }
    }
}
