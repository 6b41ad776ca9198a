/*
 * Stores partner registration rows in the xaf_PartnerRegister table and maps them to
 * PartnerRegisterRecord, whose fields are all strings. Lookups and updates match rows on the
 * trimmed, lower-cased e-mail in UserEmailLowerCase, so the same address in any casing finds the
 * same rows. AddOrUpdateRegisterRecord reads first and then either updates the status or inserts a
 * row. The write methods return false on any exception instead of throwing, and the read returns
 * null. RecordAction uses the stored record to write an audit trace.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Data.Common;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace user
{
    /// <summary>
    /// The empty data-contract namespace keeps serialized element names free of a namespace URI.
    /// </summary>
    [DataContract(Namespace = "")]
    public class PartnerRegisterRecord
    {
        string m_RegisterId;
        string m_PartnerCompanyId;
        string m_UserEmail;
        string m_Company;
        string m_Status;
        /// <summary>
        /// Both time fields are text; GetRecordsFromDataTable fills them in the universal sortable
        /// "u" pattern, yyyy-MM-dd HH:mm:ssZ.
        /// </summary>
        string m_CreateTime;
        string m_LastRecordTime;

        [DataMember]
        public string RegisterId
        {
            get
            {
                return m_RegisterId;
            }
            set
            {
                m_RegisterId = value;
            }
        }

        [DataMember]
        public string PartnerCompanyId
        {
            get
            {
                return m_PartnerCompanyId;
            }
            set
            {
                m_PartnerCompanyId = value;
            }
        }

        [DataMember]
        public string UserEmail
        {
            get
            {
                return m_UserEmail;
            }
            set
            {
                m_UserEmail = value;
            }
        }
        [DataMember]
        public string Company
        {
            get
            {
                return m_Company;
            }
            set
            {
                m_Company = value;
            }
        }
        [DataMember]
        public string Status
        {
            get
            {
                return m_Status;
            }
            set
            {
                m_Status = value;
            }
        }
        [DataMember]
        public string CreateTime
        {
            get
            {
                return m_CreateTime;
            }
            set
            {
                m_CreateTime = value;
            }
        }
        [DataMember]
        public string LastRecordTime
        {
            get
            {
                return m_LastRecordTime;
            }
            set
            {
                m_LastRecordTime = value;
            }
        }
    }

    /// <summary>
    /// A static-only accessor; the private constructor prevents instances. CreateDBCmd,
    /// AddParameter, GetData and ExecuteNonQuery come from the GladLogginDB base.
    /// </summary>
    public class GladDBPartnerRegister: GladLogginDB
    {
        private GladDBPartnerRegister()
        {
        }

        /// <summary>
        /// The lookup swallows its own errors and returns null, so a failed read leads to an insert
        /// attempt rather than an update.
        /// </summary>
        public static bool AddOrUpdateRegisterRecord(string UserEmail, string Status)
        {
            PartnerRegisterRecord p = GetPartnerRegisterRecord(UserEmail);
            if (p != null)
                return UpdatePartnerStatus(UserEmail, Status);
            return AddPartnerRegister(UserEmail, Status);
        }

        /// <summary>
        /// Changes only Status and LastRecordTime. The affected-row count is not checked, so it
        /// returns true even when no row matches the address.
        /// </summary>
        public static bool UpdatePartnerStatus(string UserEmail, string Status)
        {
            try
            {
                using (DbCommand comm = GladLogginDB.CreateDBCmd("UPDATE xaf_PartnerRegister SET Status=@Status, LastRecordTime=@LastRecordTime WHERE UserEmailLowerCase=@UserEmailLowerCase"))
                {
                    comm.CommandType = CommandType.Text;
                    GladLogginDB.AddParameter(comm, "Status", Status);
                    GladLogginDB.AddParameter(comm, "LastRecordTime", DateTime.Now);
                    // Trim runs before ToLower here, while the lookup lowers first; both orders
                    // produce the same key.
                    GladLogginDB.AddParameter(comm, "UserEmailLowerCase", UserEmail.Trim().ToLower());

                    GladLogginDB.ExecuteNonQuery(comm);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Does nothing when no record exists for the address. Otherwise RegisterId must parse as a
        /// Guid, or the Guid constructor throws out of this method. The e-mail is passed for two
        /// separate arguments of AddAuditTrace.
        /// </summary>
        public static void RecordAction(string UserEmail, string trace)
        {
            PartnerRegisterRecord r= GetPartnerRegisterRecord(UserEmail);
            if (r == null)
                return;

            GladAuditTraceMgr.AddAuditTrace(new Guid(r.RegisterId), r.PartnerCompanyId, UserEmail, UserEmail, AuditAction.PartnerAction.ToString(), trace);
        }

        /// <summary>
        /// Unlike LinkPartnerStatus, this also overwrites RegisterId, with the lower-cased
        /// PartnerCompanyId, so afterwards both columns hold the same value. A null
        /// PartnerCompanyId or UserEmail throws inside the try, and the method returns false.
        /// </summary>
        public static bool LinkExistingPartnerStatus(string UserEmail, string PartnerCompanyId, string Status)
        {
            try
            {
                using (DbCommand comm = GladLogginDB.CreateDBCmd("UPDATE xaf_PartnerRegister SET Status=@Status,RegisterId=@RegisterId, PartnerCompanyId=@PartnerCompanyId, LastRecordTime=@LastRecordTime WHERE UserEmailLowerCase=@UserEmailLowerCase"))
                {
                    comm.CommandType = CommandType.Text;
                    GladLogginDB.AddParameter(comm, "Status", Status);
                    GladLogginDB.AddParameter(comm, "RegisterId", PartnerCompanyId.ToLower());
                    GladLogginDB.AddParameter(comm, "PartnerCompanyId", PartnerCompanyId.ToLower());                    
                    GladLogginDB.AddParameter(comm, "LastRecordTime", DateTime.Now);
                    GladLogginDB.AddParameter(comm, "UserEmailLowerCase", UserEmail.Trim().ToLower());

                    GladLogginDB.ExecuteNonQuery(comm);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sets the status and partner company but leaves RegisterId as it was created; the partner
        /// id is stored lower-cased.
        /// </summary>
        public static bool LinkPartnerStatus(string UserEmail, string PartnerCompanyId, string Status)
        {
            try
            {
                using (DbCommand comm = GladLogginDB.CreateDBCmd("UPDATE xaf_PartnerRegister SET Status=@Status, PartnerCompanyId=@PartnerCompanyId, LastRecordTime=@LastRecordTime WHERE UserEmailLowerCase=@UserEmailLowerCase"))
                {
                    comm.CommandType = CommandType.Text;
                    GladLogginDB.AddParameter(comm, "Status", Status);
                    GladLogginDB.AddParameter(comm, "PartnerCompanyId", PartnerCompanyId.ToLower());                    
                    GladLogginDB.AddParameter(comm, "LastRecordTime", DateTime.Now);
                    GladLogginDB.AddParameter(comm, "UserEmailLowerCase", UserEmail.Trim().ToLower());

                    GladLogginDB.ExecuteNonQuery(comm);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Each new row gets a fresh lower-case GUID string as RegisterId, Guid.Empty in string
        /// form as PartnerCompanyId and an empty Company. The two Link methods later overwrite
        /// PartnerCompanyId.
        /// </summary>
        public static bool AddPartnerRegister(string UserEmail, string Status)
        {
            try
            {
                using (DbCommand comm = GladLogginDB.CreateDBCmd("INSERT INTO xaf_PartnerRegister(RegisterId,PartnerCompanyId,UserEmail,UserEmailLowerCase, Company,Status, CreateTime, LastRecordTime) VALUES(@RegisterId,@PartnerCompanyId,@UserEmail,@UserEmailLowerCase, @Company,@Status, @CreateTime, @LastRecordTime)"))
                {
                    comm.CommandType = CommandType.Text;
                    GladLogginDB.AddParameter(comm, "RegisterId", Guid.NewGuid().ToString().ToLower());
                    GladLogginDB.AddParameter(comm, "PartnerCompanyId", Guid.Empty.ToString().ToLower());
                    GladLogginDB.AddParameter(comm, "UserEmail", UserEmail.Trim());
                    // UserEmail keeps the caller's casing, while UserEmailLowerCase is the column
                    // every query here matches on.
                    GladLogginDB.AddParameter(comm, "UserEmailLowerCase", UserEmail.Trim().ToLower());
                    GladLogginDB.AddParameter(comm, "Company", "");
                    GladLogginDB.AddParameter(comm, "Status", Status);
                    GladLogginDB.AddParameter(comm, "CreateTime", DateTime.Now);
                    GladLogginDB.AddParameter(comm, "LastRecordTime", DateTime.Now);

                    GladLogginDB.ExecuteNonQuery(comm);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the first mapped row for the address. It returns null when no row matches, when
        /// mapping drops every row, or when the query throws, and callers cannot tell these cases
        /// apart.
        /// </summary>
        public static PartnerRegisterRecord GetPartnerRegisterRecord(string UserEmail)
        {
            List<PartnerRegisterRecord> recordList=null;
            try
            {
                using (DbCommand comm = CreateDBCmd("SELECT *  FROM xaf_PartnerRegister  where (UserEmailLowerCase=@UserEmailLowerCase)"))
                {
                    AddParameter(comm, "UserEmailLowerCase", UserEmail.ToLower().Trim());

                    DataTable dt = GetData(comm);

                    recordList = GetRecordsFromDataTable(dt);
                    if (recordList == null || recordList.Count == 0)                    
                        return null;

                    return recordList[0];                        
                }
            }
            catch (Exception)
            {                
            }
            return null;
        }

        /// <summary>
        /// Returns null only when dt is null. A row that fails to map is skipped silently, for
        /// example a DBNull in a string column, where the cast throws, so the list can be shorter
        /// than dt.Rows.
        /// </summary>
        public static List<PartnerRegisterRecord> GetRecordsFromDataTable(DataTable dt)
        {
            if (dt == null)
                return null;
            List<PartnerRegisterRecord> recordList = new  List<PartnerRegisterRecord>();

            foreach (DataRow returnRow in dt.Rows)
            {
                try
                {
                    PartnerRegisterRecord partnerRegisterRecord = new PartnerRegisterRecord();
                    partnerRegisterRecord.RegisterId = (string)returnRow["RegisterId"];
                    partnerRegisterRecord.PartnerCompanyId = (string)returnRow["PartnerCompanyId"];
                    partnerRegisterRecord.UserEmail = (string)returnRow["UserEmail"];
                    partnerRegisterRecord.Company = (string)returnRow["Company"];
                    partnerRegisterRecord.Status = (string)returnRow["Status"];
                    partnerRegisterRecord.Status = (string)returnRow["Status"];

                    // ToUniversalTime treats a DateTime of Unspecified kind as local time before
                    // converting, so the stored times are assumed to be server-local.
                    partnerRegisterRecord.CreateTime = ((DateTime)returnRow["CreateTime"]).ToUniversalTime().ToString("u");
                    partnerRegisterRecord.LastRecordTime = ((DateTime)returnRow["LastRecordTime"]).ToUniversalTime().ToString("u");

                    recordList.Add(partnerRegisterRecord);
                }
                catch (Exception)
                {
                }
            }             
            return recordList;                
        }
    }
}
