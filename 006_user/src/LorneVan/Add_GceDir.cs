/*
 * Defines PowerShell cmdlets of three kinds. Ten path-based cmdlets each take a path (a second
 * name for copy, move and rename), a login token and an optional server URL. Their ProcessRecord
 * normalizes the URL with Common.NormalizeServerUrl, builds a fresh WcfClientLibGCE2 carrying that
 * endpoint and the token, makes one call and writes the result to the pipeline. The storage-config
 * cmdlets fill a VelteZoDescriptor from literals and parameters, serialize it with toXml and write
 * its UTF-8 bytes as one Base64 string; most take ServiceType from Common's two mapping helpers.
 * The three OpenStack cmdlets pass their arguments to OpenStackWrapper and write what it returns.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using IxmeZa.Common;
using user;


namespace LorneVan
{
    /// <summary>
    /// Cmdlet pattern shared by every path-based cmdlet below: PowerShell binds the public fields,
    /// then calls ProcessRecord once per input record, so each record gets its own client object
    /// and nothing carries over between records.
    /// </summary>
    [Cmdlet(VerbsCommon.Add, "GceDir")]
    public class Add_GceDir : System.Management.Automation.PSCmdlet
    { 	
        /// <summary>
        /// AllowEmptyString is needed because PowerShell otherwise rejects an empty string for a
        /// mandatory parameter; with it, "" reaches MkDir as given.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true), AllowEmptyString]
		public String Path; 

        /// <summary>
        /// Copied onto the client's x_glad_token before the call; the cmdlet does no check of its
        /// own on the value.
        /// </summary>
        [Parameter(Position = 1, Mandatory = true)]
		public String LoginToken;
		//http://192.168.0.110:8080/namespace/n.svc/
        [Parameter(Position = 2, Mandatory = false)]
        public String ServerUrl;

        /// <summary>
        /// Order matters: endpoint and token are set on the client before the call that uses them.
        /// </summary>
        protected override void ProcessRecord()
        {
			// An omitted ServerUrl arrives as null; NormalizeServerUrl turns null or empty into a
			// full default service address.
			String ServerUrlToUse = Common.NormalizeServerUrl(ServerUrl); 			
			
			WcfClientLibGCE2 wcfLib = new WcfClientLibGCE2();
            wcfLib.UserEndPoint = ServerUrlToUse;
			wcfLib.x_glad_token = LoginToken;
			
			// Passing true makes WriteObject enumerate a collection result, so each element goes
			// down the pipeline separately; a single object is written as is.
			WriteObject(wcfLib.MkDir(Path), true);
			
			return ;
        }
    }
	
	/// <summary>
	/// Same flow as Add_GceDir, but calls RmDir on the path.
	/// </summary>
	[Cmdlet(VerbsCommon.Remove, "GceDir")]
    public class Remove_GceDir : System.Management.Automation.PSCmdlet
    {  
         [Parameter(Position = 0, Mandatory = true), AllowEmptyString]
		public String Path; 

        [Parameter(Position = 1, Mandatory = true)]
		public String LoginToken;
		
		
       [Parameter(Position = 2, Mandatory = false)]
        public String ServerUrl;

        protected override void ProcessRecord()
        {
			String ServerUrlToUse = Common.NormalizeServerUrl(ServerUrl); 			
			
			WcfClientLibGCE2 wcfLib = new WcfClientLibGCE2();
            wcfLib.UserEndPoint = ServerUrlToUse;
			wcfLib.x_glad_token = LoginToken;			
			
			WriteObject(wcfLib.RmDir(Path), true);
			
			return ;
        }
    }
	
	
	/// <summary>
	/// Same flow as Add_GceDir, but calls DeleteFile on the path.
	/// </summary>
	[Cmdlet(VerbsCommon.Remove, "GceFile")]
    public class Remove_GceFile : System.Management.Automation.PSCmdlet
    {  
         [Parameter(Position = 0, Mandatory = true), AllowEmptyString]
		public String Path; 

        [Parameter(Position = 1, Mandatory = true)]
		public String LoginToken;		
		
       [Parameter(Position = 2, Mandatory = false)]
        public String ServerUrl;

        protected override void ProcessRecord()
        {
			String ServerUrlToUse = Common.NormalizeServerUrl(ServerUrl); 						
			
			WcfClientLibGCE2 wcfLib = new WcfClientLibGCE2();
            wcfLib.UserEndPoint = ServerUrlToUse;
			wcfLib.x_glad_token = LoginToken;
			
			WriteObject(wcfLib.DeleteFile(Path), true);			
			
			return ;			
        }
    }
	
	
	/// <summary>
	/// Takes a source Path and a NewName, both allowed to be empty, and passes them in that order
	/// to RenameFile.
	/// </summary>
	[Cmdlet(VerbsCommon.Move, "GceFile")]
    public class Move_GceFile : System.Management.Automation.PSCmdlet
    {     	
		[Parameter(Position = 0, Mandatory = true), AllowEmptyString]
		public String Path; 

        [Parameter(Position = 1, Mandatory = true), AllowEmptyString]
		public String NewName; 
		
        [Parameter(Position = 2, Mandatory = true)]
		public String LoginToken;
		
		[Parameter(Position = 3, Mandatory = false)]
        public String ServerUrl;

        protected override void ProcessRecord()
        {
			String ServerUrlToUse = Common.NormalizeServerUrl(ServerUrl); 									
			WcfClientLibGCE2 wcfLib = new WcfClientLibGCE2();
            wcfLib.UserEndPoint = ServerUrlToUse;
			wcfLib.x_glad_token = LoginToken;
			
			// Note that this Move cmdlet calls RenameFile, while Rename-GceFile further down calls
			// RealRenameFile.
			WriteObject(wcfLib.RenameFile(Path, NewName), true);						
			return ;			
        }
    }
	
		
	/// <summary>
	/// Same two-argument shape as Move_GceFile, calling CopyFile(Path, NewName).
	/// </summary>
	[Cmdlet(VerbsCommon.Copy, "GceFile")]
    public class Copy_GceFile : System.Management.Automation.PSCmdlet
    {     
	 	[Parameter(Position = 0, Mandatory = true), AllowEmptyString]
		public String Path; 

        [Parameter(Position = 1, Mandatory = true), AllowEmptyString]
		public String NewName; 
		
        [Parameter(Position = 2, Mandatory = true)]
		public String LoginToken;

		
		[Parameter(Position = 3, Mandatory = false)]
        public String ServerUrl;

        protected override void ProcessRecord()
        {			
			String ServerUrlToUse = Common.NormalizeServerUrl(ServerUrl); 									
			WcfClientLibGCE2 wcfLib = new WcfClientLibGCE2();
            wcfLib.UserEndPoint = ServerUrlToUse;
			wcfLib.x_glad_token = LoginToken;
			
			WriteObject(wcfLib.CopyFile(Path, NewName), true);			
			return ;			
        }
    }
	
	
	/// <summary>
	/// Folder counterpart of Move_GceFile, calling RenameFolder(Path, NewName).
	/// </summary>
	[Cmdlet(VerbsCommon.Move, "GceFolder")]
    public class Move_GceFolder : System.Management.Automation.PSCmdlet
    {     
		[Parameter(Position = 0, Mandatory = true), AllowEmptyString]
		public String Path; 

        [Parameter(Position = 1, Mandatory = true), AllowEmptyString]
		public String NewName; 
		
        [Parameter(Position = 2, Mandatory = true)]
		public String LoginToken;
		
		[Parameter(Position = 3, Mandatory = false)]
        public String ServerUrl;

        protected override void ProcessRecord()
        {
			String ServerUrlToUse = Common.NormalizeServerUrl(ServerUrl); 									
			WcfClientLibGCE2 wcfLib = new WcfClientLibGCE2();
            wcfLib.UserEndPoint = ServerUrlToUse;
			wcfLib.x_glad_token = LoginToken;
			
			WriteObject(wcfLib.RenameFolder(Path, NewName), true);						
			return ;			
        }
    }
	
	
	/// <summary>
	/// Folder counterpart of Copy_GceFile, calling CopyFolder(Path, NewName).
	/// </summary>
	[Cmdlet(VerbsCommon.Copy, "GceFolder")]
    public class Copy_GceFolder : System.Management.Automation.PSCmdlet
    {     

		[Parameter(Position = 0, Mandatory = true), AllowEmptyString]
		public String Path; 

        [Parameter(Position = 1, Mandatory = true), AllowEmptyString]
		public String NewName; 
		
        [Parameter(Position = 2, Mandatory = true)]
		public String LoginToken;

		[Parameter(Position = 3, Mandatory = false)]
        public String ServerUrl;

        protected override void ProcessRecord()
        {
			String ServerUrlToUse = Common.NormalizeServerUrl(ServerUrl); 									
			WcfClientLibGCE2 wcfLib = new WcfClientLibGCE2();			
            wcfLib.UserEndPoint = ServerUrlToUse;
			wcfLib.x_glad_token = LoginToken;
			
			WriteObject(wcfLib.CopyFolder(Path, NewName), true);			
			return ;			
        }
    }
	
	/// <summary>
	/// Same parameters as Move_GceFile, but the call is RealRenameFile rather than RenameFile.
	/// </summary>
	[Cmdlet(VerbsCommon.Rename, "GceFile")]
    public class Rename_GceFile : System.Management.Automation.PSCmdlet
    {     
		[Parameter(Position = 0, Mandatory = true), AllowEmptyString]
		public String Path; 

        [Parameter(Position = 1, Mandatory = true), AllowEmptyString]
		public String NewName; 
		
        [Parameter(Position = 2, Mandatory = true)]
		public String LoginToken;
		
		[Parameter(Position = 3, Mandatory = false)]
        public String ServerUrl;

        protected override void ProcessRecord()
        {
			String ServerUrlToUse = Common.NormalizeServerUrl(ServerUrl); 								
			WcfClientLibGCE2 wcfLib = new WcfClientLibGCE2();
            wcfLib.UserEndPoint = ServerUrlToUse;
			wcfLib.x_glad_token = LoginToken;
			
			WriteObject(wcfLib.RealRenameFile(Path, NewName), true);						
			return ;			
        }
    }
	
	/// <summary>
	/// Asks the server to open a download session for Path and writes the returned DownloadResult.
	/// </summary>
	[Cmdlet(VerbsCommon.Get, "GceDownloadFileSession")]
    public class Get_GceDownloadFileSession : System.Management.Automation.PSCmdlet
    {     	
	 	[Parameter(Position = 0, Mandatory = true), AllowEmptyString]
		public String Path; 
	 		
        [Parameter(Position = 1, Mandatory = true)]
		public String LoginToken;
		
		//http://192.168.0.110:8080/namespace/n.svc/
		[Parameter(Position = 2, Mandatory = false)]
        public String ServerUrl;

        protected override void ProcessRecord()
        {			
			String ServerUrlToUse = Common.NormalizeServerUrl(ServerUrl); 									
			WcfClientLibGCE2 wcfLib = new WcfClientLibGCE2();
			
            wcfLib.UserEndPoint = ServerUrlToUse;
			wcfLib.x_glad_token = LoginToken;
	 		// The session (its download address) comes back as a DownloadResult and is written unchanged.
	 		user.DownloadResult objToReturn = wcfLib.CreateDownloadSession(Path);
			
	 		WriteObject(objToReturn, true);			  
			return ;			
        }
    }

	/// <summary>
	/// Upload counterpart of Get_GceDownloadFileSession: CreateUploadSession(Path) is called and
	/// its result written with enumeration on.
	/// </summary>
	[Cmdlet(VerbsCommon.Get, "GceUploadFileSession")]
    public class Get_GceUploadFileSession : System.Management.Automation.PSCmdlet
    {     
		[Parameter(Position = 0, Mandatory = true), AllowEmptyString]
		public String Path; 
		
        [Parameter(Position = 1, Mandatory = true)]
		public String LoginToken;
		
		[Parameter(Position = 2, Mandatory = false)]
        public String ServerUrl;

        protected override void ProcessRecord()
        {
			String ServerUrlToUse = Common.NormalizeServerUrl(ServerUrl); 									
			WcfClientLibGCE2 wcfLib = new WcfClientLibGCE2();
            wcfLib.UserEndPoint = ServerUrlToUse;
			wcfLib.x_glad_token = LoginToken;
			
			WriteObject(wcfLib.CreateUploadSession(Path), true);			
			return ;			
        }
    }

    /// <summary>
    /// Builds a home-directory storage descriptor with no server call; unlike the other config
    /// cmdlets it leaves ServiceType unset and always uses "password" as SecretKey.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "GceAdHomeDirectoryConfig")]
    public class Get_GceAdHomeDirectoryConfig : System.Management.Automation.PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public String StorageLocation;

        [Parameter(Position = 1, Mandatory = true)]
        public String UserName;
        /// <summary>
        /// A bool parameter (not a switch), so callers pass a value, for example -IsDFS $true.
        /// </summary>
        [Parameter(Position = 2, Mandatory = true)]
        public bool IsDFS;

        protected override void ProcessRecord()
        {
            VelteZoDescriptor gsd = new VelteZoDescriptor();
            gsd.Name = "Home Storage";
            gsd.Guid = "F98CC6A0-78EA-4B31-AD79-F4F493AA340C";
            gsd.Endpoint = "http://localhost:8080/gladfilesvr/f.svc/";
            gsd.Quota = 0;
            gsd.Expire = "9999-12-31 23:59:59";
            // With IsDFS the stored name gets a "^^" prefix: UserName "ann" becomes "^^ann";
            // otherwise it is stored unchanged.
            if (IsDFS)
                gsd.UserName = "^^" + UserName;
            else
                gsd.UserName = UserName;
            gsd.SecretKey = "password";
            gsd.AccessPoint = StorageLocation;
			gsd.ImpersonationMode = "SessionImpersonate"; // important

            // The XML is UTF-8 encoded and Base64 encoded so it comes out as one plain ASCII
            // string; a string is not enumerated by WriteObject, so one object is written.
            string xmlConfig = gsd.toXml();
            string base64string = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(xmlConfig.ToCharArray()));

            WriteObject(base64string, true);
        }
    }

	
	
 
	
	/// <summary>
	/// Passes the three arguments straight to OpenStackWrapper.Authentication and writes whatever
	/// it returns.
	/// </summary>
	[Cmdlet(VerbsCommon.Get, "OpenStackToken")]
    public class Get_OpenStackToken : System.Management.Automation.PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public String AuthURL;

        [Parameter(Position = 1, Mandatory = true)]
        public String AuthUser;
		
		[Parameter(Position = 2, Mandatory = true)]
        public String AuthKey;

        protected override void ProcessRecord()
        {		
			WriteObject(OpenStackWrapper.Authentication(AuthURL, AuthUser, AuthKey), true);
        }
    }
	
	/// <summary>
	/// The storage URL and token passed here are the values the caller supplies, for example from
	/// an earlier authentication step.
	/// </summary>
	[Cmdlet(VerbsCommon.Get, "OpenStackContainers")]
    public class Get_OpenStackContainers : System.Management.Automation.PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public String StorageURL;

        [Parameter(Position = 1, Mandatory = true)]
        public String AuthToken;


        protected override void ProcessRecord()
        {		
			WriteObject(OpenStackWrapper.ListContainer(StorageURL, AuthToken), true);
        }
    }
	
	/// <summary>
	/// Note the argument order differs from the parameter positions: CreateContainer gets
	/// StorageURL, AuthToken, then ContainerName.
	/// </summary>
	[Cmdlet(VerbsCommon.New, "OpenStackContainer")]
    public class New_OpenStackContainer : System.Management.Automation.PSCmdlet
    {
	
		[Parameter(Position = 0, Mandatory = true)]
        public String ContainerName;
		
        [Parameter(Position = 1, Mandatory = true)]
        public String StorageURL;

        [Parameter(Position = 2, Mandatory = true)]
        public String AuthToken;

        protected override void ProcessRecord()
        {		
			WriteObject(OpenStackWrapper.CreateContainer(StorageURL, AuthToken, ContainerName), true);
        }
    }
	
    /// <summary>
    /// Local-storage descriptor built from caller-supplied credentials; unlike the AD and
    /// passthrough variants it sets no ImpersonationMode.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "GceLocalStorageConfig")]
    public class Get_GceLocalStorageConfig : System.Management.Automation.PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public String StorageLocation;

        [Parameter(Position = 1, Mandatory = true)]
        public String UserName;

        [Parameter(Position = 2, Mandatory = true)]
        public String Password;

        /// <summary>
        /// Copied to DataAtRestEncryption on the descriptor.
        /// </summary>
        [Parameter(Position = 3, Mandatory = true)]
        public bool DataAtRest;

        /// <summary>
        /// Optional; when omitted it stays false, which GetServiceTypeByUserType maps to
        /// ServiceType_Main (9).
        /// </summary>
        [Parameter(Position = 4, Mandatory = false)]
        public bool IsTeamUser;

        protected override void ProcessRecord()
        {
            VelteZoDescriptor gsd = new VelteZoDescriptor();
            gsd.Name = "Home Storage";
            gsd.Guid = "41ed6c26-d5f8-424f-a311-bb4ff88140e5";
            gsd.Endpoint = "http://localhost:8080/gladfilesvr/f.svc/";
            // IsTeamUser true gives ServiceType_HomeDir (8), false gives ServiceType_Main (9).
            gsd.ServiceType = Common.GetServiceTypeByUserType(IsTeamUser);
            gsd.Quota = 0;
            gsd.Expire = "9999-12-31 23:59:59";
            gsd.UserName = UserName;
            gsd.SecretKey = Password;
            gsd.AccessPoint = StorageLocation;
            gsd.DataAtRestEncryption = DataAtRest;

            string xmlConfig = gsd.toXml();
            string base64string = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(xmlConfig.ToCharArray()));

            WriteObject(base64string, true);
        }
    }
	
	
	/// <summary>
	/// Same descriptor as Get_GceLocalStorageConfig, but only the storage location comes from the
	/// caller; credentials and encryption are fixed and ImpersonationMode is set.
	/// </summary>
	[Cmdlet(VerbsCommon.Get, "GceLocalStorageConfigPassthrough")]
    public class Get_GceLocalStorageConfigPassthrough : System.Management.Automation.PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public String StorageLocation;
        [Parameter(Position = 1, Mandatory = false)]
        public bool IsTeamUser;

        protected override void ProcessRecord()
        {
            // These locals replace the parameters of the non-passthrough cmdlet, so every call
            // yields the same user name, secret and DataAtRest false.
            String UserName = "dummy1";
            String Password = "dummy2";
            bool DataAtRest = false;
			
            VelteZoDescriptor gsd = new VelteZoDescriptor();
            gsd.Name = "Home Storage";
            gsd.Guid = "41ed6c26-d5f8-424f-a311-bb4ff88140e5";
            gsd.Endpoint = "http://localhost:8080/gladfilesvr/f.svc/";
            gsd.ServiceType = Common.GetServiceTypeByUserType(IsTeamUser);
            gsd.Quota = 0;
            gsd.Expire = "9999-12-31 23:59:59";
            gsd.UserName = UserName;
            gsd.SecretKey = Password;
            gsd.AccessPoint = StorageLocation;
            gsd.DataAtRestEncryption = DataAtRest;
			gsd.ImpersonationMode = "SessionImpersonate"; // important

            string xmlConfig = gsd.toXml();
            string base64string = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(xmlConfig.ToCharArray()));

            WriteObject(base64string, true);
        }
    }



    /// <summary>
    /// Descriptor for a bucket-based store: AccessKey goes to AccessKeyId, Bucket to Bucket, and
    /// IsDir is set false; no UserName or AccessPoint is filled in.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "GceAmazonStorageConfig")]
    public class Get_GceAmazonStorageConfig : System.Management.Automation.PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public String AccessKey;

        [Parameter(Position = 1, Mandatory = true)]
        public String SecretKey;

        [Parameter(Position = 2, Mandatory = true)]
        public String Bucket;

        [Parameter(Position = 3, Mandatory = true)]
        public bool DataAtRest;

        [Parameter(Position = 4, Mandatory = false)]
        public bool IsTeamUser;


        protected override void ProcessRecord()
        {
            VelteZoDescriptor gsd = new VelteZoDescriptor();
            gsd.Name = "Tallanor Storage";
            gsd.Guid = "9b15b8cf-3299-40f2-92d2-9f4b60235ac1";
            gsd.Endpoint = "http://localhost:8080/gladstor/g.svc/";
            // Same team-user mapping as the local config: true gives 8, false or omitted gives 9.
            gsd.ServiceType = Common.GetServiceTypeByUserType(IsTeamUser);
            gsd.Quota = 0;
            gsd.Expire = "9999-12-31 23:59:59";
            gsd.AccessKeyId = AccessKey;
            gsd.SecretKey = SecretKey;
            gsd.Bucket = Bucket;
            gsd.IsDir = false;
            gsd.DataAtRestEncryption = DataAtRest;
			
			

            string xmlConfig = gsd.toXml();
            string base64string = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(xmlConfig.ToCharArray()));

            WriteObject(base64string, true);
        }
    }
	
	/// <summary>
	/// Parameter positions run 0, 1, 2, 4, 5, 6, 7, so AccessPoint is the fourth positional value
	/// supplied.
	/// </summary>
	[Cmdlet(VerbsCommon.Get, "GceOpenStackStorageConfig")]
    public class Get_GceOpenStackStorageConfig : System.Management.Automation.PSCmdlet
    {	
        [Parameter(Position = 0, Mandatory = true)]
        public String UserName;

        [Parameter(Position = 1, Mandatory = true)]
        public String SecretKey;

        [Parameter(Position = 2, Mandatory = true)]
        public String Container;

		[Parameter(Position = 4, Mandatory = true)]
        public String AccessPoint; 
        
		[Parameter(Position = 5, Mandatory = true)]
        public bool DataAtRest;

        [Parameter(Position = 6, Mandatory = false)]
        public bool IsTeamUser;
		
		[Parameter(Position = 7, Mandatory = false)]
        public String MountName;
		
        protected override void ProcessRecord()
        {
            VelteZoDescriptor gsd = new VelteZoDescriptor();
			// A null or empty MountName falls back to the literal "Tallanor Storage"; any other
			// value is used as the mount name.
			if(string.IsNullOrEmpty(MountName))
			   gsd.Name = "Tallanor Storage";
			else
                gsd.Name = MountName;
			gsd.Guid = "7d063939-6d4a-4360-a84d-0835f145a0ea";
            gsd.Endpoint = "http://localhost:8080/gladopens/g.svc/";
            gsd.ServiceType = Common.GetServiceTypeByUserType(IsTeamUser);
            gsd.Quota = 0;
            gsd.Expire = "9999-12-31 23:59:59";
            // The caller's UserName is stored as AccessKeyId, not UserName, in this variant.
            gsd.AccessKeyId = UserName;
            gsd.SecretKey = SecretKey;            
            gsd.Bucket = Container;
			gsd.AccessPoint = AccessPoint;
            gsd.IsDir = false;
            gsd.DataAtRestEncryption = DataAtRest;
			
			// Folder is set explicitly to an empty string.
			gsd.Folder = "";
			
			

            string xmlConfig = gsd.toXml();
            string base64string = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(xmlConfig.ToCharArray()));

            WriteObject(base64string, true);
        }
    }
	
	
	//openstack with keystone
	[Cmdlet(VerbsCommon.Get, "GceOpenStackStoragekeyStoneConfig")]
    public class Get_GceOpenStackStoragekeyStoneConfig : System.Management.Automation.PSCmdlet
    {	
        /// <summary>
        /// Here MountName is mandatory and used directly, so there is no default name as in
        /// Get_GceOpenStackStorageConfig.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true)]
        public String MountName;
		
		[Parameter(Position = 1, Mandatory = true)]
        public String UserName;

        [Parameter(Position = 2, Mandatory = true)]
        public String SecretKey;

        [Parameter(Position = 3, Mandatory = true)]
        public String Container;

		[Parameter(Position = 4, Mandatory = true)]
        public String AccessPoint; 
        
		[Parameter(Position = 5, Mandatory = true)]
        public bool DataAtRest;

        /// <summary>
        /// Optional bool; omitted means false, which GetServiceTypeByStorageType maps to
        /// ServiceType_HomeDir (8).
        /// </summary>
        [Parameter(Position = 6, Mandatory = false)]
        public bool IsPrimary;
		
		[Parameter(Position = 7, Mandatory = false)]
        public bool IsTenantId;
		
        protected override void ProcessRecord()
        {
            VelteZoDescriptor gsd = new VelteZoDescriptor();
			gsd.Name = MountName;
			gsd.Guid = "7d063939-6d4a-4360-a84d-0835f145a0ea";
            gsd.Endpoint = "http://localhost:8080/gladhp/g.svc/";
            // This mapping is the inverse of the team-user one: IsPrimary true gives 9, false
            // gives 8.
            gsd.ServiceType = Common.GetServiceTypeByStorageType(IsPrimary);
            gsd.Quota = 0;
            gsd.Expire = "9999-12-31 23:59:59";
            // The prefix chosen by IsTenantId is joined to the user name: UserName "acme" becomes
            // "tenantID::acme" or "tenantName::acme".
            if(IsTenantId)
            gsd.AccessKeyId = "tenantID::" + UserName;
            else
                gsd.AccessKeyId = "tenantName::" + UserName;
			// UserName is also stored without prefix, so the descriptor carries both the prefixed
			// and plain forms.
			gsd.UserName = UserName;
            gsd.SecretKey = SecretKey;
            gsd.Bucket = Container;
			gsd.AccessPoint = AccessPoint;
            gsd.IsDir = false;
            gsd.DataAtRestEncryption = DataAtRest;
			
            gsd.Folder = "";

            string xmlConfig = gsd.toXml();
            string base64string = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(xmlConfig.ToCharArray()));

            WriteObject(base64string, true);
        }
    }

    /// <summary>
    /// Shared helpers for the cmdlets. The two service-type constants are the only values written
    /// into VelteZoDescriptor.ServiceType.
    /// </summary>
    public class Common
    {
        /// <summary>
        /// The two values each mapping helper below chooses between; ServiceType in the descriptors
        /// above is only ever set through those helpers.
        /// </summary>
        public const int ServiceType_Main = 9;
        public const int ServiceType_HomeDir = 8;

        public static String NormalizeServerUrl(String ServerUrl)
        {
            //Normalize the server url
            if (String.IsNullOrEmpty(ServerUrl))
                ServerUrl = "http://localhost";

            // tmp is taken once, before the scheme is added; that is harmless because the suffix
            // checks below only look at the end of the string. Lower-casing makes both the scheme
            // and suffix checks ignore case.
            String tmp = ServerUrl.ToLower();

            if (tmp.StartsWith("http://") == false && tmp.StartsWith("https://") == false)
            {
                ServerUrl = "http://" + ServerUrl;
            }

            // A value ending in "/NAMESPACE/N.SVC" in any case only gets "/" appended, so its
            // original casing is kept.
            if (tmp.EndsWith("/namespace/n.svc/") == false)
            {
                if (tmp.EndsWith("/namespace/n.svc"))
                    ServerUrl = ServerUrl + "/";
                else
                    ServerUrl = ServerUrl.TrimEnd('/') + "/namespace/n.svc/";
            }

            return ServerUrl;
        }

        /// <summary>
        /// Team users map to ServiceType_HomeDir (8); everyone else, including the default false,
        /// maps to ServiceType_Main (9).
        /// </summary>
        public static int GetServiceTypeByUserType(bool isTeamUser)
        {
            if (isTeamUser == false)
                return ServiceType_Main;
            return ServiceType_HomeDir;
        }

        /// <summary>
        /// Primary storage maps to ServiceType_Main (9) and non-primary to ServiceType_HomeDir (8),
        /// the reverse of GetServiceTypeByUserType.
        /// </summary>
        public static int GetServiceTypeByStorageType(bool isPrimary)
        {
            if (isPrimary == false)
                return ServiceType_HomeDir;
            return ServiceType_Main;
        }


    }
}
