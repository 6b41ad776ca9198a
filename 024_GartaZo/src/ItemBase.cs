using System;

namespace GartaZo
{
    /// <summary>
    /// This object is the base for the File and Folder objects.
    /// </summary>
    public abstract class ItemBase
    {
        /// <summary>
        /// The metadata associated with the file.
        /// </summary>
        public string metaData;

        /// <summary>
        /// The name of the file or folder.  This is without the full path. For example, if the path was "/0c642f/myDocs/myfile.txt", then the Name would be "myfile.txt".
        /// </summary>
        protected string name;
        /// <summary>
        /// Gets the name of the file or folder.  This is without the full path. For example, if the path was "/0c642f/myDocs/myfile.txt", then the Name would be "myfile.txt".
        /// </summary>
        public string Name { get { return name; } }

        /// <summary>
        /// The full path of the object.
        /// </summary>
        protected string path;
        /// <summary>
        /// Gets the full path of the object.
        /// </summary>
        public string Path { get { return path; } }

        /// <summary>
        /// Gets or sets a string containing the last date and time the item was modeified on.
        /// </summary>
        public string LastModified { get; set; }

        /// <summary>
        /// Gets or sets a string containing the MD5 of the item.
        /// </summary>
        public string MD5 { get; set; }

        /// <summary>
        /// The full project path of the object without the subfolders. For example, if the path is "/0c642f/myDocs/myfile.txt", the pathRoot would be "/0c642f/myDocs/".
        /// </summary>
        protected string pathRoot;

        /// <summary>
        /// The creation date of the object.
        /// </summary>
        protected DateTime createdDate;
        /// <summary>
        /// Gets the creation date of the object.
        /// </summary>
        public DateTime CreatedDate { get { return createdDate; } }

        /// <summary>
        /// The account login object used to create this item.
        /// </summary>
        protected AccountLogin accountLogin;

        /// <summary>
        /// Constructor for constructing an object based on the file/folder attributes.
        /// </summary>
        /// <param name="accountLogin">The account login object.</param>
        /// <param name="itemAttributes">The files/folders attributes.</param>
        protected ItemBase(AccountLogin accountLogin, FSItemAttributes itemAttributes)
        {
            this.accountLogin = accountLogin;
            createdDate = itemAttributes.CreatedDate;
            metaData = itemAttributes.MetaData;
            name = itemAttributes.Name;
            path = itemAttributes.Path;

            LastModified = itemAttributes.LastModified;
            MD5 = itemAttributes.MD5;

            // Paths of the form "//x/y/..." get a pathRoot of everything up to and including the
            // fourth slash. All other paths get "/". For "//app/user/docs/a.txt" the loop stops at
            // index 10 and pathRoot is "//app/user/".
            if (path.IndexOf("//") == 0)  //may be bucket instead of appkey
            {
                int i = 0;
                int slashCount = 0;
                for (char c = path[i]; ; c = path[++i])
                {
                    // The bound is tested before the next character is read, so the loop never
                    // indexes past the end. With no fourth slash it stops on the last character
                    // and pathRoot is the whole path: "//app/user" stays "//app/user".
                    if ((c == '/' && slashCount >= 3) || (i >= path.Length - 1))
                    {
                        break;
                    }

                    // The slash is counted after the break test, so the loop stops on the fourth
                    // slash, not the third.
                    if (c == '/') slashCount++;
                }

                pathRoot = path.Substring(0, i + 1);
            }
            else
            {
                pathRoot = "/";
            }
        }

        internal ItemBase(AccountLogin accountLogin, string pathRoot, SearchItem searchItem)
        {
            this.accountLogin = accountLogin;
            createdDate = searchItem.CreatedDate;
            metaData = string.Empty;
            name = searchItem.ItemName;
            // Here pathRoot comes from the caller rather than being derived from the path.
            // LastModified and MD5 are left null.
            path = Utilities.MakeAbsolutePath(pathRoot, searchItem.ItemPath);
            this.pathRoot = pathRoot;
        }

        /// <summary>
        /// Hosts the item so that it can be downloaded from the network via HTTP or a browser.
        /// </summary>
        public void HostItem()
        {
            APIParam[] parms = new APIParam[] { new APIParam("sharePath", path) };

            Transport.ExecuteCommand(APICommands.CREATE_HOSTED_ITEM, parms, accountLogin);
        }

        /// <summary>
        /// Removes the hosted item from the CDN.
        /// </summary>
        public void RemoveHostedItem()
        {
            APIParam[] parms = new APIParam[] { new APIParam("sharePath", path) };

            Transport.ExecuteCommand(APICommands.REMOVE_HOSTED_ITEM, parms, accountLogin);
        }
    }
}
