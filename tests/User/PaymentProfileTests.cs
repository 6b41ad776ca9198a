using PayPal.Payments.Transactions;
using user;
using Xunit;

namespace FileServerSuite.Tests.User
{
    public class PaymentProfileTests
    {
        [Fact]
        public void PayflowStandInAnswersUnpaidUntilATestSetsAProfilePaid()
        {
            string profileId;
            string error = GladPayProfileMgr.CreateTallanorCloudProfile("Ann Test", "ann@example.com", "1 Main St", "CA", "Town", "90000",
                "555", "US", "4111 1111 1111 1111", "123", "1230", "01012030", "MONT", 10, 20, out profileId, null);
            Assert.Equal(PayflowGateway.DeclinedMessage, error);
            Assert.Null(profileId);

            const string id = "RT0000000001";
            Assert.False(GladPayProfileMgr.IsProfileActive(id));
            Assert.Equal(TeamStatus.deactivated, GladPayProfileMgr.GetProfileStatus(id));
            Assert.Equal("0.00", GladPayProfileMgr.QueryRecurringPayDay(id).AMT);

            PayflowGateway.SetPaid(id, "20.00", "MONT", "01012030", "TallanorCloud");
            Assert.True(GladPayProfileMgr.IsProfileActive(id));
            Assert.Equal(TeamStatus.normal, GladPayProfileMgr.GetProfileStatus(id));
            // Taking more money is still declined.
            Assert.Equal(PayflowGateway.DeclinedMessage, GladPayProfileMgr.IncreaseRecurringAmount(id, 5, 1));

            Assert.Null(GladPayProfileMgr.DeactiveProfile(id));
            Assert.False(GladPayProfileMgr.IsProfileActive(id));
        }
    }
}
