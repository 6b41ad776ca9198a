// Stand-in for the PayPal Payflow Pro .NET SDK (PayPal.Payments.*), which no package registry serves.
// It holds only the members GladPaymentGatewayPayPal uses. Transactions are not sent anywhere: an
// in-process gateway (PayflowGateway) answers them. It takes no payment: card charges are declined and
// every recurring profile reads as not active, unless a test has called PayflowGateway.SetPaid.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using PayPal.Payments.DataObjects;

namespace PayPal.Payments.Common
{
}

namespace PayPal.Payments.Common.Utility
{
    public static class PayflowUtility
    {
        /// <summary>A new request id for each transaction.</summary>
        public static string RequestId
        {
            get { return Guid.NewGuid().ToString("N"); }
        }
    }
}

namespace PayPal.Payments.DataObjects
{
    public class Currency
    {
        public Currency(decimal amount, string currencyCode)
        {
            Amount = amount;
            CurrencyCode = currencyCode;
        }

        public decimal Amount { get; private set; }
        public string CurrencyCode { get; private set; }

        public override string ToString()
        {
            return Amount.ToString("0.00", CultureInfo.InvariantCulture);
        }
    }

    public class BillTo
    {
        public string FirstName { get; set; }
        public string Email { get; set; }
        public string Street { get; set; }
        public string State { get; set; }
        public string City { get; set; }
        public string Zip { get; set; }
        public string PhoneNum { get; set; }
        public string BillToCountry { get; set; }
    }

    public class Invoice
    {
        public Currency Amt { get; set; }
        public BillTo BillTo { get; set; }
    }

    public class CreditCard
    {
        public CreditCard(string acct, string expDate)
        {
            Acct = acct;
            ExpDate = expDate;
        }

        public string Acct { get; private set; }
        public string ExpDate { get; private set; }
        public string Cvv2 { get; set; }
    }

    public class CardTender
    {
        public CardTender(CreditCard card)
        {
            Card = card;
        }

        public CreditCard Card { get; private set; }
    }

    public class RecurringInfo
    {
        public string ProfileName { get; set; }
        public string OrigProfileId { get; set; }
        public string Start { get; set; }
        public string PayPeriod { get; set; }
        public long Term { get; set; }
        public string OptionalTrx { get; set; }
        public Currency OptionalTrxAmt { get; set; }
        public string PaymentHistory { get; set; }
    }

    public class UserInfo
    {
        public UserInfo(string user, string vendor, string partner, string password)
        {
            User = user;
            Vendor = vendor;
            Partner = partner;
            Password = password;
        }

        public string User { get; private set; }
        public string Vendor { get; private set; }
        public string Partner { get; private set; }
        public string Password { get; private set; }
    }

    public class PayflowConnectionData
    {
    }

    public class TransactionResponse
    {
        public int Result { get; set; }
        public string RespMsg { get; set; }
    }

    public class RecurringResponse
    {
        public string ProfileId { get; set; }
        public string Status { get; set; }
        public string NumFailPayments { get; set; }
        public string NextPayment { get; set; }
        public string Amt { get; set; }
        public string PayPeriod { get; set; }
        public string ProfileName { get; set; }
    }

    public class Response
    {
        public TransactionResponse TransactionResponse { get; set; }
        public RecurringResponse RecurringResponse { get; set; }
    }
}

namespace PayPal.Payments.Transactions
{
    /// <summary>
    /// The in-process gateway behind the stand-in transactions. It keeps the recurring profiles it
    /// knows (those a test has set paid, and cancelled ones). Charges and changes that would take
    /// money are declined; an inquiry reports a profile as active only when a test set it paid.
    /// </summary>
    public static class PayflowGateway
    {
        public const int Approved = 0;
        public const int Declined = 12;
        public const string DeclinedMessage = "Declined: the billing stand-in takes no payment";

        static readonly Dictionary<string, RecurringResponse> m_Paid = new Dictionary<string, RecurringResponse>();

        /// <summary>
        /// For tests only: makes the profile read as an active, paid recurring profile.
        /// </summary>
        public static void SetPaid(string profileId, string amount, string payPeriod, string nextPayment, string profileName)
        {
            lock (m_Paid)
            {
                m_Paid[profileId] = new RecurringResponse
                {
                    ProfileId = profileId,
                    Status = "ACTIVE",
                    NumFailPayments = "0",
                    Amt = amount,
                    PayPeriod = payPeriod,
                    NextPayment = nextPayment,
                    ProfileName = profileName
                };
            }
        }

        internal static Response Answer(string action, RecurringInfo info)
        {
            Response resp = new Response { TransactionResponse = new TransactionResponse(), RecurringResponse = new RecurringResponse() };
            string id = info == null ? null : info.OrigProfileId;
            lock (m_Paid)
            {
                switch (action)
                {
                    case "I":
                        resp.TransactionResponse.Result = Approved;
                        resp.TransactionResponse.RespMsg = "Approved";
                        if (id != null && m_Paid.ContainsKey(id))
                        {
                            resp.RecurringResponse = m_Paid[id];
                        }
                        else
                        {
                            resp.RecurringResponse.ProfileId = id;
                            resp.RecurringResponse.Status = "DEACTIVATED BY MERCHANT";
                            resp.RecurringResponse.NumFailPayments = "0";
                            resp.RecurringResponse.Amt = "0.00";
                            resp.RecurringResponse.PayPeriod = info == null ? null : info.PayPeriod;
                            resp.RecurringResponse.ProfileName = info == null ? null : info.ProfileName;
                        }
                        break;
                    case "C":
                        resp.TransactionResponse.Result = Approved;
                        resp.TransactionResponse.RespMsg = "Approved";
                        resp.RecurringResponse.ProfileId = id;
                        if (id != null)
                            m_Paid.Remove(id);
                        break;
                    default:
                        resp.TransactionResponse.Result = Declined;
                        resp.TransactionResponse.RespMsg = DeclinedMessage;
                        resp.RecurringResponse.ProfileId = id;
                        break;
                }
            }
            return resp;
        }
    }

    public abstract class RecurringTransaction
    {
        readonly string m_Action;
        protected readonly UserInfo m_User;
        protected readonly RecurringInfo m_Info;
        protected readonly Invoice m_Invoice;
        protected readonly CardTender m_Tender;
        protected readonly string m_RequestId;

        protected RecurringTransaction(string action, UserInfo user, RecurringInfo info, Invoice invoice, CardTender tender, string requestId)
        {
            m_Action = action;
            m_User = user;
            m_Info = info;
            m_Invoice = invoice;
            m_Tender = tender;
            m_RequestId = requestId;
        }

        /// <summary>The request as Payflow name-value pairs; the card number and password are masked.</summary>
        public string Request
        {
            get
            {
                StringBuilder sb = new StringBuilder("TRXTYPE=R&ACTION=" + m_Action);
                Add(sb, "USER", m_User == null ? null : m_User.User);
                Add(sb, "VENDOR", m_User == null ? null : m_User.Vendor);
                Add(sb, "PARTNER", m_User == null ? null : m_User.Partner);
                Add(sb, "PWD", m_User == null || m_User.Password == null ? null : "XXXX");
                if (m_Info != null)
                {
                    Add(sb, "ORIGPROFILEID", m_Info.OrigProfileId);
                    Add(sb, "PROFILENAME", m_Info.ProfileName);
                    Add(sb, "START", m_Info.Start);
                    Add(sb, "PAYPERIOD", m_Info.PayPeriod);
                    Add(sb, "TERM", m_Info.Term == 0 ? null : m_Info.Term.ToString(CultureInfo.InvariantCulture));
                    Add(sb, "OPTIONALTRX", m_Info.OptionalTrx);
                    Add(sb, "OPTIONALTRXAMT", m_Info.OptionalTrxAmt == null ? null : m_Info.OptionalTrxAmt.ToString());
                    Add(sb, "PAYMENTHISTORY", m_Info.PaymentHistory);
                }
                if (m_Invoice != null)
                {
                    Add(sb, "AMT", m_Invoice.Amt == null ? null : m_Invoice.Amt.ToString());
                    Add(sb, "CURRENCY", m_Invoice.Amt == null ? null : m_Invoice.Amt.CurrencyCode);
                    if (m_Invoice.BillTo != null)
                    {
                        Add(sb, "FIRSTNAME", m_Invoice.BillTo.FirstName);
                        Add(sb, "EMAIL", m_Invoice.BillTo.Email);
                        Add(sb, "STREET", m_Invoice.BillTo.Street);
                        Add(sb, "CITY", m_Invoice.BillTo.City);
                        Add(sb, "STATE", m_Invoice.BillTo.State);
                        Add(sb, "ZIP", m_Invoice.BillTo.Zip);
                        Add(sb, "PHONENUM", m_Invoice.BillTo.PhoneNum);
                        Add(sb, "COUNTRY", m_Invoice.BillTo.BillToCountry);
                    }
                }
                if (m_Tender != null && m_Tender.Card != null)
                {
                    string acct = m_Tender.Card.Acct ?? "";
                    Add(sb, "TENDER", "C");
                    Add(sb, "ACCT", acct.Length > 4 ? new string('X', acct.Length - 4) + acct.Substring(acct.Length - 4) : acct);
                    Add(sb, "EXPDATE", m_Tender.Card.ExpDate);
                }
                return sb.ToString();
            }
        }

        static void Add(StringBuilder sb, string name, string value)
        {
            if (value == null)
                return;
            // Payflow's length tag: NAME[length]=value lets the value hold '&' and '='.
            sb.Append('&').Append(name).Append('[').Append(value.Length).Append("]=").Append(value);
        }

        public Response SubmitTransaction()
        {
            return PayflowGateway.Answer(m_Action, m_Info);
        }
    }

    public class RecurringAddTransaction : RecurringTransaction
    {
        public RecurringAddTransaction(UserInfo user, PayflowConnectionData connection, Invoice invoice, CardTender tender, RecurringInfo info, string requestId)
            : base("A", user, info, invoice, tender, requestId)
        {
        }
    }

    public class RecurringModifyTransaction : RecurringTransaction
    {
        public RecurringModifyTransaction(UserInfo user, PayflowConnectionData connection, RecurringInfo info, Invoice invoice, CardTender tender, string requestId)
            : base("M", user, info, invoice, tender, requestId)
        {
        }
    }

    public class RecurringInquiryTransaction : RecurringTransaction
    {
        public RecurringInquiryTransaction(UserInfo user, PayflowConnectionData connection, RecurringInfo info, string requestId)
            : base("I", user, info, null, null, requestId)
        {
        }
    }

    public class RecurringCancelTransaction : RecurringTransaction
    {
        public RecurringCancelTransaction(UserInfo user, PayflowConnectionData connection, RecurringInfo info, string requestId)
            : base("C", user, info, null, null, requestId)
        {
        }
    }
}
