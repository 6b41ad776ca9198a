/*
 * Creates and deletes rows in the xaf_User table through LINQ to SQL. DataClassesUserDataContext
 * opens the database connection and exposes the table: a SQL Server connection, or an unpooled
 * MySQL connection switched to MSSQL mode. Each static method of User opens its own context from
 * user.Config.ConnectionString, builds an xaf_User from trimmed and length-limited input, inserts
 * it with SubmitChanges and disposes the context. Each User method catches exceptions from its
 * work and returns them as a result with Success false and the exception message in Reason.
 * Passwords are stored as MD5 hashes from user.AccessTicket.
 */
#pragma warning disable 1591

namespace WcfWebService
{
	using System.Data.Linq;
	using System.Data.Linq.Mapping;
	using System.Data;
	using System.Linq;
	using System.Linq.Expressions;
	using System.ComponentModel;
	using System;

	/// <summary>
	/// Gives the attribute mapping the database name user; the connection string decides which
	/// server and database queries actually reach.
	/// </summary>
	[global::System.Data.Linq.Mapping.DatabaseAttribute(Name="user")]
	public class DataClassesUserDataContext : System.Data.Linq.DataContext
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="DataClassesUserDataContext"/> class.
		/// </summary>
		public DataClassesUserDataContext() : 
				base(global::System.Configuration.ConfigurationManager.ConnectionStrings["userConnectionString2"].ConnectionString, mappingSource)
		{
		}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="DataClassesUserDataContext"/> class.
		/// </summary>
		public DataClassesUserDataContext(string connection) : 
				base(Connect(connection), mappingSource)
		{
			// this.Connection is the object Connect returned: already open for MySQL, not yet
			// opened for SQL Server.
			m_Connection = this.Connection;
		}

		/// <summary>
		/// Set only by the string constructor; null means the context does not own its connection
		/// and Dispose leaves it alone.
		/// </summary>
		System.Data.IDbConnection m_Connection;

		/// <summary>
		/// A connection to the project's database: without a connection string, the installation's (registry
		/// DBConn). LINQ to SQL writes SQL Server's dialect, which MariaDB reads in its MSSQL mode (set on an
		/// unpooled connection, so no other user of the database gets it).
		/// </summary>
		static System.Data.IDbConnection Connect(string connection)
		{
			// A null or empty string falls back to user.GladDatabaseMgr.GetRegConnString(), so new
			// DataClassesUserDataContext("") reaches the installation's database.
			if (string.IsNullOrEmpty(connection))
				connection = user.GladDatabaseMgr.GetRegConnString();
			// Any database that GetDBByConnString does not resolve to a user.GladMySqlDatabase
			// gets a plain SqlConnection, returned unopened; LINQ to SQL then opens and closes it
			// around each operation.
			if (!(user.GladDatabaseMgr.GetDBByConnString(connection) is user.GladMySqlDatabase))
				return new System.Data.SqlClient.SqlConnection(connection);
			MySql.Data.MySqlClient.MySqlConnectionStringBuilder cs = new MySql.Data.MySqlClient.MySqlConnectionStringBuilder(connection);
			// Each context therefore opens a fresh server session of its own, paying a full
			// connect on every construction.
			cs.Pooling = false;
			MySql.Data.MySqlClient.MySqlConnection con = new MySql.Data.MySqlClient.MySqlConnection(cs.ConnectionString);
			// Opened here, before the DataContext sees it, because the mode must be set on the
			// session first; being open already, the context leaves it open until Dispose.
			con.Open();
			// If this statement fails, the exception leaves the constructor; in the User methods
			// that happens inside their try and becomes the Reason text.
			using (MySql.Data.MySqlClient.MySqlCommand cmd = new MySql.Data.MySqlClient.MySqlCommand("SET SESSION sql_mode='MSSQL'", con))
				cmd.ExecuteNonQuery();
			return con;
		}

		/// <summary>
		/// The context does not close a connection it was given: Connect's is closed here.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// The base is disposed first, then the owned connection; on the finalizer path
			// (disposing false) the connection is not touched.
			base.Dispose(disposing);
			if (disposing && m_Connection != null)
				m_Connection.Dispose();
		}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="DataClassesUserDataContext"/> class.
		/// </summary>
		public DataClassesUserDataContext(System.Data.IDbConnection connection) : 
				base(connection, mappingSource)
		{
		}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="DataClassesUserDataContext"/> class.
		/// </summary>
		public DataClassesUserDataContext(string connection, global::System.Data.Linq.Mapping.MappingSource mappingSource) : 
				base(connection, mappingSource)
		{
		}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="DataClassesUserDataContext"/> class.
		/// </summary>
		public DataClassesUserDataContext(System.Data.IDbConnection connection, global::System.Data.Linq.Mapping.MappingSource mappingSource) : 
				base(connection, mappingSource)
		{
		}
        /// <summary>
        /// Static, so every context shares one AttributeMappingSource built from the mapping
        /// attributes on xaf_User. The (string, MappingSource) constructor hands its string
        /// straight to the base, so it bypasses Connect and its MySQL handling.
        /// </summary>
        private static MappingSource mappingSource = new AttributeMappingSource();

		/// <summary>
		/// Queries built on this table run against the database only when enumerated, as Count()
		/// does in CreateUser.
		/// </summary>
		public System.Data.Linq.Table<xaf_User> xaf_Users
		{
			get
			{
				return this.GetTable<xaf_User>();
			}
		}
	}

}
namespace WcfWebService
{
	using System;
	using System.Linq;

	/// <summary>
	/// Each method opens and disposes its own DataClassesUserDataContext, so no connection or
	/// change tracking carries over between calls.
	/// </summary>
	public class User
	{
        /// <summary>
        /// Creates a user.
        /// </summary>
        /// <param name="FirstName">The First Name.</param>
        /// <param name="LastName">The Last Name.</param>
        /// <param name="Email">The Email.</param>
        /// <param name="Password">The Password.</param>
        /// <param name="DomainId">The Domain Id.</param>
        /// <param name="IsAdmin">The Is Admin flag.</param>
        /// <param name="Desc">The Description.</param>
        /// <returns>The result.</returns>
        public static user.Result CreateUser(
            string FirstName,
            string LastName,
            string Email,
            string Password,
            System.Guid DomainId,
            bool IsAdmin,
            string Desc)
        {
            // Starts as a failure with an empty Reason so the early return and the catch hand back
            // a consistent result; only a completed SubmitChanges sets Success.
            user.Result ret = new user.Result();
            ret.Success = false;
            ret.Reason = "";

            try
            {
                // Check if the email already existed
                using (DataClassesUserDataContext dc = new DataClassesUserDataContext(user.Config.ConnectionString))
                {

                    xaf_User usr = null;

                    IQueryable<xaf_User> existusr = from u in dc.xaf_Users where u.EmailLowerCase == Email.Trim().ToLower() select u;

                    if (existusr != null && existusr.Count() > 0)
                    {
                        ret.Success = false;
                        // Format "f" turns the enum member into its name, so callers get the text
                        // of EXIST_USER rather than a number.
                        ret.Reason = user.FAILED_REASON.EXIST_USER.ToString("f");
                        return ret;
                    }
                    else
                    {
                        usr = new xaf_User() ;
                    }

                    // update the column
                    FirstName = FirstName.Trim();
                    // A trimmed name longer than 100 characters is cut to its first 99, e.g. 150
                    // characters become 99; one of exactly 100 is kept.
                    if (FirstName.Length > 100)
                    {
                        FirstName = FirstName.Substring(0, 99);
                    }
                    usr.FirstName = FirstName;
                    // Assigned before Desc is read, so this random GUID stands unless the Desc
                    // branch below replaces it.
                    usr.UserGuid = Guid.NewGuid();
                    
                    if(!String.IsNullOrEmpty(Desc))
                    {
                        // Desc is stored whole and its ';' tokens are only inspected. With five or
                        // more tokens and a first token equal, ignoring case, to the fixed GUID
                        // text, the fifth token (index 4) becomes the user's GUID. If that token
                        // does not parse as a GUID, the inner catch keeps the random one.
                        string[] toks = Desc.Split(';');
                        usr.Description = Desc;
                        if(toks.Length >= 5)
                        {
                            if(String.Compare(toks[0], "569E5E4B-A5A2-4305-BADC-2815ED469D2A", true) == 0)
                            {
                                try
                                {
                                    System.Guid assignedGuid = new System.Guid(toks[4]);
                                    usr.UserGuid = assignedGuid;
                                }
                                catch(Exception)
                                {

                                }
                            }
                        }
                    }              
                    

                    // LastName
                    LastName = LastName.Trim();
                    if (LastName.Length > 100)
                    {
                        LastName = LastName.Substring(0, 99);
                    }
                    usr.LastName = LastName;

                    // Password
                    string passtoken = Password.Trim();
                    // IndexOf finds "ADS:" anywhere in the trimmed password; without it the whole
                    // password is hashed.
                    int adslocation = passtoken.IndexOf("ADS:");
                    if(adslocation == -1)
                    {                        
                        usr.Password = user.AccessTicket.HashPasswordForStoringInConfigFile(passtoken, "MD5");
                    }  
                    else
                    {
                        // With exactly three ':' tokens the middle one stays in clear text:
                        // "ADS:corp:secret" is stored as "ADS:corp:" plus the hash of "secret".
                        // Any other count, e.g. "ADS:secret", is stored as "ADS:Default:" plus the
                        // hash of everything after the first four characters.
                        string[] toks = passtoken.Split(':');
                        if(toks.Length == 3)
                        {
                            usr.Password = "ADS:" + toks[1] + ":" + user.AccessTicket.HashPasswordForStoringInConfigFile(toks[2], "MD5");
                        }
                        else
                        {
                            usr.Password = "ADS:Default:" + user.AccessTicket.HashPasswordForStoringInConfigFile(passtoken.Substring("ADS:".Length), "MD5");
                        }
                    }              
                    
                    // If activated, in our case, it must be activated
                    usr.IsActivated = true;
                    
                    // IsAdmin
                    usr.IsAdmin = IsAdmin;

                    // IsRootAdmin
                    usr.IsRootAdmin = false;

                    // Email
                    Email = Email.Trim();
                    if (Email.Length > 200)
                    {
                        Email = Email.Substring(0, 199);
                    }
                    // Email and EmailLowerCase come from the same trimmed, length-limited string,
                    // so the lookup column mirrors Email in lower case.
                    usr.Email = Email;

                    // EmailLowerCase
                    usr.EmailLowerCase = Email.ToLower();

                    // Created
                    usr.Created = System.DateTime.Now;

                    // IsSubDomain
                    usr.IsSubDomain = false;

                    // LastVisit
                    usr.LastVisit = System.DateTime.Now.ToUniversalTime();

                    // DomainId
                    usr.DomainId = DomainId;

                    // IsDeleted
                    usr.IsDeleted = false;

                    // AssignedServer
                    usr.AssignedServer = "$$LB$$";

                    // InsertOnSubmit only queues the row; nothing is written until SubmitChanges.
                    // Created is stored in local time, LastVisit in UTC.
                    dc.xaf_Users.InsertOnSubmit(usr);
                    dc.SubmitChanges();

                    ret.Success = true;
                    // Returns the stored GUID as text: the random one, or the one taken from Desc.
                    ret.Context = usr.UserGuid.ToString();
                }
                
            }
            catch (Exception ex)
            {
                // A null name, email or password throws inside the try and lands here as well, so
                // the caller gets Success false and the exception's message, never an exception.
                ret.Reason = ex.Message;
            }
          
            return ret;
        }

        /// <summary>
        /// Differs from CreateUser in three ways: the caller supplies the user's GUID, Desc is
        /// stored without being parsed, and the trimmed password is hashed whole with no ADS
        /// handling.
        /// </summary>
        public static user.Result CreateUserEx(
            Guid UserGuid,
            string FirstName,
            string LastName,
            string Email,
            string Password,
            System.Guid DomainId,
            bool IsAdmin,
            string Desc)
        {
            user.Result ret = new user.Result();
            ret.Success = false;
            ret.Reason = "";

            try
            {
                // Check if the email already existed
                using (DataClassesUserDataContext dc = new DataClassesUserDataContext(user.Config.ConnectionString))
                {

                    xaf_User usr = null;

                    // Same duplicate check as CreateUser; an existing address returns EXIST_USER
                    // before any field is filled.
                    IQueryable<xaf_User> existusr = from u in dc.xaf_Users where u.EmailLowerCase == Email.Trim().ToLower() select u;

                    if (existusr != null && existusr.Count() > 0)
                    {
                        ret.Success = false;
                        ret.Reason = user.FAILED_REASON.EXIST_USER.ToString("f");
                        return ret;
                    }
                    else
                    {
                        usr = new xaf_User();
                    }

                    // update the column
                    FirstName = FirstName.Trim();
                    if (FirstName.Length > 100)
                    {
                        FirstName = FirstName.Substring(0, 99);
                    }
                    usr.FirstName = FirstName;
                    
                    // A null or empty Desc leaves Description unset.
                    if (!String.IsNullOrEmpty(Desc))
                        usr.Description = Desc;              

                    // LastName
                    LastName = LastName.Trim();
                    if (LastName.Length > 100)
                    {
                        LastName = LastName.Substring(0, 99);
                    }
                    usr.LastName = LastName;

                    // Password
                    usr.Password = user.AccessTicket.HashPasswordForStoringInConfigFile(Password.Trim(), "MD5");

                    // If activated, in our case, it must be activated
                    usr.IsActivated = true;

                    // IsAdmin
                    usr.IsAdmin = IsAdmin;

                    // IsRootAdmin
                    usr.IsRootAdmin = false;

                    // Email
                    Email = Email.Trim();
                    if (Email.Length > 200)
                    {
                        Email = Email.Substring(0, 199);
                    }
                    usr.Email = Email;

                    // EmailLowerCase
                    usr.EmailLowerCase = Email.ToLower();

                    // Created
                    usr.Created = System.DateTime.Now;

                    // IsSubDomain
                    usr.IsSubDomain = false;

                    // LastVisit
                    usr.LastVisit = System.DateTime.Now.ToUniversalTime();

                    // DomainId
                    usr.DomainId = DomainId;

                    // UserGuid
                    usr.UserGuid = UserGuid;
                    
                    // IsDeleted
                    usr.IsDeleted = false;

                    // AssignedServer
                    usr.AssignedServer = "$$LB$$";

                    // A database error from inserting the caller's GUID, such as a constraint
                    // violation, comes out of SubmitChanges into the catch.
                    dc.xaf_Users.InsertOnSubmit(usr);
                    dc.SubmitChanges();

                    ret.Success = true;
                    // Echoes back the GUID the caller supplied.
                    ret.Context = usr.UserGuid.ToString();
                }

            }
            catch (Exception ex)
            {
                ret.Reason = ex.Message;
            }

            return ret;
        }
       
        /// <summary>
        /// Creates a root administrator in a domain of its own: IsAdmin and IsRootAdmin are true,
        /// and DomainId is a fresh GUID. The row is inserted first and only then is an activation
        /// token created and registered. If that later step throws, the row already exists while
        /// the result reports failure.
        /// </summary>
        public static user.RegisterAdminResult RegisterAdminUser(string FirstName,
            string LastName,
            string Email,
            string Password,
            string Organization)
        {
            user.RegisterAdminResult ret = new user.RegisterAdminResult();
            ret.Success = false;
            ret.Reason = "";

            try
            {
                using (DataClassesUserDataContext dc = new DataClassesUserDataContext(user.Config.ConnectionString))
                {

                    xaf_User usr = null;

                    // Insert a new record.
                    usr = new xaf_User();                    

                    FirstName = FirstName.Trim();
                    if (FirstName.Length > 100)
                    {
                        FirstName = FirstName.Substring(0, 99);
                    }
                    usr.FirstName = FirstName;                    

                    // LastName
                    LastName = LastName.Trim();
                    if (LastName.Length > 100)
                    {
                        LastName = LastName.Substring(0, 99);
                    }
                    usr.LastName = LastName;

                    // Password      
                    usr.Password = user.AccessTicket.HashPasswordForStoringInConfigFile(Password.Trim(), "MD5");


                    // If activated, in our case, it must be activated
                    usr.IsActivated = true;

                    // IsAdmin
                    usr.IsAdmin = true;

                    // IsRootAdmin
                    usr.IsRootAdmin = true; // root admin

                    // Email
                    Email = Email.Trim();
                    if (Email.Length > 200)
                    {
                        Email = Email.Substring(0, 199);
                    }
                    usr.Email = Email;

                    // EmailLowerCase
                    usr.EmailLowerCase = Email.ToLower();

                    // Created
                    usr.Created = System.DateTime.Now;

                    // IsSubDomain
                    usr.IsSubDomain = false;

                    // LastVisit
                    usr.LastVisit = System.DateTime.Now.ToUniversalTime();


                    // Kept in a local because the same value is returned in DomainGuid after the
                    // insert.
                    Guid guidDomain = Guid.NewGuid();

                    // UserGuid
                    usr.UserGuid = Guid.NewGuid();

                    // DomainId, a new one for this new admin user
                    usr.DomainId = guidDomain;

                    // IsDeleted
                    usr.IsDeleted = false;

                    // Only null is skipped; an empty Organization is stored as an empty
                    // Description.
                    if(Organization != null)
                    {
                        usr.Description = Organization;
                    }

                    // AssignedServer
                    usr.AssignedServer = "$$LB$$";

                    dc.xaf_Users.InsertOnSubmit(usr);
                    dc.SubmitChanges();

                    // Always generate a new token
                    String accessToken = user.Utils2.GenerateToken();
                    // The token is tied to the new UserGuid, which is only in the database after
                    // SubmitChanges above.
                    user.ClusterSettings.AddActivateToken(usr.UserGuid, accessToken);                    
                   
                    ret.Success = true;
                    // On success Reason holds the new user's GUID rather than an error text, and
                    // Context holds the activation token, so callers must read Reason according to
                    // Success.
                    ret.Reason = usr.UserGuid.ToString();
                    ret.Context = accessToken;
                    ret.DomainGuid = guidDomain;
                }

            }
            catch (Exception ex)
            {
                ret.Reason = ex.Message;
            }

            return ret;
        }

        /// <summary>
        /// Passes the three arguments unchanged to user.UserTable.DeleteUser; Success is true when
        /// that call returns without throwing, and any exception's message goes into Reason.
        /// </summary>
        public static user.Result DeleteUser(String Email, Guid DomainId, bool Delete)
        {
            user.Result ret = new user.Result();

            try
            {
                user.UserTable.DeleteUser(Email, DomainId, Delete);
                ret.Success = true;
            }
            catch (Exception ex)
            {
                ret.Reason = ex.Message;
            }
            return ret;
        }

        /// <summary>
        /// The class has no instance state, so an instance adds nothing over the static methods.
        /// </summary>
        public User()
        {
        }
	}
}
