using System;
using System.Web;


namespace reseller.Releases
{
    /// <summary>
    /// Progress of one upload or download. The percentage is either derived from byte counts or
    /// fixed by the caller.
    /// </summary>
    public class TransferProgress
    {
        /// <summary>
        /// Constructor which accepts parameters and sets properties.
        /// </summary>
        /// <param name="FileName">Name of the file being uploaded or downloaded.</param>
        /// <param name="TransferredBytes">Number of bytes transferred.</param>
        /// <param name="TotalBytes">Total number of bytes needed to be transferred to complete the upload/download.</param>
        public TransferProgress(string FileName, long TransferredBytes, long TotalBytes)
        {
            m_FileName = FileName;
            m_TransferredBytes = TransferredBytes;
            m_TotalBytes = TotalBytes;
            m_PercentComplete = 0;
            // The percentage is computed on each read from the byte counts.
            m_CalculatePercentComplete = true;
        }

        /// <summary>
        /// Constructor which accepts parameters, including PercentComplete, and sets properties.
        /// </summary>
        /// <param name="FileName">Name of the file being uploaded or downloaded.</param>
        /// <param name="TransferredBytes">Number of bytes transferred.</param>
        /// <param name="TotalBytes">Total number of bytes needed to be transferred to complete the upload/download.</param>
        /// <param name="PercentComplete">Percentage of the file that has been transferred.</param>
        public TransferProgress(string FileName, long TransferredBytes, long TotalBytes, double PercentComplete)
        {
            m_FileName = FileName;
            m_TransferredBytes = TransferredBytes;
            m_TotalBytes = TotalBytes;
            m_PercentComplete = PercentComplete;
            // The given percentage is reported as it is, and later byte count changes do not alter
            // it.
            m_CalculatePercentComplete = false;
        }

        /// <summary>
        /// Name of the file being uploaded / downloaded.
        /// </summary>
        private string m_FileName = "";
        public string FileName
        {
            get { return m_FileName; }
            set { m_FileName = value; }
        }

        /// <summary>
        /// Number of bytes transferred to date.
        /// </summary>
        private long m_TransferredBytes = -1;
        public long TransferredBytes
        {
            get { return m_TransferredBytes; }
            set { m_TransferredBytes = value; }
        }

        /// <summary>
        /// Total number of bytes to be transferred.
        /// </summary>
        private long m_TotalBytes = -1;
        public long TotalBytes
        {
            get { return m_TotalBytes; }
            set { m_TotalBytes = value; }
        }

        /// <summary>
        /// Percentage of file that has been transferred.  That is, the percentage of bytes (TransferredBytes / TotalBytes)
        /// transferred.
        /// </summary>
        private double m_PercentComplete = -1;
        private bool m_CalculatePercentComplete = true;
        public double PercentComplete
        {
            get
            {
                // For example, 512 of 2048 bytes gives 25, and 1 of 3 gives 33.33. A TotalBytes of
                // zero or less returns 0 without storing it.
                if (m_CalculatePercentComplete)
                {
                    if (m_TotalBytes > 0)
                    {
                        double percent = ((double)m_TransferredBytes / (double)m_TotalBytes) * 100;
                        m_PercentComplete = Math.Round(percent, 2);
                    }
                    else
                    {
                        return 0;
                    }
                }
                return m_PercentComplete;
            }
            // In calculate mode a value set here is overwritten on the next read whenever
            // TotalBytes is above 0.
            set { m_PercentComplete = value; }
        }


         public string PercentCompleteStr
         {
             get{
                 
                 // The "0" format rounds to a whole number, so 99.5 already yields "100" and
                 // reports "success".
                 string TmpPercent = PercentComplete.ToString("0");
                 if (TmpPercent == "100")
                 {
                     return "success";
                 }
                 else
                 {
                     return TmpPercent;
                 }
             }
            
        }
    }
}
