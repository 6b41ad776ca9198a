using System;
using System.Collections.Generic;

namespace GartaZo {
    /// <summary>
    /// Wraps one logged-in account. Most calls need a live login, and after Logout the AccountLogin
    /// property throws instead of returning null.
    /// </summary>
    public class Session {

        //Properties

        public AccountLogin AccountLogin { 
            // Throws SDKException rather than returning null, so callers get a clear error once
            // the session has logged out.
            get {
                if (accountLogin == null)
                {
                    throw new SDKException("No accounts have been logged in.");
                }

                return accountLogin; 
            }
        }
        private AccountLogin accountLogin = null;

        ////////////////////////////////////////////////////////////////////////////////////
        // Constructor
        ////////////////////////////////////////////////////////////////////////////////////

        // Logins into Brasavex with a console session
        public Session(string appKey, string username, string password, string appName) {
            // AccountLogin takes appName before password, which is the reverse of this
            // constructor's order. If Login throws, the constructor throws and no session object
            // is returned.
            accountLogin = new AccountLogin(appKey,username,appName,password);
            this.username = username;
            accountLogin.Login();
        }

        // Logins into Brasavex with a console session and specified endpoint
        public Session(string appKey, string username, string password, string appName, string _endpoint) {
            // Same as above, but the login is sent to the given endpoint. The argument order to
            // AccountLogin is again appName then password.
            accountLogin = new AccountLogin(appKey, username, appName, password, _endpoint);
            this.username = username;
            accountLogin.Login();
        }

        // Constructor that piggy backs off of an existing sessionToken. Usefull for small applications that needs to GET and PUT.
        protected Session(AccountLogin accountLogin) {
            // Does not call Login. The passed-in AccountLogin is expected to already hold a
            // session token.
            this.accountLogin = accountLogin;
            this.username = accountLogin.Username;
        }

        ////////////////////////////////////////////////////////////////////////////////////
        // Session Functions
        ////////////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Logs out of account
        /// </summary>
        public void Logout() {
            // The token is read before the try block, so it is captured from the current login.
            APIParam[] commandParameters = { 
                                       new APIParam("sessionToken",accountLogin.SessionToken)
                                   };
            // Any failure of the logout call is ignored, so the local state below is always
            // cleared even when the server cannot be reached.
            try {
                Transport.ExecuteCommand( APICommands.LOGOUT, commandParameters, null);
            } catch (Exception) {
            }
            // After this, the AccountLogin property throws SDKException.
            accountLogin = null;
            this.username = null;
        }

        protected string username;

        ////////////////////////////////////////////////////////////////////////////////////
        // Command functions
        ////////////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Returns a listing of the root folder
        /// </summary>
        public Folder GetRootFolder(int pageNumber, int pageSize, FolderSortCode folderSortCode, bool shouldSortDescending) {
            string absolutePath = MakeAbsolutePath("/");
            return Folder.ListFolder(this.AccountLogin, absolutePath, pageNumber, pageSize, folderSortCode, shouldSortDescending);
        }

        /// <summary>
        /// Returns a listing of the root folder, sorted by name in ascending order.
        /// </summary>
        public Folder GetRootFolder(int pageNumber, int pageSize) {
            return GetRootFolder(pageNumber, pageSize, FolderSortCode.Name, false);
        }

        /// <summary>
        /// Returns a listing for a given folder path. Relative and Absolute paths are both supported.
        /// </summary>
        public Folder GetFolder(string path, int pageNumber, int pageSize, FolderSortCode folderSortCode, bool shouldSortDescending) {
            string absolutePath = MakeAbsolutePath(path);
            return Folder.ListFolder(this.AccountLogin, absolutePath, pageNumber, pageSize, folderSortCode, shouldSortDescending);
        }

        /// <summary>
        /// Returns a listing for a given folder path, sorted by name in ascending order.
        /// </summary>
        public Folder GetFolder(string path, int pageNumber, int pageSize) {
            return GetFolder(path, pageNumber, pageSize, FolderSortCode.Name, false);
        }

        /// <summary>
        /// Converts a relative path to an absolute path only if it is relative.
        /// </summary>
        public string MakeAbsolutePath(string path) {
            // The path is resolved against the app name and user name. An absolute path is
            // returned unchanged.
            return Utilities.MakeAbsolutePath(accountLogin.AppName,this.username, path);
        }

        /// <summary>
        /// Gets information on a file or folder.
        /// </summary>
        /// <param name="path">Relative or Absolute path to the file or folder</param>
        public BrasavexFileInfo GetFileInfo(string path) {
            return Utilities.GetPathInfo(accountLogin, path);
        }

        /////// ACCOUNT

        /// <summary>
        /// Returns account specific information such as: First Name, Last Name, Email Address, Phone Number, Space Usage, etc..
        /// </summary>
        public AccountInfo GetAccountInfo() {
            APIParam[] commandParameters = { 
                                       new APIParam("userName",this.username)
                                   };

            System.Xml.XmlDocument responseDoc = Transport.ExecuteCommand(APICommands.GET_ACCOUNT_INFO, commandParameters, this.AccountLogin);
            // Reads only the first GetAccountInfo node under Response.
            return new AccountInfo(responseDoc.SelectSingleNode("Response/GetAccountInfo"));
        }


        /// <summary>
        ///  Returns account limit information relavent to the account
        /// </summary>
        public AccountLimitData[] GetAccountLimits() {
            APIParam[] commandParameters = { 
                                       new APIParam("userName",this.username)
                                   };

            System.Xml.XmlDocument responseDoc = Transport.ExecuteCommand(APICommands.GET_ACCOUNT_LIMITS, commandParameters, this.AccountLogin);
            List<AccountLimitData> limits = new List<AccountLimitData>();
            // Each Limits node becomes one entry. If there are no nodes, an empty array is
            // returned.
            System.Xml.XmlNodeList nodes = responseDoc.SelectNodes("Response/Limits");
            foreach (System.Xml.XmlNode node in nodes) {
                limits.Add(new AccountLimitData(node));
            }
            return limits.ToArray();
        }


        /// <summary>
        /// Returns a list of account usages for the associated account
        /// </summary>
        public AccountFeatureUsage[] GetAccountUsage() {
            APIParam[] commandParameters = { 
                                       new APIParam("userName",this.username)
                                   };

            System.Xml.XmlDocument responseDoc = Transport.ExecuteCommand(APICommands.GET_ACCOUNT_USAGE, commandParameters, this.AccountLogin);
            List<AccountFeatureUsage> usages = new List<AccountFeatureUsage>();
            // Each GetUsage node becomes one entry. If there are no nodes, an empty array is
            // returned.
            System.Xml.XmlNodeList nodes = responseDoc.SelectNodes("Response/GetUsage");
            foreach (System.Xml.XmlNode node in nodes) {
                usages.Add(new AccountFeatureUsage(node));
            }
            return usages.ToArray();
        }

        /// <summary>
        /// Sets account specific information such as: First Name, Last Name, Email Address, Phone Number, Address, etc..
        /// </summary>
        public void SetAccountInfo(string firstName, string lastName, string middleInitial, string phoneNumber, System.String emailAddress,
          EmailFormat emailFormat, string addressLine1, string addressLine2, string city, string state, Countries country, string postalCode) {

            // userName, countryID and emailFormat are always sent. Every other field is sent only
            // when it is non-empty, so passing null or "" leaves that field out of the request; it
            // cannot be used to clear it.
            List<APIParam> commandParameters = new List<APIParam>();
            commandParameters.Add(new GartaZo.APIParam("userName", this.username));
            // The country is sent as its numeric enum value, not its name.
            commandParameters.Add(new GartaZo.APIParam("countryID", ((int)country).ToString()));
            // The email format is sent as its enum name.
            commandParameters.Add(new GartaZo.APIParam("emailFormat", emailFormat.ToString()));

            if (!String.IsNullOrEmpty(firstName)) {
                commandParameters.Add(new GartaZo.APIParam("firstName", firstName));
            }
            if (!String.IsNullOrEmpty(lastName)) {
                commandParameters.Add(new GartaZo.APIParam("lastName", lastName));
            }
            if (!String.IsNullOrEmpty(emailAddress)) {
                commandParameters.Add(new GartaZo.APIParam("emailAddress", emailAddress));
            }
            if (!String.IsNullOrEmpty(postalCode)) {
                commandParameters.Add(new GartaZo.APIParam("postalCode", postalCode));
            }
            if (!String.IsNullOrEmpty(middleInitial)) {
                commandParameters.Add(new GartaZo.APIParam("middleInitial", middleInitial));
            }

            if (!String.IsNullOrEmpty(phoneNumber)) {
                commandParameters.Add(new GartaZo.APIParam("phoneNumber", phoneNumber));
            }

            if (!String.IsNullOrEmpty(addressLine1)) {
                commandParameters.Add(new GartaZo.APIParam("addressLine1", addressLine1));
            }

            if (!String.IsNullOrEmpty(addressLine2)) {
                commandParameters.Add(new GartaZo.APIParam("addressLine2", addressLine2));
            }
            if (!String.IsNullOrEmpty(city)) {
                commandParameters.Add(new GartaZo.APIParam("city", city));
            }
            if (!String.IsNullOrEmpty(state)) {
                commandParameters.Add(new GartaZo.APIParam("state", state));
            }

            Transport.ExecuteCommand(APICommands.SET_ACCOUNT_INFO, commandParameters.ToArray(), accountLogin);
        }


        ///////// DELETE

        /// <summary>
        /// Deletes multiple files.
        /// </summary>
        /// <param name="filePathesToDelete">List of Relative or Absolute paths to the files to be deleted</param>
        public void DeleteFiles(string[] filePathesToDelete) {

            // The request carries one repeated filePath parameter per path, in input order. A null
            // array throws here, and an empty array still sends the command with no paths.
            List<APIParam> commandParameters = new List<APIParam>();
            
            foreach (string filePath in filePathesToDelete) {
                commandParameters.Add(new APIParam("filePath", MakeAbsolutePath(filePath)));
            }

            Transport.ExecuteCommand(APICommands.DELETE_FILES, commandParameters.ToArray(), this.AccountLogin);
        }

        /// <summary>
        /// Deletes multiple folders  
        /// </summary>
        /// <param name="folderPathesToDelete">List of Relative or Absolute paths to the folders to be deleted</param>
        public void DeleteFolders(string[] folderPathesToDelete) {

            List<APIParam> commandParameters = new List<APIParam>();

            // The request carries one repeated folderPath parameter per path. Each path is made
            // absolute first.
            foreach (string folderPath in folderPathesToDelete) {
                commandParameters.Add(new APIParam("folderPath", MakeAbsolutePath(folderPath)));
            }

            Transport.ExecuteCommand(APICommands.DELETE_FOLDERS, commandParameters.ToArray(), accountLogin);
        }

        //////// HOSTED ITEMS

        public virtual HostedItem[] ListHostedItems(int pageNumber, int pageSize) {
            return HostedItem.ListHostedItems(this.AccountLogin, pageNumber, pageSize);
        }

        ////////////////////////////////////////////////////////////////////////////////////
        // Factory methods for side operations
        ////////////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Creates a MasterAccountSession object to help manage subaccounts 
        /// </summary>
        public MasterAccountSession GetMasterAccountSession() {
            // Shares this session's login object, so logging out here also affects that session's
            // state.
            return new MasterAccountSession(this.accountLogin); 
        }

        /// <summary>
        /// Returns a Uploader object initialized for the file upload
        /// </summary>
        public Uploader GetFileUploader(string destinationPath) {
            // The destination is made absolute before the Uploader receives it.
            return new Uploader(accountLogin, MakeAbsolutePath(destinationPath));
        }

        /// <summary>
        /// Returns a FileDownloader object initialized to download a file.
        /// </summary>
        public FileDownloader GetFileDownloader() {
            return new FileDownloader(accountLogin);
        }

        /// <summary>
        /// Performs a Search against the file system using the terms specifed.
        /// </summary>
        /// <param name="searchTerm">Term or phrase to search for</param>
        /// <param name="fileType">File types to limit the search to, or null/All for all files</param>
        /// <param name="minFileSize">Minimum file size in bytes</param>
        /// <param name="maxFileSize">Maximum file size in bytes</param>
        /// <param name="minCreatedDate">Minimum upload date</param>
        /// <param name="maxCreatedDate">Maximum upload date</param>
        /// <param name="maxResults">Maximum number of results to return.</param>
        public SearchResults SearchFileSystem(string searchTerm, FileType fileType, long minFileSize,
            long maxFileSize, DateTime minCreatedDate, DateTime maxCreatedDate, int maxResults) {

            // The file system search goes through the SOAP service, not Transport.ExecuteCommand.
            GartaZo.WSIMFS.IMFS wsimfService = new WSIMFS.IMFS();

            // FileType.All is sent as null, meaning no type filter. Any other value is sent by its
            // enum name, for example "Video".
            string strFileType = fileType == FileType.All ? null : fileType.ToString();

            //Do SOAP search
            GartaZo.WSIMFS.SearchResults sr;
            try {
                sr = wsimfService.SearchFileSystem(accountLogin.SessionToken, username, searchTerm, strFileType,
                                    minFileSize, maxFileSize, minCreatedDate, maxCreatedDate, maxResults);
            } catch (System.Web.Services.Protocols.SoapException soapException) {
                // A refused search (for example an expired session token) comes back as a SOAP
                // fault, handed on the way Uploader hands on the transfer's.
                throw new BrasavexException(soapException);
            }

            // Prefix for result URLs. For example, app name "app" and user "bob" give
            // "//app/bob/".
            string urlBase = "//" + AccountLogin.AppName + "/" + username + "/";
            return new SearchResults(accountLogin, urlBase, sr);
        }

        public SearchResults SearchMetadata(string searchKey, string searchTerm, int maxResults) {
            APIParam[] commandParameters = {
                                new APIParam("username", username),
                                new APIParam("searchKey", searchKey),
                                new APIParam("searchTerm", searchTerm),
                                new APIParam("maxResults", maxResults.ToString()) };

            System.Xml.XmlDocument responseDoc = Transport.ExecuteCommand(APICommands.SEARCH_METADATA, commandParameters, this.AccountLogin);

            // Parse the boost search results
            System.Xml.XmlNode searchResultsNode = responseDoc.SelectSingleNode("Response/SearchResults");
            // Same URL prefix as in SearchFileSystem, for example "//app/bob/".
            string urlBase = "//" + AccountLogin.AppName + "/" + username + "/";
            return new SearchResults(accountLogin, urlBase, searchResultsNode);
        }

        
        /// <summary>
        /// Stores the current UTC time under the "xgmodified" metadata key.
        /// </summary>
        public void SetLastModified(string path)
        {
            MetadataInfo[] metaDataInfo = new MetadataInfo[1];
            // The "u" format is the universal sortable pattern "yyyy-MM-dd HH:mm:ssZ". It uses a
            // fixed layout and is independent of the culture.
            MetadataInfo d = new MetadataInfo("xgmodified", DateTime.UtcNow.ToString("u"));
            metaDataInfo[0] = d;
            SetMetadataWithPath(path, metaDataInfo);
        }

        /// <summary>
        /// Sets metadata on a file path
        /// </summary>
        /// <param name="path">pass "test.mpg" to set on the file</param>
        /// <param name="metaDataInfo">an array of metadatainfo objects initialized with the key and doc</param>
        public void SetMetadataWithPath(string path, MetadataInfo[] metaDataInfo)
        {
            List<APIParam> commandParameters = new List<APIParam>();

            // The path is sent exactly as given and is not passed through MakeAbsolutePath, unlike
            // the delete, upload and sideload calls.
            commandParameters.Add(new APIParam("path", path));

            // Each entry becomes one repeated metadata parameter of the form "Type:Value". A null
            // array throws here.
            foreach (MetadataInfo info in metaDataInfo)
            {
                commandParameters.Add(new APIParam("metadata", info.Type + ":" + info.Value));
            }

            Transport.ExecuteCommand(APICommands.SET_METADATA, commandParameters.ToArray(), accountLogin);
        }


        ///////////////////////////////////////////////////////
        // Tag search functions
        
        /// <summary>
        /// Searches for files based on the terms specified.
        /// </summary>
        public SearchResults SearchTags(string searchTerm, int maxResults) {
            APIParam[] commandParameters = {
                                new APIParam("username", username),
                                new APIParam("searchTerm", searchTerm),
                                new APIParam("maxResults", maxResults.ToString()) };

            System.Xml.XmlDocument responseDoc = Transport.ExecuteCommand(APICommands.SEARCH_TAGS, commandParameters , this.AccountLogin);

            // Parse the boost search results
            System.Xml.XmlNode searchResultsNode = responseDoc.SelectSingleNode("Response/SearchResults");
            // Same URL prefix as in SearchFileSystem, for example "//app/bob/".
            string urlBase = "//" + AccountLogin.AppName + "/" + username + "/";
            return new SearchResults(accountLogin, urlBase, searchResultsNode);
        }

        
        ///////////////////////////////////////////////////////
        // Sideload related calls

        /// <summary>
        /// Asychronously copy a url from a remote location to your online storage account. Callback url is called when done.
        /// </summary>
        public void SideloadUrl(string targetUrl, string destinationPath, string callbackURL) {
            // Only the destination is made absolute. The target and callback URLs are passed
            // through unchanged.
            Utilities.PerformSideload(targetUrl, MakeAbsolutePath(destinationPath), callbackURL, accountLogin);
        }

    }

}
