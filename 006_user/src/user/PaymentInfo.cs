using System.Net.Mail;
using System.Web;
using System.Security.Cryptography;

namespace user
{
    /// <summary>
    /// Price breakdown built by Common.GetPaymentInfo. The defaults apply only where an edition
    /// branch does not overwrite them.
    /// </summary>
    public class PaymentInfo
    {
        public double UnitPrice = 0.0;
        public double UpfrontAmount = 0.0;
        public double RecurringAmount = 0.0;
        public string RecurringPeriod = "MONT";

        public string UnitDesc = "Per User";
        /// <summary>
        /// 30 * 100 = 3000 days.
        /// </summary>
        public int StartInDays = 30 * 100;
    }
}
