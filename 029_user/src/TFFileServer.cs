/*
 * Describes a remote file server registered for a tenant, plus display helpers for a web page
 * (styles, icons, note text). It is stored as plain text: ToString writes one field per line, with
 * the password encrypted and the shares joined by ':', and the (Guid, String) constructor parses
 * that text back in the same order. An object built with the default constructor is marked not
 * added, while a parsed one is marked added, and DisplayStyle shows unadded servers greyed out.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics.Eventing.Reader;
using System.Security.Policy;
using System.Web;
using System.Web.Security;
using System.Timers;
using System.Security;
using System.Collections.Generic;

namespace user
{
    //This class is not stored in DBiniDictionary but stored in file
    public class TFFileServer
    {
        public String Name { get; set; }    //from the file
        public String BiosName { get; set; }    //the difference between work group and domain, for virtual space resolving        
        public String FQDN { get; set; }    //from add network place if available
        public String Desc { get; set; }    //Could be empty all the time
        public bool IsAzureFileServer

        {
            get
            {
                if (String.IsNullOrEmpty(Name)) return false;

                // Example: "ACCT.file.core.windows.net" matches because the name is lowercased
                // first, while a bare host name does not.
                if (Name.ToLower().Contains(".file.core.windows.net")) return true;

                return false;

            }

        }

        private String mDisplayName = "";
        public String DisplayName {
            get {
                // With no explicit display name, a .file.core.windows.net server shows only its
                // first label, so "acct.file.core.windows.net" displays as "acct". Any other
                // server shows its Name.
                if (String.IsNullOrEmpty(mDisplayName))
                {

                    if (!IsAzureFileServer) return Name;

                    String[] p = Name.Split(new char[] { '.' });
                    return p[0];
                    
                }
                else return mDisplayName;
            }

            set
            {
                mDisplayName = value;
            }
        }
        public String UserName { get; set; }    //the cached expired password
        public String Password { get; set; }    //the cached expired password

             


        //To store attribute (network printer, remote access etc)
        public String InstanceType { get; set; } //from add network place id. Could be empty all the time

        //Id Available. From file or directly set
        //remote file server, AD lookup, NBlookup
        public String InstanceId { get; set; }

        //From file, request teamid
        //So we know on whose behavlf we hit the remote file server
        public Guid TenantId { get; set; }

        public String OS { get; set; }

        public List<String> Shares { get; set; }

        //Just for display
        public String DisplayNote
        {
            get
            {
                // Example: Desc "" with OS "Linux" gives "(Linux)"; Desc "NAS" with OS "" gives
                // "NAS"; both set gives "NAS (Linux)"; both empty gives "()".
                if (String.IsNullOrEmpty(Desc))
                {
                    return "(" + OS + ")";
                }
                else if (String.IsNullOrEmpty(OS))
                {
                    return Desc;
                }

                return Desc + " (" + OS + ")";
            }
        }

        public String EncodedValue
        {
            get
            {
                // Encrypts the whole ToString text, then replaces newlines in the encrypted result
                // with '|'.
                String P = AccessTicket.Encrypt(this.ToString(), 1);
                return P.Replace("\n", "|");
            }
            
        }

        //Not Store in File
        //FileServerAttribute
        public int FileServerAttribute { get; set; }

        String _medit = "display:none;";

        public String EditStyle
        {
            get
            {
                return _medit;
            }
            set { _medit = value; }
        }

        

        String _micon = "/webui/image128-gray/localstorbg.png";


        /// <summary>
        /// /webui/image128-gray/localstorbg.png
        /// </summary>
        public String SvrIcon
        {
            get
            {
                return _micon;
            }
            set
            {
                _micon = value;
            }
        }

        public String GladIcon
        {
            get
            {
                return mGladIcon;
            }
            set
            {
                mGladIcon = value;
            }
        }
        String mGladIcon = "W";

        public bool UseDefaultCred { get; set; }

        public TFFileServer()
        {
            Name = "";
            BiosName = "";
            FQDN = "";
            Desc = "";

            UserName = "";
            Password = "";

            InstanceType = "";
            InstanceId = "";
            OS = "";

            DisplayName = "";

            Shares = new List<String>();

            UseDefaultCred = true;

            Added = false;
        }

        /// <summary>
        /// Parses the ToString format. At least nine lines are needed or indexing throws; the tenth
        /// line (display name) and the eleventh (shares) are optional.
        /// </summary>
        public TFFileServer(Guid tid, String s)
        {
            Added = true;

            // ToString uses AppendLine, so carriage returns are removed before splitting on '\n'.
            s = s.Replace("\r", "");
            String[] p = s.Split(new char[] { '\n'});


            TenantId = tid;


            Name = p[0].Trim();
            DisplayName = Name;
            BiosName = p[1].Trim();
            FQDN = p[2].Trim();
            Desc = p[3];
            UserName = p[4];

            // The stored password is encrypted, and an empty field means there is no password.
            if (String.IsNullOrEmpty(p[5])) Password = "";
            else Password = AccessTicket.Decrypt(p[5], 1);

            // The server uses the default credential unless both a user name and a password were
            // stored.
            UseDefaultCred = String.IsNullOrEmpty(UserName) || String.IsNullOrEmpty(Password);


            InstanceType = p[6];
            InstanceId = p[7];
            OS = p[8];
            

            if (p.Length >= 10)
            {
                DisplayName = p[9].Trim();
            }
            else
            {
                DisplayName = Name;
            }


            Shares = new List<string>();

            if (p.Length >= 11)
            {
                // Example: "docs:home:" gives the shares "docs" and "home"; empty pieces are
                // dropped.
                String[] ss = p[10].Split(new char[] { ':' });
                foreach (String sss in ss)
                {
                    if (!String.IsNullOrEmpty(sss))Shares.Add(sss);
                }

               
            }

        }

        public void AddShare(String sh)
        {
            if (Shares == null) Shares = new List<string>();

            foreach (String s in Shares)
            {
                // Share names are compared case-insensitively, so adding "Docs" when "docs"
                // already exists does nothing.
                if (String.Compare(sh, s, true) == 0) return;
            }

            Shares.Add(sh);
        }

        public void RemoveShare(String sh)
        {
            if (Shares == null) Shares = new List<string>();

            foreach (String s in Shares)
            {
                // Removes only the first case-insensitive match. Returning at once also stops the
                // foreach from going on over the changed list.
                if (String.Compare(sh, s, true) == 0)
                {
                    Shares.Remove(s);
                    return;
                }
            }
        }

        /// <summary>
        /// The field order must match the parsing constructor: Name, BiosName, FQDN, Desc,
        /// UserName, encrypted Password, InstanceType, InstanceId, OS, DisplayName, then shares.
        /// </summary>
        public override String ToString()
        {
            StringBuilder sb = new StringBuilder();
            if(Name == null)sb.AppendLine("");
            else sb.AppendLine(Name.Trim());


            if(BiosName == null)sb.AppendLine("");
            else sb.AppendLine(BiosName.Trim());

            if(FQDN == null)sb.AppendLine("");
            else sb.AppendLine(FQDN.Trim());

            if(Desc == null)sb.AppendLine("");
            else sb.AppendLine(Desc.Trim());

            if(UserName == null)sb.AppendLine("");
            else sb.AppendLine(UserName.Trim());

            if (String.IsNullOrEmpty(Password)) sb.AppendLine("");
            else sb.AppendLine(AccessTicket.Encrypt(Password, 1));

            if(InstanceType == null)sb.AppendLine("");
            else sb.AppendLine(InstanceType);

            if(InstanceId == null)sb.AppendLine("");
            else sb.AppendLine(InstanceId);

            if(OS == null)sb.AppendLine("");
            else sb.AppendLine(OS);

            if(DisplayName == null)sb.AppendLine("");
            else sb.AppendLine(DisplayName.Trim());

            // When Shares is null no shares line is written, and parsing then leaves Shares empty.
            if (Shares != null)
            {
                String s = "";

                foreach (String ss in Shares)
                {
                    if (String.IsNullOrEmpty(s)) s = ss;
                    else s = s + ":" + ss;
                }

                sb.AppendLine(s);
            }


           

            return sb.ToString();
        }

        public bool Added { get; set; }

        public String DisplayStyle
        {
            get
            {
                if (Added) return "";

                return "color:#C0C0C0 !important;";
            }

            
        }

        public String DomainId { get; set; }

        public String DisconnectStyle
        {
            get
            {

                // Remote file servers never show the disconnect marker. For any other server,
                // DomainId must parse as a Guid; a failed parse or lookup hides the marker.
                try
                {
                    if (InstanceType == "RemoteFileServer") return "display:none;";

                    if (TFFileServerMgr.IsServerDisconnected(new Guid(DomainId), this.Name)) return "";
                }
                catch (Exception)
                { 
                }

                return "display:none;";
            }
        }
        
    }
}
