using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Web;

namespace GartaZo
{
    /// <summary>
    /// A Session object that enables various features.  This object functions like a standard <see cref="Session">Session</see> object in that it provides basic functions.  In addition to the basic functions, the MasterAccountSession object adds support for Master Accounts, an account containing sub accounts that can be managed by the master account.
    /// </summary>
    public class MasterAccountSession : Session
    {

        internal MasterAccountSession(AccountLogin accountLogin)
            : base(accountLogin)
        {
        }

        /// <summary>
        /// This function allows a Master Account to start impersonating one of the subaccounts.
        /// </summary>
        /// <param name="username">The user to impersonate.</param>
        public void ImpersonateUser(string username)
        {
            // Only the session's username field changes. The calls in this class still send
            // AccountLogin.
            this.username = username;
        }

        /// <summary>
        /// This function allows a Master Account to stop impersonating a subaccount.
        /// </summary>
        public void StopUserImpersonation()
        {
            // Restores the login's own name, which is what ListHostedItems compares against.
            this.username = AccountLogin.Username;
        }

        /// <summary>
        /// This function allows a Master Account to create a subaccount.
        /// </summary>
        /// <param name="userName">The user name of the account to create.</param>
        /// <param name="password">The password of the account to create.</param>
        /// <param name="firstName">The first name of the account to create.</param>
        /// <param name="lastName">The last name of the account to create.</param>
        /// <param name="middleInitial">The middle initial of the account to create.</param>
        /// <param name="phoneNumber">The phone number of the account to create.</param>
        /// <param name="emailAddress">The email address of the account to create.</param>
        /// <param name="emailFormat">The email format of the account to create.</param>
        /// <param name="addressLine1">The address, line 1, of the account to create.</param>
        /// <param name="addressLine2">The address, line 2, of the account to create.</param>
        /// <param name="city">The city of the account to create.</param>
        /// <param name="state">The state of the account to create.</param>
        /// <param name="country">The country of the account to create.</param>
        /// <param name="postalCode">The postal code of the account to create.</param>
        public void CreateChildAccount(string userName, string password, string firstName, string lastName, string middleInitial,
                                        string phoneNumber, string emailAddress, EmailFormat emailFormat, string addressLine1,
                                        string addressLine2, string city, string state, Countries country, string postalCode )
        {
            List<APIParam> parms = new List<APIParam>();
            parms.Add(new APIParam("userName", userName));
            parms.Add(new APIParam("password", password));
            // Country goes as its numeric enum value and emailFormat as its member name.
            parms.Add(new APIParam("countryID", ((int)country).ToString()));
            parms.Add(new APIParam("emailFormat", emailFormat.ToString()));

            // Null and empty are treated alike for the optional fields: the parameter is left out.
            if (!string.IsNullOrEmpty(firstName))
            {
                parms.Add(new APIParam("firstName", firstName));
            }

            if (!string.IsNullOrEmpty(lastName))
            {
                parms.Add(new APIParam("lastName", lastName));
            }

            if (!string.IsNullOrEmpty(emailAddress))
            {
                parms.Add(new APIParam("emailAddress", emailAddress));
            }

            if (!string.IsNullOrEmpty(postalCode))
            {
                parms.Add(new APIParam("postalCode", postalCode));
            }
                       
            if (!string.IsNullOrEmpty(middleInitial))
            {
                parms.Add(new APIParam("middleInitial", middleInitial));
            }
            if (!string.IsNullOrEmpty(phoneNumber))
            {
                parms.Add(new APIParam("phoneNumber", phoneNumber));
            }
            if (!string.IsNullOrEmpty(addressLine1))
            {
                parms.Add(new APIParam("addressLine1", addressLine1));
            }
            if (!string.IsNullOrEmpty(addressLine2))
            {
                parms.Add(new APIParam("addressLine2", addressLine2));
            }

            if (!string.IsNullOrEmpty(city))
            {
                parms.Add(new APIParam("city", city));
            }

            if (!string.IsNullOrEmpty(state))
            {
                parms.Add(new APIParam("state", state));
            }

            Transport.ExecuteCommand(APICommands.CREATE_CHILD_ACCOUNT, parms.ToArray(), AccountLogin);
        }

        /// <summary>
        /// This function allows a Master Account to delete a subaccount.
        /// </summary>
        /// <param name="username">The username of the subaccount to delete.</param>
        public void DeleteChildAccount(string username)
        {
            APIParam[] parms = new APIParam[]{new APIParam("userName", username)};

            Transport.ExecuteCommand(APICommands.DELETE_CHILD_ACCOUNT, parms, AccountLogin);
        }

        /// <summary>
        /// This function allows a Master Account to set the new account limits for a subaccount.
        /// </summary>
        /// <param name="username">The username of the subaccount to change the account limits on.</param>
        /// <param name="limitsToSet">An array of AccountLimitData objects containing the new account limit values.</param>
        public void SetAccountLimits(string username, AccountLimitData[] limitsToSet)
        {
            List<APIParam> parms = new List<APIParam>();
            parms.Add(new APIParam("userName", username));

            foreach (AccountLimitData data in limitsToSet)
            {
                // The limit type's enum member name is the parameter name, so each limit is its
                // own named parameter.
                parms.Add(new APIParam(data.Type.ToString(), data.Value.ToString()));
            }

            Transport.ExecuteCommand(APICommands.SET_ACCOUNT_LIMITS, parms.ToArray(), AccountLogin);
        }

        /// <summary>
        /// This function allows a Master Account to see the account notes for a subaccount.
        /// </summary>
        /// <param name="username">The username of the account to get the account notes for.</param>
        /// <returns>An XmlDocuement object containing the account notes for the subaccount.</returns>
        public XmlDocument GetAccountNotes(string username)
        {
            XmlDocument xmlDoc = null;

            APIParam[] parms = new APIParam[] { new APIParam("userName", username) };

            XmlDocument xmlTmp = Transport.ExecuteCommand(APICommands.GET_ACCOUNT_NOTES, parms, AccountLogin);

            XmlNode node = xmlTmp.SelectSingleNode("Response/GetAccountNotes");
            // Returns null when the account has no notes. The node must exist, or reading
            // InnerText throws NullReferenceException.
            if (!string.IsNullOrEmpty(node.InnerText))
            {
                // The notes arrive URL-encoded inside the response and are decoded before parsing.
                // Text that is not well-formed XML makes LoadXml throw XmlException.
                string xmlData = HttpUtility.UrlDecode(node.InnerText);
                xmlDoc = new XmlDocument();
                // With no resolver, DTDs and external entities referenced in the notes are not
                // fetched.
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(xmlData);
            }

            return xmlDoc;
        }

        /// <summary>
        /// This function allows a Maste Account to set the account notes for a subaccount.
        /// </summary>
        /// <param name="username">The username of the subaccount to set.</param>
        /// <param name="xmlNotes">An XmlDocument object containing the account notes to set the for the subaccount.</param>
        public void SetAccountNotes(string username, XmlDocument xmlNotes)
        {
            APIParam[] parms = new APIParam[] { new APIParam("userName", username),
                                                new APIParam("xmlNotes", xmlNotes.InnerXml)};

            Transport.ExecuteCommand(APICommands.SET_ACCOUNT_NOTES, parms, AccountLogin);
        }

        /// <summary>
        /// Gets an Uploader object that represents a specific subaccount that will be used to upload files to the subaccount.
        /// </summary>
        /// <param name="username">The username of the subaccount that the Uploader object is to be connected to.</param>
        /// <param name="destinationFolderPath">The destination folder of all the files that will be uploaded.  This is the root folder for all files that are uploaded from the returned Uploader object.</param>
        /// <returns>An Uploader object authenticated to the account being impersonated.</returns>
        public Uploader GetFileUploader(string username, string destinationFolderPath)
        {
            // An empty name would otherwise give a root of "//AppName//".
            if (string.IsNullOrEmpty(username))
            {
                throw new BrasavexException(101, "The username cannot be blank.");
            }

            StringBuilder sb = new StringBuilder();
            // Builds the "//AppName/username/" form that ItemBase treats as a pathRoot. A folder
            // of "pics" or "/pics" gives "//AppName/username/pics"; an empty folder or "/" leaves
            // "//AppName/username/".
            sb.Append("//" + AccountLogin.AppName + "/" + username + "/");

            if (string.IsNullOrEmpty(destinationFolderPath) || destinationFolderPath == "/")
            {
            }
            else
            {
                if (destinationFolderPath[0] == '/')
                {
                    sb.Append(destinationFolderPath.Substring(1));
                }
                else
                {
                    sb.Append(destinationFolderPath);
                }
            }

            return new Uploader(AccountLogin, sb.ToString());
        }

        /// <summary>
        /// Gets a list of files and folders that have been hosted by the User.  For a ListHostedItems function that does not require Paging and is capable of getting all items hosted on an account, see <see cref="Uploader.LoadAllHostedItems">LoadAllHostedItems</see>
        /// </summary>
        /// <param name="pageNumber">Page of results to return.</param>
        /// <param name="pageSize">Number of objects to return in each page. Values: 0, 1-200, Value must be between 1 and 200 inclusively.  Or 0, in which case there is no maximum.</param>
        /// <returns>An array of HostedItem objects describing the list of hosted files and folders.  This method only works on the account specified when logging in.  It will throw a SDKException if a username has been set to impersonate a child account.</returns>
        public override HostedItem[] ListHostedItems(int pageNumber, int pageSize)
        {
            // The comparison ignores case, so "User1" and "user1" count as the same account. Any
            // other name set by ImpersonateUser makes this throw.
            if (string.Compare(AccountLogin.Username, username, true) != 0)
            {
                throw new SDKException("Cannot list hosted items while impersonating a user.");
            }

            return HostedItem.ListHostedItems(AccountLogin, pageNumber, pageSize);
        }

        /// <summary>
        /// Gets a list of the child accounts that have been created by the Master Account.
        /// </summary>
        /// <param name="pageNumber">Page of results to return.</param>
        /// <param name="pageSize">Number of items to return in each page. Values: 0, 1-200, Value must be between 1 and 200 inclusively.  Or 0, in which case there is no maximum.</param>
        /// <returns>An array of strings containing the names of the child accounts associated with the Master Account.</returns>
        public string[] ListChildAccounts(int pageNumber, int pageSize)
        {
            APIParam[] parms = new APIParam[] { new APIParam("pageNumber", pageNumber.ToString()),
                                                new APIParam("pageSize", pageSize.ToString()) };

            XmlDocument xmlDoc = Transport.ExecuteCommand(APICommands.LIST_CHILD_ACCOUNTS, parms, AccountLogin);

            List<string> childAccounts = new List<string>();

            // An empty array, not null, comes back when there are no child accounts.
            XmlNodeList accountList = xmlDoc.SelectNodes("Response/Account");
            foreach (XmlNode node in accountList)
            {
                childAccounts.Add(node.InnerText);
            }

            return childAccounts.ToArray();
        }
    }
}
