using System;
using System.Globalization;

namespace user
{
    /// <summary>
    /// Recurring payment profiles, through the PayPal payment gateway. Failed profile creations
    /// are counted per card, email and address (pay_profile_failures settings); after
    /// MaxFailedAttempts within a day no further profile may be created from them.
    /// </summary>
    public class GladPayProfileMgr
    {
        public const int MaxFailedAttempts = 3;
        const string FailureTag = "pay_profile_failures";

        static GladPaymentGateway Gateway
        {
            get { return new GladPaymentGatewayPayPal(); }
        }

        public static string CreateTallanorCloudProfile(string NameOnCard, string Email, string Street, string State, string City,
                                            string Zip, string PhoneNo, string Country, string CardNo, string Cvv2,
                                            string ExpDate, string StartTime, string PayPeriod,
                                            double OptAmt, double RecurAmt, out string ProfileId, string ProfileName)
        {
            return Gateway.CreateTallanorCloudProfile(NameOnCard, Email, Street, State, City, Zip, PhoneNo, Country, CardNo, Cvv2,
                ExpDate, StartTime, PayPeriod, OptAmt, RecurAmt, out ProfileId, ProfileName);
        }

        public static string UpdateRecurringProfile(string ProfileId, double OneTimeCharge, double RecurringAmount,
                                        string StartTime, string PayPeriod, string ProfileName)
        {
            return Gateway.UpdateRecurringProfile(ProfileId, OneTimeCharge, RecurringAmount, StartTime, PayPeriod, ProfileName);
        }

        /// <summary>
        /// Raises the recurring amount by Increase and charges OneTimeCharge once; an empty string
        /// means success, anything else is the error.
        /// </summary>
        public static string IncreaseRecurringAmount(string ProfileId, double Increase, double OneTimeCharge)
        {
            RecurringParameter rp = QueryRecurringPayDay(ProfileId);
            if (rp == null)
                return "failed to query the recurring profile";

            double amt;
            if (!double.TryParse(rp.AMT, NumberStyles.Any, CultureInfo.InvariantCulture, out amt))
                return "bad recurring amount:" + rp.AMT;

            return UpdateRecurringProfile(ProfileId, OneTimeCharge, Math.Round(amt + Increase, 2), null, null, null);
        }

        public static TeamStatus GetProfileStatus(string ProfileId)
        {
            return Gateway.GetProfileStatus(ProfileId);
        }

        public static bool IsProfileActive(string ProfileId)
        {
            return Gateway.IsProfileActive(ProfileId);
        }

        public static string DeactiveProfile(string ProfileId)
        {
            return Gateway.DeactiveProfile(ProfileId);
        }

        public static RecurringParameter QueryRecurringPayDay(string ProfileId)
        {
            return Gateway.QueryRecurringPayDay(ProfileId);
        }

        public static bool CanCreateProfile(Guid DomainId, string NameOnCard, string Email, string CardNo, string IPAddr)
        {
            foreach (string key in FailureKeys(Email, CardNo, IPAddr))
            {
                if (GetFailures(key) >= MaxFailedAttempts)
                    return false;
            }
            return true;
        }

        public static void RegisterFailedCreateProfileEvent(Guid DomainId, string NameOnCard, string Email, string CardNo, string IPAddr)
        {
            foreach (string key in FailureKeys(Email, CardNo, IPAddr))
                ClusterSettings.AddOrUpdateSetting(key, (GetFailures(key) + 1) + ";" + DateTime.UtcNow.ToString("u"), FailureTag);
        }

        public static void RegisterSuccessCreateProfileEvent(Guid DomainId, string NameOnCard, string Email, string CardNo, string IPAddr)
        {
            foreach (string key in FailureKeys(Email, CardNo, IPAddr))
                ClusterSettings.AddOrUpdateSetting(key, "0;" + DateTime.UtcNow.ToString("u"), FailureTag);
        }

        /// <summary>
        /// The card number is kept only as a hash.
        /// </summary>
        static string[] FailureKeys(string Email, string CardNo, string IPAddr)
        {
            return new string[] {
                "email:" + (Email ?? "").Trim().ToLower(),
                "card:" + AccessTicket.GetSha1Hash((CardNo ?? "").Replace(" ", "")),
                "ip:" + (IPAddr ?? "") };
        }

        /// <summary>
        /// Failures older than a day are forgotten.
        /// </summary>
        static int GetFailures(string Key)
        {
            string s = ClusterSettings.GetSingleSetting(Key, FailureTag);
            if (string.IsNullOrEmpty(s))
                return 0;
            string[] parts = s.Split(';');
            int count;
            DateTime last;
            if (parts.Length != 2 || !int.TryParse(parts[0], out count) || !DateTime.TryParse(parts[1], out last))
                return 0;
            if ((DateTime.UtcNow - last.ToUniversalTime()).TotalDays > 1)
                return 0;
            return count;
        }
    }
}
