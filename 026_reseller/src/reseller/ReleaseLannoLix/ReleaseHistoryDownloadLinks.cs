/*
 * Holds, for one release build, a URL and a display text for each package: upgrade, standalone,
 * auto-upgrade, two Windows clients, two server agents and two Mac clients. The download pages
 * read only the first record returned by ReleaseHistoryDB.GetDownloadLinks. LatestDownloads treats
 * an empty text as "not available", while PortalDownload copies each pair onto its anchor as is.
 * All strings default to empty, so a field that is never set passes the Trim check in SetLink and
 * shows as not available.
 */
namespace reseller.ReleaseLannoLix
{
    /// <summary>
    ///Represents the download links of a release
    ///</summary>
    public class ReleaseHistoryDownloadLinks
    {
        /// <summary>
        /// Key of this record; it stays 0 until set.
        /// </summary>
        private int m_PKey = 0;

        public int PKey
        {
            get { return m_PKey; }
            set { m_PKey = value; }
        }

        /// <summary>
        /// Key of the release this record belongs to; it stays 0 until set.
        /// </summary>
        private int m_ReleaseHistoryPKey = 0;

        public int ReleaseHistoryPKey
        {
            get { return m_ReleaseHistoryPKey; }
            set { m_ReleaseHistoryPKey = value; }
        }
        
        /// <summary>
        /// Pages pass this through ReleaseHelpers.GetBuildNumber to get the build id used in file
        /// names and labels.
        /// </summary>
        private string m_BuildNumber = "";

        public string BuildNumber
        {
            get { return m_BuildNumber; }
            set { m_BuildNumber = value; }
        }
       
        /// <summary>
        /// Each URL field pairs with the Txt field after it. In LatestDownloads, the text, not the
        /// URL, decides whether the link is shown as available.
        /// </summary>
        private string m_UpgradeURL = "";

        public string UpgradeURL
        {
            get { return m_UpgradeURL; }
            set { m_UpgradeURL = value; }
        }
       
        private string m_UpgradeTxt = "";

        public string UpgradeTxt
        {
            get { return m_UpgradeTxt; }
            set { m_UpgradeTxt = value; }
        }
       
        private string m_StandaloneURL = "";

        public string StandaloneURL
        {
            get { return m_StandaloneURL; }
            set { m_StandaloneURL = value; }
        }
       
        private string m_StandaloneTxt = "";

        public string StandaloneTxt
        {
            get { return m_StandaloneTxt; }
            set { m_StandaloneTxt = value; }
        }
        
        private string m_AutoUpgradeURL = "";

        public string AutoUpgradeURL
        {
            get { return m_AutoUpgradeURL; }
            set { m_AutoUpgradeURL = value; }
        }
       
        private string m_AutoUpgradeTxt = "";

        public string AutoUpgradeTxt
        {
            get { return m_AutoUpgradeTxt; }
            set { m_AutoUpgradeTxt = value; }
        }
       
        /// <summary>
        /// PortalDownload puts WindowsClient1 on ALnkWinClient32 and WindowsClient2 on
        /// ALnkWinClient64.
        /// </summary>
        private string m_WindowsClient1URL = "";

        public string WindowsClient1URL
        {
            get { return m_WindowsClient1URL; }
            set { m_WindowsClient1URL = value; }
        }
       
        private string m_WindowsClient1Txt = "";

        public string WindowsClient1Txt
        {
            get { return m_WindowsClient1Txt; }
            set { m_WindowsClient1Txt = value; }
        }
        
        private string m_WindowsClient2URL = "";

        public string WindowsClient2URL
        {
            get { return m_WindowsClient2URL; }
            set { m_WindowsClient2URL = value; }
        }
       
        private string m_WindowsClient2Txt = "";

        public string WindowsClient2Txt
        {
            get { return m_WindowsClient2Txt; }
            set { m_WindowsClient2Txt = value; }
        }
       
        /// <summary>
        /// PortalDownload puts ServerAgent1 on ALnkSrvAgent32 and ServerAgent2 on ALnkSrvAgent64.
        /// </summary>
        private string m_ServerAgent1URL = "";

        public string ServerAgent1URL
        {
            get { return m_ServerAgent1URL; }
            set { m_ServerAgent1URL = value; }
        }
       
        private string m_ServerAgent1Txt = "";

        public string ServerAgent1Txt
        {
            get { return m_ServerAgent1Txt; }
            set { m_ServerAgent1Txt = value; }
        }
        
        private string m_ServerAgent2URL = "";

        public string ServerAgent2URL
        {
            get { return m_ServerAgent2URL; }
            set { m_ServerAgent2URL = value; }
        }
       
        private string m_ServerAgent2Txt = "";

        public string ServerAgent2Txt
        {
            get { return m_ServerAgent2Txt; }
            set { m_ServerAgent2Txt = value; }
        }
       
        /// <summary>
        /// PortalDownload puts MacClient1 on ALnkMacOld and MacClient2 on ALnkMacNew.
        /// </summary>
        private string m_MacClient1URL = "";

        public string MacClient1URL
        {
            get { return m_MacClient1URL; }
            set { m_MacClient1URL = value; }
        }
       
        private string m_MacClient1Txt = "";

        public string MacClient1Txt
        {
            get { return m_MacClient1Txt; }
            set { m_MacClient1Txt = value; }
        }
        
        private string m_MacClient2URL = "";

        public string MacClient2URL
        {
            get { return m_MacClient2URL; }
            set { m_MacClient2URL = value; }
        }
       
        private string m_MacClient2Txt = "";

        public string MacClient2Txt
        {
            get { return m_MacClient2Txt; }
            set { m_MacClient2Txt = value; }
        }

        private int m_IsLive = 0;

        public int IsLive
        {
            get { return m_IsLive; }
            set { m_IsLive = value; }
        }
    }
}
