/*
 * Holds an account's user name and contact details, read from the Username element and from a
 * Contact child that ContactInfo parses.
 */
using System.Xml;

namespace GartaZo
{
    public class AccountInfo
    {
        private string userName;
        private ContactInfo contactInfo;

        public string UserName { get { return userName; } }
        public ContactInfo ContactInfo { get { return contactInfo; } }

        internal AccountInfo(XmlNode accountData)
        {
            userName = accountData.SelectSingleNode("Username").InnerText;
            contactInfo = new ContactInfo(accountData.SelectSingleNode("Contact"));
        }
    }
}
