/*
 * Holds the fixed set of web-service commands as static read-only APICommand values, one per
 * server handler path, grouped by area. Transport.ExecuteCommand posts to the account's API
 * endpoint plus "/ws/" plus a command's path. The Utilities helpers pick one of these fields to
 * choose which handler a request reaches. Every entry passes false as its second constructor
 * argument.
 */
namespace GartaZo
{
    /// <summary>
    /// Declares no instance fields, so a value of this struct carries nothing; the commands are
    /// read as APICommands.NAME.
    /// </summary>
    public struct APICommands
    {
        /// <summary>
        /// The fields are readonly, so no command can be swapped at run time. The paths have no
        /// leading slash because they follow the "/ws/" segment directly.
        /// </summary>
        public static readonly APICommand LOGIN = new APICommand("Authentication/Login.ashx", false);
        public static readonly APICommand LOGOUT = new APICommand("Authentication/Logout.ashx", false);

        //IMFS stuff...
        public static readonly APICommand LIST_FOLDER = new APICommand("IMFS/ListFolder.ashx", false);
        public static readonly APICommand CREATE_FOLDERS = new APICommand("IMFS/CreateFolders.ashx", false);
        public static readonly APICommand DELETE_FOLDERS = new APICommand("IMFS/DeleteFolders.ashx", false);
        public static readonly APICommand COPY_FOLDERS = new APICommand("IMFS/CopyFolders.ashx", false);
        public static readonly APICommand MOVE_FOLDERS = new APICommand("IMFS/MoveFolders.ashx", false);
        public static readonly APICommand COPY_FILES = new APICommand("IMFS/CopyFiles.ashx", false);
        public static readonly APICommand MOVE_FILES = new APICommand("IMFS/MoveFiles.ashx", false);
        public static readonly APICommand RENAME_FOLDER = new APICommand("IMFS/RenameFolder.ashx", false);
        public static readonly APICommand RENAME_FILE = new APICommand("IMFS/RenameFile.ashx", false);
        public static readonly APICommand DELETE_FILES = new APICommand("IMFS/DeleteFiles.ashx", false);
        /// <summary>
        /// GetFileDownloadNodes sends one filePath parameter per file and collects the text of each
        /// Response/DownloadNode.
        /// </summary>
        public static readonly APICommand GET_DOWNLOAD_NODES = new APICommand("IMFS/GetDownloadNodes.ashx", false); //DEPRECATED
        /// <summary>
        /// GetUploadNode sends only sizeBytes. Uploader calls it for every file, whether the file
        /// then goes by HTTP form post or in 64000-byte SOAP chunks.
        /// </summary>
        public static readonly APICommand GET_UPLOAD_NODE = new APICommand("IMFS/GetUploadNode.ashx", false);
        public static readonly APICommand SEARCH_FILE_SYSTEM = new APICommand("IMFS/SearchFileSystem.ashx", false);

        //(expanded) IMFS stuff...
        public static readonly APICommand GET_DOWNLOAD_LINKS = new APICommand("IMFS/GetDownloadLinks.ashx", false); // replacement to GET_DOWNLOAD_NODES
        /// <summary>
        /// GetStorageNode sends sizeBytes, 1048576 by default, and parses Response/GetStorageNode.
        /// </summary>
        public static readonly APICommand GET_STORAGE_NODE = new APICommand("IMFS/GetStorageNode.ashx", false); // replacement to GET_UPLOAD_NODE
        /// <summary>
        /// PerformSideload sends targetURL and destFilePath, plus callbackURL only when it is not
        /// empty. Only the response code is checked.
        /// </summary>
        public static readonly APICommand SIDELOAD_URL = new APICommand("IMFS/Sideload.ashx", false);
        /// <summary>
        /// Both optimal-link helpers return the first DownloadURL found, or null when there is no
        /// Download element.
        /// </summary>
        public static readonly APICommand GET_OPTIMAL_URLS = new APICommand("IMFS/GetOptimalUrls.ashx", false);
        public static readonly APICommand GET_PATH_INFO = new APICommand("IMFS/GetPathInfo.ashx", false);
        /// <summary>
        /// GetStorageNodeEx and GetStorageNodeLBA both send fileOverwrite true and ipRestricted
        /// false; the LBA form adds consumerIP when it is given.
        /// </summary>
        public static readonly APICommand GET_STORAGE_NODE_EX = new APICommand("IMFS/GetStorageNodeExtended.ashx", false);

        //Metadata stuff...
        public static readonly APICommand DELETE_ALL_METADATA = new APICommand("Metadata/DeleteAllMetadata.ashx", false);
        public static readonly APICommand DELETE_ALL_TAGS = new APICommand("Metadata/DeleteAllTags.ashx", false);
        public static readonly APICommand DELETE_METADATA = new APICommand("Metadata/DeleteMetadata.ashx", false);
        public static readonly APICommand DELETE_TAGS = new APICommand("Metadata/DeleteTags.ashx", false);
        public static readonly APICommand GET_METADATA = new APICommand("Metadata/GetMetadata.ashx", false);
        public static readonly APICommand GET_TAGS = new APICommand("Metadata/GetTags.ashx", false);
        public static readonly APICommand SET_METADATA = new APICommand("Metadata/SetMetadata.ashx", false);
        public static readonly APICommand SET_TAGS = new APICommand("Metadata/SetTags.ashx", false);
        public static readonly APICommand SEARCH_METADATA = new APICommand("Metadata/SearchMetadata.ashx", false);
        public static readonly APICommand SEARCH_TAGS = new APICommand("Metadata/SearchTags.ashx", false);

        //Hosted Sharing stuff...
        public static readonly APICommand CREATE_HOSTED_ITEM = new APICommand("Sharing/CreateHostedItem.ashx", false);
        public static readonly APICommand REMOVE_HOSTED_ITEM = new APICommand("Sharing/RemoveHostedItem.ashx", false);
        public static readonly APICommand LIST_HOSTED_ITEMS = new APICommand("Sharing/ListHostedItems.ashx", false);

        //Account Management stuff...
        public static readonly APICommand CREATE_CHILD_ACCOUNT = new APICommand("Accounting/CreateChildAccount.ashx", false);
        public static readonly APICommand DELETE_CHILD_ACCOUNT = new APICommand("Accounting/DeleteChildAccount.ashx", false);
        public static readonly APICommand GET_ACCOUNT_INFO = new APICommand("Accounting/GetAccountInfo.ashx", false);
        public static readonly APICommand GET_ACCOUNT_NOTES = new APICommand("Accounting/GetAccountNotes.ashx", false);
        public static readonly APICommand GET_ACCOUNT_LIMITS = new APICommand("Accounting/GetAccountLimits.ashx", false);
        public static readonly APICommand GET_ACCOUNT_USAGE = new APICommand("Accounting/GetAccountUsage.ashx", false);
        public static readonly APICommand SET_ACCOUNT_INFO = new APICommand("Accounting/SetAccountInfo.ashx", false);
        public static readonly APICommand SET_ACCOUNT_LIMITS = new APICommand("Accounting/SetAccountLimits.ashx", false);
        public static readonly APICommand SET_ACCOUNT_NOTES = new APICommand("Accounting/SetAccountNotes.ashx", false);
        public static readonly APICommand SET_ACCOUNT_PASSWORD = new APICommand("Accounting/SetAccountPassword.ashx", false);
        public static readonly APICommand LIST_CHILD_ACCOUNTS = new APICommand("Accounting/ListChildAccounts.ashx", false);

        //Image Manipulation
        public static readonly APICommand IMAGE_RESIZE = new APICommand("Image/Resize.ashx", false);
        public static readonly APICommand IMAGE_ROTATE_FLIP = new APICommand("Image/RotateFlip.ashx", false);

        //Multimedia Management
        public static readonly APICommand AUDIO_TRANSCODE = new APICommand("Audio/Transcode.ashx", false);
        public static readonly APICommand VIDEO_TRANSCODE = new APICommand("Video/Transcode.ashx", false);
    }
}
