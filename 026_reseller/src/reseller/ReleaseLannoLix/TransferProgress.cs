/*
 * Carries the progress of one file transfer: file name, bytes transferred, total bytes and a
 * percentage. The three-argument constructor selects computing mode, where the percentage is
 * derived from the byte counts on every read; the four-argument constructor fixes a given
 * percentage instead. PercentCompleteStr turns the percentage into a whole-number string and
 * returns "success" once it reaches 100.
 */
using System;

namespace reseller.ReleaseLannoLix
{
    public class TransferProgress
    {

        private string m_FileName = "";

        /// <summary>
        /// -1 marks a value that has not been supplied.
        /// </summary>
        private long m_TransferredBytes = -1;

        private long m_TotalBytes = -1;

        private double m_PercentComplete = -1;

        private bool m_CalculatePercentComplete = true;

        public TransferProgress(string FileName, long TransferredBytes, long TotalBytes)
        {
            m_FileName = FileName;
            m_TransferredBytes = TransferredBytes;
            m_TotalBytes = TotalBytes;
            // The mode flag is still true from its initializer, so this reads a percentage
            // computed from the byte counts just assigned; the byte fields must be set before this
            // line.
            m_PercentComplete = PercentComplete;
            m_CalculatePercentComplete = true;
        }

        public TransferProgress(string FileName, long TransferredBytes, long TotalBytes, double PercComplete)
        {
            m_FileName = FileName;
            m_TransferredBytes = TransferredBytes;
            m_TotalBytes = TotalBytes;
            // In this mode, later changes to the byte counts do not change the percentage.
            m_PercentComplete = PercComplete;
            m_CalculatePercentComplete = false;
        }

        /// <summary>
        /// File Name without path.
        /// </summary>
        public string FileName
        {
            get { return m_FileName; }
            set { m_FileName = value; }
        }

        /// <summary>
        /// Number of Bytes transferred So far.
        /// </summary>
        public long TransferredBytes
        {
            get { return m_TransferredBytes; }
            set { m_TransferredBytes = value; }
        }

        /// <summary>
        /// The TotalBytes for the Operation.
        /// </summary>
        public long TotalBytes
        {
            get { return m_TotalBytes; }
            set { m_TotalBytes = value; }
        }

        /// <summary>
        /// Percentage of the transfer completed, rounded to two decimals.
        /// </summary>
        public double PercentComplete
        {
            get
            {
                if (m_CalculatePercentComplete)
                {
                    // A total of zero or less yields 0 instead of dividing by it.
                    if (m_TotalBytes <= 0)
                        return 0;

                    // Example: 150 of 400 bytes gives 37.5, and 1 of 3 gives 33.333..., stored as
                    // 33.33.
                    double dPerc = ((double)m_TransferredBytes / (double)m_TotalBytes) * 100.00;

                    m_PercentComplete = Math.Round(dPerc, 2);
                }

                return m_PercentComplete;
            }
            // In computing mode a set value is overwritten by the next read, so setting has a
            // lasting effect only for a given percentage.
            set { m_PercentComplete = value; }
        }

        public string PercentCompleteStr
        {
            get
            {
                string numstr = "0";

                // A given (not calculated) value between 0 and 1 is read as a fraction and scaled. For example, 0.42
                // becomes "42".
                if(!m_CalculatePercentComplete && PercentComplete > 0 && PercentComplete < 1)
                {
                    numstr = (PercentComplete * 100).ToString("0");
                }
                else
                {
                    numstr = PercentComplete.ToString("0");
                }
                
                // Negative values, such as an unset given percentage of -1, show as "0".
                if(Convert.ToInt32(numstr) <= 0)
                {
                    numstr = "0";
                }
                
                // Rounding can reach 100 early: 99.6 formats as "100", so the result is "success"
                // rather than a number.
                if(Convert.ToInt32(numstr) >= 100)
                {
                    numstr = "100";
                    return "success";
                }
                else
                {
                    return numstr;
                }
            }
        }
    }
}
