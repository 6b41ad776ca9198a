using System;
using PipeDriveLib;
using user;
using Xunit;

namespace FileServerSuite.Tests.Reseller
{
    // The channel site: channel companies registered by a partner, their users, and the leads those users
    // brought in with the CRM deal of each.
    [Collection("Reseller")]
    public class ChannelTests
    {
        readonly ResellerFixture site;

        public ChannelTests(ResellerFixture site)
        {
            this.site = site;
        }

        static Guid AddEntry(string company, string email, string role, Guid domain, Guid createBy)
        {
            Guid id = Guid.NewGuid();
            ResellerTable.AddPartner(id, company, "Name of " + company, "", "", "", "", "", "", "", "", "https://" + email.Split('@')[1],
                email, "", 0, 0, role, "", domain, createBy);
            return id;
        }

        [Fact]
        public void PartnerRegistersChannelCompaniesAndListsThemSorted()
        {
            string email = ResellerFixture.NewEmail();
            site.NewPartner(email, "Pw#12345");
            WebFormsClient web = site.SignedIn(email, "Pw#12345");
            string tag = Guid.NewGuid().ToString("N").Substring(0, 6);

            web.Post("mylannolix/channel/Register_ChannelCompany.aspx", "BtnRegisterCompany", "formGroupCompanyName", "Beta " + tag, "formGroupCompanyUrl", "https://beta" + tag + ".example");
            Assert.Equal("/management/mylannolix/channel/ListChannelCompany.aspx", web.Location);
            web.Post("mylannolix/channel/Register_ChannelCompany.aspx", "BtnRegisterCompany", "formGroupCompanyName", "Alpha " + tag, "formGroupCompanyUrl", "https://alpha" + tag + ".example");
            web.Post("mylannolix/channel/Register_ChannelCompany.aspx", "BtnRegisterCompany", "formGroupCompanyName", "beta " + tag, "formGroupCompanyUrl", "https://other.example");
            Assert.Contains("Company name already registered", web.Html);
            web.Post("mylannolix/channel/Register_ChannelCompany.aspx", "BtnRegisterCompany", "formGroupCompanyName", "Gamma " + tag, "formGroupCompanyUrl", "https://alpha" + tag + ".example");
            Assert.Contains("Company url already in use", web.Html);
            web.Post("mylannolix/channel/Register_ChannelCompany.aspx", "BtnRegisterCompany", "formGroupCompanyName", "Delta " + tag);
            Assert.Contains("Company URL can not be empty.", web.Html);

            web.Get("mylannolix/channel/ListChannelCompany.aspx");
            Assert.True(web.Html.IndexOf("Beta " + tag) < web.Html.IndexOf("Alpha " + tag));
            web.PostBack("lbCompany");
            Assert.True(web.Html.IndexOf("Alpha " + tag) < web.Html.IndexOf("Beta " + tag));
            web.PostBack("lbCompany");
            Assert.True(web.Html.IndexOf("Beta " + tag) < web.Html.IndexOf("Alpha " + tag));
            Assert.DoesNotContain("Gamma " + tag, web.Html);
        }

        [Fact]
        public void ChannelUsersAndTheirLeadsShowWithTheLeadsDeals()
        {
            Guid company = AddEntry("Chan Co", ResellerFixture.NewEmail(), "ChannelCompany", Guid.Empty, Guid.Empty);
            Guid channelUser = AddEntry("Chan Co", ResellerFixture.NewEmail(), "ChannelCompanyUser", company, company);
            SingleDealResult deal = new PipeDrive(ResellerFixture.CrmKey).AddDeal("Lead One", "Lee One", "555", "lee@one.example", "p1",
                DateTime.Now, 100, "from the channel", "US", PipeDrive.DEPLOYMENTSIZE.UNDER100, 1);
            Assert.True(deal.success, deal.error);
            Guid lead = AddEntry("Lead One", "lee@one.example", "ChannelRegisteredLead", company, channelUser);
            ClusterSettings.AddOrUpdateUserSetting(lead, "PartnerPipeDrive", deal.data.id.ToString(), "acct_info");
            Guid lostLead = AddEntry("Lead Two", "lee@two.example", "ChannelRegisteredLead", company, channelUser);
            ClusterSettings.AddOrUpdateUserSetting(lostLead, "PartnerPipeDrive", "987654", "acct_info");

            WebFormsClient web = new WebFormsClient(site.BaseUrl);
            web.Get("mylannolix/channel/List_ChannelCompanyUser.aspx?c=" + company);
            Assert.Contains("List_ChannelCompanyUser_Leads.aspx?u=" + channelUser, web.Html);
            web.Get("mylannolix/channel/ListChannelCompanyLeads.aspx?c=" + company);
            Assert.Contains("lee@two.example", web.Html);

            web.Get("mylannolix/channel/List_ChannelCompanyUser_Leads.aspx?u=" + channelUser + "&c=" + company);
            Assert.Contains("<span class=\"deal\">#" + deal.data.id + " open", web.Html);
            Assert.Equal(1, web.Html.Split(new[] { "class=\"deal\"" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("lee@two.example", web.Html);
        }

        [Fact]
        public void AChannelCompanyShowsOnlyToThePartnerThatRegisteredIt()
        {
            string owner = ResellerFixture.NewEmail(), other = ResellerFixture.NewEmail();
            Guid partner = site.NewPartner(owner, "Pw#12345");
            site.NewPartner(other, "Pw#12345");
            Guid company = AddEntry("Own Co", ResellerFixture.NewEmail(), "ChannelCompany", Guid.Empty, partner);
            Guid channelUser = AddEntry("Own Co", "cu" + company.ToString("N") + "@own.example", "ChannelCompanyUser", company, company);
            AddEntry("Own Lead", "lead" + company.ToString("N") + "@own.example", "ChannelRegisteredLead", company, channelUser);

            foreach (string email in new[] { other, owner })
            {
                WebFormsClient web = site.SignedIn(email, "Pw#12345");
                web.Get("mylannolix/channel/List_ChannelCompanyUser.aspx?c=" + company);
                Assert.Equal(email == owner, web.Html.Contains("cu" + company.ToString("N")));
                web.Get("mylannolix/channel/ListChannelCompanyLeads.aspx?c=" + company);
                Assert.Equal(email == owner, web.Html.Contains("lead" + company.ToString("N")));
                web.Get("mylannolix/channel/List_ChannelCompanyUser_Leads.aspx?u=" + channelUser + "&c=" + company);
                Assert.Equal(email == owner, web.Html.Contains("lead" + company.ToString("N")));
            }
        }

        [Fact]
        public void LeadsArePagedByThree()
        {
            Guid company = AddEntry("Page Co", ResellerFixture.NewEmail(), "ChannelCompany", Guid.Empty, Guid.Empty);
            Guid channelUser = AddEntry("Page Co", ResellerFixture.NewEmail(), "ChannelCompanyUser", company, company);
            foreach (string name in new[] { "Lead A", "Lead B", "Lead C", "Lead D" })
                AddEntry(name, ResellerFixture.NewEmail(), "ChannelRegisteredLead", company, channelUser);

            WebFormsClient web = new WebFormsClient(site.BaseUrl);
            web.Get("mylannolix/channel/List_ChannelCompanyUser_Leads.aspx?u=" + channelUser + "&c=" + company);
            web.PostBack("lbCompany");
            Assert.Contains("Lead C", web.Html);
            Assert.DoesNotContain("Lead D", web.Html);
            web.PostBack("lnkPage");
            Assert.Contains("Lead D", web.Html);
        }
    }
}
