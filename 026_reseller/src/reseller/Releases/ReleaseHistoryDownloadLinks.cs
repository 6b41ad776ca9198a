/*
 * Carries one build's download options as a plain property bag: a build number, a live flag and,
 * for each download kind, a URL paired with its display text. Nothing here validates or links the
 * pairs, so callers decide how an empty URL or text is shown. The class only stores and returns
 * what it is given.
 */
using System.Web;


namespace reseller.Releases
{
    public class ReleaseHistoryDownloadLinks
    {
        #region Declarations
        /// <summary>
        /// Both keys default to 0, where ReleaseHistoryDescription uses -1, so an unassigned key
        /// here reads as 0.
        /// </summary>
        private int m_PKey = 0;
        private int m_ReleaseHistoryPKey = 0;
        /// <summary>
        /// Every string defaults to "" rather than null, so markup can bind any property without a
        /// null check.
        /// </summary>
        private string m_BuildNumber = "";

        /// <summary>
        /// Each download kind is a URL field followed by its text field; a new kind needs both
        /// fields and both properties added in the same way.
        /// </summary>
        private string m_UpgradeURL = "";
        private string m_UpgradeTxt = "";

        private string m_StandaloneURL = "";
        private string m_StandaloneTxt = "";

        private string m_AutoUpgradeURL = "";
        private string m_AutoUpgradeTxt = "";

        /// <summary>
        /// Windows and server kinds come in two numbered slots each, and Mac clients in three; each
        /// slot is independent and may be left empty.
        /// </summary>
        private string m_WindowsClient1URL = "";
        private string m_WindowsClient1Txt = "";

        private string m_WindowsClient2URL = "";
        private string m_WindowsClient2Txt = "";

        private string m_ServerAgent1URL = "";
        private string m_ServerAgent1Txt = "";

        private string m_ServerAgent2URL = "";
        private string m_ServerAgent2Txt = "";

        private string m_MacClient1URL = "";
        private string m_MacClient1Txt = "";

        private string m_MacClient2URL = "";
        private string m_MacClient2Txt = "";

        private string m_MacClient3URL = "";
        private string m_MacClient3Txt = "";





        /// <summary>
        /// Stored as an int, not a bool, so callers compare numbers; the class gives no meaning to
        /// values other than 0.
        /// </summary>
        private int m_IsLive = 0;
        #endregion Declarations

        #region Contructor
        public ReleaseHistoryDownloadLinks()
		{

		}
        #endregion Contructor

        #region Properties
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
        /// <summary>
        /// Holds a second key separate from PKey; nothing here checks it against any record.
        /// </summary>
        public int ReleaseHistoryPKey
        {
            get
            {
                return this.m_ReleaseHistoryPKey;
            }
            set
            {
                this.m_ReleaseHistoryPKey = value;
            }
        }

        /// <summary>
        /// Kept as text, so build numbers are not parsed or compared numerically here.
        /// </summary>
        public string BuildNumber
        {
            get
            {
                return this.m_BuildNumber;
            }
            set
            {
                this.m_BuildNumber = value;
            }
        } 



        /// <summary>
        /// The URL and its text are set separately; setting one never changes the other.
        /// </summary>
        public string UpgradeURL
        {
            get
            {
                return this.m_UpgradeURL;
            }
            set
            {
                this.m_UpgradeURL = value;
            }
        }
        public string UpgradeTxt
        {
            get
            {
                return this.m_UpgradeTxt;
            }
            set
            {
                this.m_UpgradeTxt = value;
            }
        }

        public string StandaloneURL
        {
            get
            {
                return this.m_StandaloneURL;
            }
            set
            {
                this.m_StandaloneURL = value;
            }
        }
        public string StandaloneTxt
        {
            get
            {
                return this.m_StandaloneTxt;
            }
            set
            {
                this.m_StandaloneTxt = value;
            }
        }


        public string AutoUpgradeURL
        {
            get
            {
                return this.m_AutoUpgradeURL;
            }
            set
            {
                this.m_AutoUpgradeURL = value;
            }
        }
        public string AutoUpgradeTxt
        {
            get
            {
                return this.m_AutoUpgradeTxt;
            }
            set
            {
                this.m_AutoUpgradeTxt = value;
            }
        }

        /// <summary>
        /// The numbered properties map one-to-one to their own fields.
        /// </summary>
        public string WindowsClient1URL
        {
            get
            {
                return this.m_WindowsClient1URL;
            }
            set
            {
                this.m_WindowsClient1URL = value;
            }
        }
        public string WindowsClient1Txt
        {
            get
            {
                return this.m_WindowsClient1Txt;
            }
            set
            {
                this.m_WindowsClient1Txt = value;
            }
        }

        public string WindowsClient2URL
        {
            get
            {
                return this.m_WindowsClient2URL;
            }
            set
            {
                this.m_WindowsClient2URL = value;
            }
        }
        public string WindowsClient2Txt
        {
            get
            {
                return this.m_WindowsClient2Txt;
            }
            set
            {
                this.m_WindowsClient2Txt = value;
            }
        }

        public string ServerAgent1URL
        {
            get
            {
                return this.m_ServerAgent1URL;
            }
            set
            {
                this.m_ServerAgent1URL = value;
            }
        }
        public string ServerAgent1Txt
        {
            get
            {
                return this.m_ServerAgent1Txt;
            }
            set
            {
                this.m_ServerAgent1Txt = value;
            }
        }

        public string ServerAgent2URL
        {
            get
            {
                return this.m_ServerAgent2URL;
            }
            set
            {
                this.m_ServerAgent2URL = value;
            }
        }
        public string ServerAgent2Txt
        {
            get
            {
                return this.m_ServerAgent2Txt;
            }
            set
            {
                this.m_ServerAgent2Txt = value;
            }
        }


        /// <summary>
        /// The Mac slots follow the same URL and text pattern as the Windows and server slots.
        /// </summary>
        public string MacClient1URL
        {
            get
            {
                return this.m_MacClient1URL;
            }
            set
            {
                this.m_MacClient1URL = value;
            }
        }
        public string MacClient1Txt
        {
            get
            {
                return this.m_MacClient1Txt;
            }
            set
            {
                this.m_MacClient1Txt = value;
            }
        }

        public string MacClient2URL
        {
            get
            {
                return this.m_MacClient2URL;
            }
            set
            {
                this.m_MacClient2URL = value;
            }
        }
        public string MacClient2Txt
        {
            get
            {
                return this.m_MacClient2Txt;
            }
            set
            {
                this.m_MacClient2Txt = value;
            }
        }

        public string MacClient3URL
        {
            get
            {
                return this.m_MacClient3URL;
            }
            set
            {
                this.m_MacClient3URL = value;
            }
        }
        public string MacClient3Txt
        {
            get
            {
                return this.m_MacClient3Txt;
            }
            set
            {
                this.m_MacClient3Txt = value;
            }
        }




 
        /// <summary>
        /// Returns exactly the stored number, with no conversion.
        /// </summary>
        public int IsLive
        {
            get
            {
                return this.m_IsLive;
            }
            set
            {
                this.m_IsLive = value;
            }
        }
   
       
        #endregion Properties
    }
}
