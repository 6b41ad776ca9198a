using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using user;
using Xunit;

namespace FileServerSuite.Tests.Reseller
{
    // The partner signup sites of both brands: email, company details, the mailed code, the account.
    [Collection("Reseller")]
    public class SignupTests
    {
        readonly ResellerFixture site;

        public SignupTests(ResellerFixture site)
        {
            this.site = site;
        }

        [Theory]
        [InlineData("signup/")]
        [InlineData("lannolixsignup/")]
        public void SignupMakesAPartnerThatSignsInOnceTheMailedCodeIsEntered(string brand)
        {
            string email = ResellerFixture.NewEmail();
            WebFormsClient web = new WebFormsClient(site.BaseUrl);
            web.Post(brand + "Default.aspx", "btnRegister", "inputEmail", email);
            Assert.Equal("/management/" + brand + "info.aspx", web.Location);
            web.Post(brand + "info.aspx", "btnContinue", "inputCompany", "Acme", "inputName", "Ann Acme", "inputPhone", "555", "inputPassword", "Secret#1");
            Assert.Equal("/management/" + brand + "verify.aspx", web.Location);

            GladReseller partner = GladResellerMgr.GetResellerByEmail(email);
            Assert.Equal("Acme", partner.CompanyName);
            string code = Regex.Match(site.MailTo(email), @"Your Verification Code is (\d{6})").Groups[1].Value;
            WebFormsClient login = new WebFormsClient(site.BaseUrl);
            login.Post("PartnerLoginPage.aspx", "LoginBtn", "Email", email, "Password", "Secret#1");
            Assert.Contains("not verified yet", login.Html);

            web.Post(brand + "verify.aspx", "btnVerify", "inputCode", code == "111111" ? "222222" : "111111");
            Assert.Contains("The verification code is not correct.", web.Html);
            web.Post(brand + "verify.aspx", "btnVerify", "inputCode", code);
            Assert.Equal("/management/" + brand + "done.aspx", web.Location);
            login.Post("PartnerLoginPage.aspx", "LoginBtn", "Email", email, "Password", "Secret#1");
            Assert.Equal("/management/mylannolix/MTDashboard.aspx", login.Location);
        }

        [Theory]
        [InlineData("signup/")]
        [InlineData("lannolixsignup/")]
        public void FiveWrongCodesEndTheVerification(string brand)
        {
            string email = ResellerFixture.NewEmail();
            WebFormsClient web = new WebFormsClient(site.BaseUrl);
            web.Post(brand + "Default.aspx", "btnRegister", "inputEmail", email);
            web.Post(brand + "info.aspx", "btnContinue", "inputCompany", "Acme", "inputName", "Ann Acme", "inputPhone", "555", "inputPassword", "Secret#1");
            string code = Regex.Match(site.MailTo(email), @"Your Verification Code is (\d{6})").Groups[1].Value;
            for (int i = 0; i < 5; i++)
                web.Post(brand + "verify.aspx", "btnVerify", "inputCode", code == "111111" ? "222222" : "111111");
            web.Post(brand + "verify.aspx", "btnVerify", "inputCode", code);
            Assert.Equal("/management/" + brand + "Default.aspx", web.Location);
        }

        [Fact]
        public void DefaultRefusesPublicMailAndSendsKnownPartnersToSignIn()
        {
            WebFormsClient web = new WebFormsClient(site.BaseUrl);
            web.Post("lannolixsignup/Default.aspx", "btnRegister", "inputEmail", "someone@gmail.com");
            Assert.Equal(200, web.Status);
            Assert.Contains("Please enter your business email address.", web.Html);

            string email = ResellerFixture.NewEmail();
            site.NewPartner(email, "Pw#12345");
            web.Post("lannolixsignup/Default.aspx", "btnRegister", "inputEmail", email);
            Assert.Equal("/management/lannolixsignup/acctexist.aspx", web.Location);
            web.Post("lannolixsignup/acctexist.aspx", "btnGotoLogin");
            Assert.Equal("/management/PartnerLoginPage.aspx", web.Location);

            web.Get("signup/verify.aspx");
            Assert.Equal("/management/signup/Default.aspx", web.Location);
        }

        [Fact]
        public void TheRefererKeptInTheFormDiffersEachTimeAndIsReadBack()
        {
            string[] pages = new string[2], values = new string[2];
            for (int i = 0; i < 2; i++)
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(site.BaseUrl + "lannolixsignup/Default.aspx");
                req.Referer = "https://partner.example/offer";
                using (WebResponse resp = req.GetResponse())
                    pages[i] = new StreamReader(resp.GetResponseStream()).ReadToEnd();
                values[i] = Regex.Match(pages[i], "HiddenField_Tallanor_Referer\" value=\"([^\"]+)\"").Groups[1].Value;
            }
            Assert.NotEqual("", values[0]);
            Assert.NotEqual(values[0], values[1]);

            WebFormsClient web = new WebFormsClient(site.BaseUrl);
            web.Get("lannolixsignup/Default.aspx");
            web.Html = pages[1];
            web.PostBack("btnRegister", "inputEmail", ResellerFixture.NewEmail());
            Assert.Equal("/management/lannolixsignup/info.aspx", web.Location);
        }

        [Fact]
        public void EmailStepAnswersScriptsWithTheNextPage()
        {
            WebFormsClient web = new WebFormsClient(site.BaseUrl);
            string email = ResellerFixture.NewEmail();
            web.PostRaw("signup/Default.aspx", "ajax=1&email=" + Uri.EscapeDataString(email));
            Assert.Contains("\"success\":true", web.Html);
            Assert.Contains("signup\\/info.aspx", web.Html);

            web.PostRaw("signup/Default.aspx", "ajax=1&email=bad");
            Assert.Contains("\"message\":\"Bad email.\"", web.Html);
        }
    }
}
