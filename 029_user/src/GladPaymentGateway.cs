/*
 * Manages recurring billing profiles. CreateTallanorCloudProfile returns a ProfileId through its
 * out parameter, and every other method here takes that ProfileId as its first argument to update,
 * query, check or deactivate the profile.
 */
namespace user
{
    public interface GladPaymentGateway
    {
        /// <summary>
        /// ProfileId is an out parameter, so it is set whenever the call returns normally,
        /// alongside the string result.
        /// </summary>
        string CreateTallanorCloudProfile(string NameOnCard, string Email, string Street, string State, string City,
                                            string Zip, string PhoneNo, string Country, string CardNo, string Cvv2,
                                            string ExpDate, string StartTime, string PayPeriod,
                                            double OptAmt, double RecurAmt, out string ProfileId, string ProfileName);
        /// <summary>
        /// Takes the ProfileId produced by CreateTallanorCloudProfile; amounts are doubles.
        /// </summary>
        string UpdateRecurringProfile(string ProfileId, 
                                        double OneTimeCharge, double RecurringAmount,
                                        string StartTime, string PayPeriod, string ProfileName);
        /// <summary>
        /// Two status views: GetProfileStatus gives a TeamStatus, while IsProfileActive gives only
        /// a bool.
        /// </summary>
        TeamStatus GetProfileStatus(string ProfileId);
        bool IsProfileActive(string ProfileId);
        string DeactiveProfile(string ProfileId);
        string UpdateBillingInfo(string ProfileId, string NameOnCard, string Email, string Street, string State, string City,
                                                    string Zip, string PhoneNo, string Country, string CardNo, string Cvv2,
                                                    string ExpDate);
        RecurringParameter QueryRecurringPayDay(string ProfileId);
    }
}
