namespace user
{
    /// <summary>
    /// Expected payments of one month in the payment forecast.
    /// </summary>
    public class MonthPay
    {
        public int Year;
        public int Month;
        public double Amt;
    }
}
