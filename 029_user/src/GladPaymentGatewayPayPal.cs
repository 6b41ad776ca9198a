/*
 * Creates, changes, inspects and cancels recurring card billing profiles through the PayPal
 * Payflow SDK. Each method reads the four credential settings, builds SDK request objects and
 * submits one recurring transaction. It then reduces the response to a plain result: null or an
 * error string for changes, a TeamStatus for status checks, and a RecurringParameter for
 * inquiries. QueryRecurringPayDay is the shared inquiry step. The update, billing and cancel
 * methods call it first so they can resend the profile's current name, next payment date and
 * period. Billing updates also store an encrypted copy of the entered details in cluster settings
 * under the profile id, and a successful cancel deletes that copy.
 */
using PayPal.Payments.Transactions;
using PayPal.Payments.DataObjects;
using System;
using System.Security.Cryptography;
using PayPal.Payments.Common.Utility;
using PayPal.Payments.Common;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Net.Http;

namespace user
{
    /// <summary>
    /// No fields are held, so calls are independent. Every method rebuilds its credentials and
    /// connection from settings on each call, and the only data kept between calls is the
    /// "recurring_profile" record in ClusterSettings.
    /// </summary>
    public class GladPaymentGatewayPayPal : GladPaymentGateway
    {
        /// <summary>
        /// Builds the invoice, billing address, card tender and recurring schedule, then submits an
        /// add transaction. On success it returns null and hands back the new id through ProfileId;
        /// on any failure it returns a message string instead.
        /// </summary>
        public String CreateTallanorCloudProfile(string NameOnCard, string Email, string Street, string State, string City, string Zip, string PhoneNo, string Country, string CardNo, string Cvv2, string ExpDate,
            string StartTime, string PayPeriod, double OptAmt, double RecurAmt, out string ProfileId, string ProfileName)
        {
            //According to. gets the commom data which is used when call different transactions 
            string user = SecureWebConfigSettings.GetSetting("User");
            string password = SecureWebConfigSettings.GetSetting("Password");
            string partner = SecureWebConfigSettings.GetSetting("Partner");
            string vendor = SecureWebConfigSettings.GetSetting("Vendor");

            // Cleared first so that every failure return leaves ProfileId null. Only the Result ==
            // 0 branch assigns it.
            ProfileId = null;

            Trace.WriteLine("[paypal][CreateTallanorCloudProfile]" + NameOnCard);

            //Billing information
            Invoice invoice = new Invoice();
            // RecurAmt is cast from double to decimal and becomes the per-period amount on the
            // invoice, always in USD.
            Currency billingAmt = new Currency((decimal)RecurAmt, "USD");
            invoice.Amt = billingAmt;

            BillTo billto = new BillTo();
            billto.FirstName = NameOnCard;
            billto.Email = Email;
            billto.Street = Street;
            billto.State = State;
            billto.City = City;
            billto.Zip = Zip;
            billto.PhoneNum = PhoneNo;
            billto.BillToCountry = Country;
            invoice.BillTo = billto;

            Trace.WriteLine("[paypal][CreateTallanorCloudProfile]billing:" + NameOnCard);

            //Credit card information
            string cardnum = CardNo;
            // Spaces and dashes are removed before the card object is built, so "1234 5678-9012"
            // is sent as "123456789012". Other characters pass through unchanged.
            cardnum = cardnum.Replace(" ", string.Empty);
            cardnum = cardnum.Replace("-", string.Empty);
            CreditCard card = new CreditCard(cardnum, ExpDate);
            card.Cvv2 = Cvv2;
            CardTender tender = new CardTender(card);

            Trace.WriteLine("[paypal][CreateTallanorCloudProfile]card:" + NameOnCard);

            //Recurring information
            RecurringInfo recurInfo = new RecurringInfo();
            recurInfo.Start = StartTime;
            // Both null and an empty string fall back to the fixed default name; any other value
            // is used as given.
            if (string.IsNullOrEmpty(ProfileName))
            {
                recurInfo.ProfileName = "TallanorCloud";
            }
            else
            {
                recurInfo.ProfileName = ProfileName;
            }
            Trace.WriteLine("[paypal][CreateTallanorCloudProfile]profile name:" + NameOnCard + "," + recurInfo.ProfileName);

            recurInfo.PayPeriod = PayPeriod;
            // Term is the same constant in every request this class sends and is not derived from
            // any argument.
            recurInfo.Term = 999;

            //for setup fee.
            recurInfo.OptionalTrx = "S";
            // Unlike UpdateRecurringProfile, this amount is not rounded and the optional
            // transaction is attached even when OptAmt is zero.
            Currency optAmt = new Currency((decimal)OptAmt, "USD");
            recurInfo.OptionalTrxAmt = optAmt;

            Trace.WriteLine("[paypal][CreateTallanorCloudProfile]user:" + NameOnCard + "," + user + "," + vendor + "," + partner);

            UserInfo puser = new UserInfo(user, vendor, partner, password);
            PayflowConnectionData connection = new PayflowConnectionData();

                // Each submission takes a fresh request id from PayflowUtility.RequestId.
                RecurringAddTransaction trans = new RecurringAddTransaction(puser, connection, invoice, tender, recurInfo, PayflowUtility.RequestId);
                string output = trans.Request;
                Response resp = trans.SubmitTransaction();

            Trace.WriteLine("[paypal][CreateTallanorCloudProfile]after submit:" + NameOnCard + "," + user + "," + vendor + "," + partner);

                // The outcomes map as follows. A null response gives "failed to get response". A
                // recurring part with no transaction part gives "no trans response". Result 0
                // gives null plus ProfileId, and any other Result gives RespMsg. A missing
                // recurring part gives a "no recur response" string, with RespMsg appended when
                // the transaction part exists.
                if (resp != null)
                {
                    // Get the Transaction Response parameters.
                    TransactionResponse trxnResponse = resp.TransactionResponse;
                    RecurringResponse recurResponse = resp.RecurringResponse;

                    if (recurResponse != null)
                    {
                        if (trxnResponse == null)
                        {
                            Trace.WriteLine("[paypal][CreateTallanorCloudProfile]response, no trans:" + NameOnCard + "," + user + "," + vendor + "," + partner);
                            return "no trans response";
                        }
                        else if (trxnResponse.Result == 0)
                        {
                            // The id comes from the recurring part of the response, not from the
                            // transaction part.
                            ProfileId = recurResponse.ProfileId;
                            return null;
                        }
                        else
                        {
                            return trxnResponse.RespMsg;
                        }
                    }
                    else
                    {
                        if (trxnResponse != null)
                        {
                            Trace.WriteLine("[paypal][CreateTallanorCloudProfile]response null:" + NameOnCard + "," + user + "," + vendor + "," + partner + "," + trxnResponse.RespMsg);
                            return "no recur response:" + trxnResponse.RespMsg;
                        }
                        else
                        {
                            Trace.WriteLine("[paypal][CreateTallanorCloudProfile]response, response erro null:" + NameOnCard + "," + user + "," + vendor + "," + partner);
                            return "no recur response";
                        }
                    }
                }
                else
                {
                    return "failed to get response";
                }
        }

        /// <summary>
        /// Changes the amount, schedule or name of an existing profile. Null StartTime, PayPeriod
        /// or ProfileName keep the profile's current values, which are read through
        /// QueryRecurringPayDay before the modify request is built.
        /// </summary>
        public String UpdateRecurringProfile(string ProfileId, double OneTimeCharge, double RecurringAmount,
           //Optional
           string StartTime, string PayPeriod, 
            //Optional parameters
           string ProfileName)
        {
            //Common parameter
            string user = SecureWebConfigSettings.GetSetting("User");
            string password = SecureWebConfigSettings.GetSetting("Password");
            string partner = SecureWebConfigSettings.GetSetting("Partner");
            string vendor = SecureWebConfigSettings.GetSetting("Vendor");

           // If the inquiry fails, no modify request is sent and the caller gets the error string.
           RecurringParameter parm = QueryRecurringPayDay(ProfileId);
           if (parm == null)
               return "error query recurring info";

           // Only null triggers the fallback. An empty string is not null, so it is sent as the
           // new value.
           if (StartTime == null) StartTime = parm.NEXTPAYMENT;
           if (PayPeriod == null) PayPeriod = parm.PAYPERIOD;
           if (ProfileName == null) ProfileName = parm.PROFILENAME;

            UserInfo puser = new UserInfo(user, vendor, partner, password);
            PayflowConnectionData connection = new PayflowConnectionData();

            RecurringInfo info = new RecurringInfo();
            info.ProfileName = ProfileName;
            info.OrigProfileId = ProfileId;
            info.Start = StartTime;
            info.PayPeriod = PayPeriod;
            info.Term = 999;

            //Amt
            Invoice invoice = new Invoice();
            // RecurringAmount is always sent as the new per-period amount; unlike the schedule
            // fields, it has no fallback to the current amount.
            Currency billingAmt = new Currency((decimal)RecurringAmount, "USD");
            invoice.Amt = billingAmt;

            //No Billing info, No CC info
            RecurringModifyTransaction trans;

            decimal setupFee = (decimal)OneTimeCharge;
            // The setup charge is attached only when it is positive, so zero or a negative value
            // sends no optional transaction. decimal.Round defaults to round-half-to-even, so
            // 12.345 becomes 12.34 and 12.355 becomes 12.36.
            if (setupFee > 0)
            {
                setupFee = decimal.Round(setupFee, 2);

                info.OptionalTrx = "S";
                Currency optAmt = new Currency(setupFee, "USD");
                info.OptionalTrxAmt = optAmt;
            }

            // Null is passed in the tender slot, so this request carries no card data, only the
            // schedule and amount.
            trans = new RecurringModifyTransaction(puser, connection, info, invoice, null, PayflowUtility.RequestId);
            Response resp = trans.SubmitTransaction();

            if (resp != null)
            {
                // Get the Transaction Response parameters.
                TransactionResponse trxnResponse = resp.TransactionResponse;
                RecurringResponse recurResponse = resp.RecurringResponse;

                // Null means the profile was modified. Otherwise the caller gets the processor
                // message, or a "no recur response" prefix when the recurring part is missing.
                if (recurResponse != null)
                {
                    if (trxnResponse.Result == 0)
                    {
                        return null;
                    }
                    else
                    {
                        return trxnResponse.RespMsg;
                    }
                }
                else
                {
                    return "no recur response:" + trxnResponse.RespMsg;
                }
            }
            else
            {
                return "failed to get response";
            }
        }

        /// <summary>
        /// Check if the PayPal Profile is activate
        /// </summary>
        /// <param name="ProfileId">The profile Id to PayPal</param>
        /// <returns></returns>
        public TeamStatus GetProfileStatus(string ProfileId)
        {
            // Runs the same inquiry as QueryRecurringPayDay but reduces it to a TeamStatus. A
            // failed payment count outranks the ACTIVE status, and every missing or unsuccessful
            // response yields unknown.
            String user = SecureWebConfigSettings.GetSetting("User");
            String password = SecureWebConfigSettings.GetSetting("Password");
            String partner = SecureWebConfigSettings.GetSetting("Partner");
            String vendor = SecureWebConfigSettings.GetSetting("Vendor");

            UserInfo puser = new UserInfo(user, vendor, partner, password);
            PayflowConnectionData connection = new PayflowConnectionData();

            RecurringInfo info = new RecurringInfo();
            info.OrigProfileId = ProfileId;

            info.PaymentHistory = "N";

            Trace.WriteLine("[PayPal]Get Paypal Profile:" + ProfileId);

            RecurringInquiryTransaction trans = new RecurringInquiryTransaction(puser, connection, info, PayflowUtility.RequestId);
            Response resp = trans.SubmitTransaction();

            if (resp != null)
            {
                // Get the Transaction Response parameters.
                TransactionResponse trxnResponse = resp.TransactionResponse;

                if (trxnResponse != null)
                {
                    RecurringResponse recurResponse = resp.RecurringResponse;

                    if (recurResponse != null)
                    {
                        if (trxnResponse.Result == 0)
                        {
                            Trace.WriteLine("[PayPal]Get Paypal Profile-1:" + ProfileId + "," + recurResponse.NumFailPayments);

                            // A count of "2" returns failedpayment even if the profile is ACTIVE.
                            // A count of "0" falls through to the status check. A non-numeric
                            // count such as "x" throws inside the try, is ignored, and also falls
                            // through.
                            if (!String.IsNullOrEmpty(recurResponse.NumFailPayments))
                            {
                                try
                                {
                                    int numF = int.Parse(recurResponse.NumFailPayments);
                                    if (numF >= 1)
                                        return TeamStatus.failedpayment;
                                }
                                catch (Exception) { }
                            }

                            Trace.WriteLine("[PayPal]profile status:" + ProfileId + "," + recurResponse.Status);

                            // This is an exact, case-sensitive comparison. Any other status text,
                            // including different casing, is reported as deactivated.
                            if (recurResponse.Status == "ACTIVE")
                                return TeamStatus.normal;
                            else
                                return TeamStatus.deactivated;
                        }
                    }
                    else
                    {
                        Trace.WriteLine("[PayPal][failed]no recur response,:" + ProfileId);
                    }
                }

                else
                {
                    Trace.WriteLine("[PayPal][failed]no trans response,:" + ProfileId);
                }
            }
            else
                Trace.WriteLine("[PayPal][failed]no, resp,Get Paypal Profile:" + ProfileId);

            // Reached for a null response, a missing transaction or recurring part, or a non-zero
            // Result.
            return TeamStatus.unknown;
        }

        public Boolean IsProfileActive(string ProfileId)
        {
            // Only deactivated gives false. Both unknown (for example, when the inquiry cannot be
            // completed) and failedpayment count as active here.
            var status = GetProfileStatus(ProfileId);
            if (status == TeamStatus.deactivated)
                return false;
            else
                return true;
        }

        public String DeactiveProfile(String ProfileId)
        {
            //Common parameter
            string user = SecureWebConfigSettings.GetSetting("User");
            string password = SecureWebConfigSettings.GetSetting("Password");
            string partner = SecureWebConfigSettings.GetSetting("Partner");
            string vendor = SecureWebConfigSettings.GetSetting("Vendor");

           // The current profile is read so that its name, next payment date and period can be
           // sent with the cancel request. If the read fails, no cancel is attempted.
           RecurringParameter parm = QueryRecurringPayDay(ProfileId);
           if (parm == null)
               return "error query recurring info";

            UserInfo puser = new UserInfo(user, vendor, partner, password);
            PayflowConnectionData connection = new PayflowConnectionData();

            RecurringInfo info = new RecurringInfo();
            info.ProfileName = parm.PROFILENAME;
            info.OrigProfileId = ProfileId;
            info.Start = parm.NEXTPAYMENT;
            info.PayPeriod = parm.PAYPERIOD;
            info.Term = 999;

            // Cancels the profile identified by OrigProfileId. The schedule fields are copied
            // unchanged from the inquiry.
            RecurringCancelTransaction trans = new RecurringCancelTransaction(puser, connection, info, PayflowUtility.RequestId);
            Response resp = trans.SubmitTransaction();

            if (resp != null)
            {
                // Get the Transaction Response parameters.
                TransactionResponse trxnResponse = resp.TransactionResponse;
                RecurringResponse recurResponse = resp.RecurringResponse;

                if (recurResponse != null)
                {
                    if (trxnResponse.Result == 0)
                    {
                        // On success, the encrypted billing record that UpdateBillingInfo stored
                        // under this profile id is removed, using the same "recurring_profile"
                        // category.
                        ClusterSettings.DeleteSetting(ProfileId, "recurring_profile");

                        return null;
                    }
                    else
                    {
                        return "Failed to deacrivate:"+trxnResponse.RespMsg;
                    }
                }
                else
                {
                    return "no recur response:"+trxnResponse.RespMsg;
                }
            }
            else
            {
                return "failed to get response";
            }
        }
        /// <summary>
        /// Update the billing information
        /// </summary>
        /// <param name="ProfileId">The PayPal profile id</param>
        /// <param name="NameOnCard">New name of the card</param>
        /// <param name="Email">New Email Address</param>
        /// <param name="Street">New Street Address</param>
        /// <param name="State">New State</param>
        /// <param name="City">New City</param>
        /// <param name="Zip">New Zip</param>
        /// <param name="PhoneNo">New Phone Number</param>
        /// <param name="Country">New Country</param>
        /// <param name="CardNo">New CC number</param>
        /// <param name="Cvv2">New cvv2</param>
        /// <param name="ExpDate">New expiration Date</param>
        /// <returns></returns>
        public String UpdateBillingInfo(string ProfileId, string NameOnCard, string Email, string Street, string State, string City, string Zip, string PhoneNo, string Country, string CardNo, string Cvv2, string ExpDate)
        {
            // The inquiry runs before the settings are read, and its null result is checked only
            // after them. Nothing is sent when it fails.
            RecurringParameter parm = QueryRecurringPayDay(ProfileId);

            //Common parameter
            string user = SecureWebConfigSettings.GetSetting("User");
            string password = SecureWebConfigSettings.GetSetting("Password");
            string partner = SecureWebConfigSettings.GetSetting("Partner");
            string vendor = SecureWebConfigSettings.GetSetting("Vendor");
 
            if (parm == null)
                return "error query recurring info";

           try
           {
               // Builds a newline-separated record of fourteen values: the entered billing and
               // card fields in argument order, then the profile's current period, amount and next
               // payment date. Each value is followed by "\n", so the record ends with a newline.
               // Null arguments add nothing but still leave their separator.
               String EncryptedQuery = "";
               EncryptedQuery += NameOnCard;
               EncryptedQuery += "\n";
               EncryptedQuery += Email;
               EncryptedQuery += "\n";
               EncryptedQuery += Street;
               EncryptedQuery += "\n";
               EncryptedQuery += State;
               EncryptedQuery += "\n";
               EncryptedQuery += City;
               EncryptedQuery += "\n";
               EncryptedQuery += Zip;
               EncryptedQuery += "\n";
               EncryptedQuery += PhoneNo;
               EncryptedQuery += "\n";
               EncryptedQuery += Country;
               EncryptedQuery += "\n";
               EncryptedQuery += CardNo;
               EncryptedQuery += "\n";
               EncryptedQuery += Cvv2;
               EncryptedQuery += "\n";
               EncryptedQuery += ExpDate;
               EncryptedQuery += "\n";
               EncryptedQuery += parm.PAYPERIOD;
               EncryptedQuery += "\n";
               EncryptedQuery += parm.AMT;
               EncryptedQuery += "\n";
               EncryptedQuery += parm.NEXTPAYMENT;
               EncryptedQuery += "\n";

               //Amt
               Invoice invoice = new Invoice();
               // The current amount is re-sent so the charge stays the same. AMT is parsed as a
               // double, and if it is not numeric, the exception reaches the outer catch and its
               // message is returned.
               Currency billingAmt = new Currency((decimal)double.Parse(parm.AMT), "USD");
               invoice.Amt = billingAmt;

               //Billing information
               BillTo billto = new BillTo();
               billto.FirstName = NameOnCard;
               billto.Email = Email;
               billto.Street = Street;
               billto.State = State;
               billto.City = City;
               billto.Zip = Zip;
               billto.PhoneNum = PhoneNo;
               billto.BillToCountry = Country;
               invoice.BillTo = billto;

               //Credit card information
               string cardnum = CardNo;
               // The card is normalised the same way as when the profile is created. The encrypted
               // record above keeps CardNo exactly as entered.
               cardnum = cardnum.Replace(" ", string.Empty);
               cardnum = cardnum.Replace("-", string.Empty);
               CreditCard card = new CreditCard(cardnum, ExpDate);
               card.Cvv2 = Cvv2;
               CardTender tender = new CardTender(card);

               RecurringInfo info = new RecurringInfo();
               info.Start = parm.NEXTPAYMENT;
               info.ProfileName = parm.PROFILENAME;
               info.PayPeriod = parm.PAYPERIOD;
               info.Term = 999;
               info.OrigProfileId = ProfileId;

               UserInfo puser = new UserInfo(user, vendor, partner, password);
               PayflowConnectionData connection = new PayflowConnectionData();

               // Unlike UpdateRecurringProfile, this modify carries a card tender and billing
               // address, replacing the stored payment details while resending the current
               // schedule.
               RecurringModifyTransaction trans = new RecurringModifyTransaction(puser, connection, info, invoice, tender, PayflowUtility.RequestId);
               string output = trans.Request;
               Response resp = trans.SubmitTransaction();

               if (resp != null)
               {
                   // Get the Transaction Response parameters.
                   TransactionResponse trxnResponse = resp.TransactionResponse;
                   RecurringResponse recurResponse = resp.RecurringResponse;

                   if (recurResponse != null)
                   {
                       if (trxnResponse.Result == 0)
                       {
                           // The id returned by the processor becomes the storage key, so the
                           // record lines up with the key that DeactiveProfile deletes.
                           ProfileId = recurResponse.ProfileId;
                           try
                           {
                               // Failures while encrypting or storing the record are caught and
                               // ignored, so the method still returns null once the processor has
                               // accepted the change.
                               String EncryptedProfileInfo = TallanorCloud.Encrypt(EncryptedQuery);
                               ClusterSettings.AddOrUpdateSetting(ProfileId, EncryptedProfileInfo, "recurring_profile");
                           }
                           catch (Exception) { }

                           return null;
                       }
                       else
                       {
                           return trxnResponse.RespMsg;
                       }
                   }
                   else
                   {
                       return "no recur response:" + trxnResponse.RespMsg;
                   }
               }
               else
               {
                   return "failed to get response";
               }
            }
           catch(Exception Err)
           {
               // Any exception inside the block, such as a null CardNo reaching Replace, is
               // returned as its message string rather than thrown.
               return Err.Message;
           }
        }

        /// <summary>
        /// Fetches the profile's current next payment date, amount, status, period and name without
        /// payment history. It returns null for a null response, a missing transaction or recurring
        /// part, or a non-zero Result, which is how the update, billing and cancel methods detect a
        /// failed read.
        /// </summary>
        public RecurringParameter QueryRecurringPayDay(string ProfileId)
        {
            String user = SecureWebConfigSettings.GetSetting("User");
            String password = SecureWebConfigSettings.GetSetting("Password");
            String partner = SecureWebConfigSettings.GetSetting("Partner");
            String vendor = SecureWebConfigSettings.GetSetting("Vendor");
            
            UserInfo puser = new UserInfo(user, vendor, partner, password);
            PayflowConnectionData connection = new PayflowConnectionData();

            RecurringInfo info = new RecurringInfo();
            info.OrigProfileId = ProfileId;

            info.PaymentHistory = "N";

            RecurringInquiryTransaction trans = new RecurringInquiryTransaction(puser, connection, info, PayflowUtility.RequestId);
            Response resp = trans.SubmitTransaction();

            if (resp != null)
            {
                // Get the Transaction Response parameters.
                TransactionResponse trxnResponse = resp.TransactionResponse;

                if (trxnResponse != null)
                {
                    RecurringResponse recurResponse = resp.RecurringResponse;

                    if (recurResponse != null)
                    {
                        if (trxnResponse.Result == 0)
                        {
                            // The values are copied as the strings the response holds, so AMT must
                            // still be parsed by callers that need a number, as UpdateBillingInfo
                            // does.
                            RecurringParameter parm = new RecurringParameter();
                            parm.NEXTPAYMENT = recurResponse.NextPayment;
                            parm.AMT = recurResponse.Amt;
                            parm.STATUS = recurResponse.Status;
                            parm.PAYPERIOD = recurResponse.PayPeriod;
                            parm.PROFILENAME = recurResponse.ProfileName;
                            
                            return parm;
                        }
                    }
                }
            }
            return null;
        }
    }
}
