/*
 * Holds one description line of a release: a row number, a key and the text, as a settable bag
 * with no behaviour of its own.
 */
using System.Web;


namespace reseller.Releases
{
    public class ReleaseHistoryDescription
    {
        #region Declarations
        /// <summary>
        /// -1 marks a row number or key that was never assigned.
        /// </summary>
        private int m_RowNum = -1;
        private int m_PKey = -1;
        /// <summary>
        /// Starts empty rather than null, so binding code can use Description without a null check.
        /// </summary>
        private string m_Description = "";
        #endregion Declarations

        #region Contructor
        public ReleaseHistoryDescription()
		{

		}
        #endregion Contructor

        #region Properties
        public int RowNum
        {
            get
            {
                return this.m_RowNum;
            }
            set
            {
                this.m_RowNum = value;
            }
        }

  
       
        public int PKey
        {
            get
            {
                return this.m_PKey;
            }
            set
            {
                this.m_PKey = value;
            }
        }
   


    
       
        public string Description
        {
            get
            {
                return this.m_Description;
            }
            set
            {
                this.m_Description = value;
            }
        }
       
        #endregion Properties
    }
}
