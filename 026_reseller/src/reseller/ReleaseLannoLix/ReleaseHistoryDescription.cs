/*
 * Holds one description bullet of a release (row number, key and text); History binds a list of
 * these to a nested repeater for each release.
 */
namespace reseller.ReleaseLannoLix
{
    /// <summary>
    ///Represents release history description bullet point
    ///</summary>
    public class ReleaseHistoryDescription
    {
       
        ///<summary>
        ///Class constructor.
        ///</summary>
        public ReleaseHistoryDescription()
        {
        }

        /// <summary>
        /// Row number and key start at -1 until set, and the description starts empty rather than
        /// null.
        /// </summary>
        private int m_RowNum = -1;

        public int RowNum
        {
            get { return m_RowNum; }
            set { m_RowNum = value; }
        }
        
        private int m_PKey = -1;

        public int PKey
        {
            get { return m_PKey; }
            set { m_PKey = value; }
        }

        private string m_Description = "";

        public string Description
        {
            get { return m_Description; }
            set { m_Description = value; }
        }
    }
}
