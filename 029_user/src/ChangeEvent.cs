/*
 * Records one file-system change for either a team or a single user and writes it to the file
 * change log. A caller builds the event with one of the two constructors, may overwrite the
 * operation type with SetLastOpType while the event is pending, and then calls one SendEvent
 * overload. Key gives a string that combines the owner identity with the path.
 */
using System.Diagnostics;

namespace user
{
    public class ChangeEvent
    {        
        string m_FullPath;
        FileSysOperationType m_LastOpType;
        /// <summary>
        /// Left null unless a caller sets it; both SendEvent overloads turn null into an empty
        /// string before it is logged as the description.
        /// </summary>
        public string m_Note = null;
        GladTeam m_Team = null;
        SingleUser m_User = null;

        /// <summary>
        /// Team form: only m_Team is set, so Key and SendEvent take the team branch.
        /// </summary>
        public ChangeEvent(GladTeam gt,string Path, FileSysOperationType OpType)
        {
            m_Team = gt;
            m_FullPath = Path;
            m_LastOpType= OpType;
        }

        /// <summary>
        /// User form: only m_User is set, so Key uses the user GUID and SendEvent takes the user
        /// branch.
        /// </summary>
        public ChangeEvent(SingleUser su, string Path, FileSysOperationType OpType)
        {
            m_User = su;
            m_FullPath = Path;
            m_LastOpType = OpType;
        }

        /// <summary>
        /// The user GUID is preferred when a user is present; otherwise the team DomainId is used.
        /// For example, owner id X and path /docs/a.txt give "X_/docs/a.txt".
        /// </summary>
        public string Key
        {
            get
            {
                if(m_User != null)
                    return m_User.UserGuid.ToString() + "_" + m_FullPath;

                return m_Team.DomainId.ToString() + "_" + m_FullPath;
            }
        }

        /// <summary>
        /// Replaces the stored operation, so a later SendEvent logs only the most recent type
        /// given.
        /// </summary>
        public void SetLastOpType(FileSysOperationType op)
        {
            m_LastOpType = op;
        }

        public void SendEvent()
        {
            if (m_Note == null)
                m_Note = "";

            if (m_Team != null)
            {
                Trace.WriteLine("[FileChangeWatcher]SendEvent:" + m_Team.Email + "," + m_FullPath + "," + m_LastOpType);

                // Going by the parameter order of GladFileMgr.AddChangeLogEntry, the fixed strings
                // fill the user-name, client-IP and host slots. The team admin id is used as both
                // the acting and the resolved user, and the path as both file names.
                GladDBFileChangeLog.AddChangeLogEntry(m_Team.DomainId.ToString(), "Change Monitor", m_Team.AdminId.ToString(), m_LastOpType.ToString(),
                    m_FullPath, m_Team.AdminId.ToString(), m_FullPath, m_Note, "0.0.0.0", "cloud change monitor");
            }
            else
                if (m_User != null)
                {
                    Trace.WriteLine("[FileChangeWatcher]SendEvent-user:" + m_User.Email + "," + m_FullPath + "," + m_LastOpType);

                    GladDBFileChangeLog.AddChangeLogEntry(m_User.DomainId.ToString(), "Change Monitor", m_User.UserGuid.ToString(),
                        m_LastOpType.ToString(), m_FullPath, m_User.UserGuid.ToString(), m_FullPath, m_Note, "0.0.0.0",
                        "cloud change monitor");
                }
        }

        /// <summary>
        /// Writes the same entries as SendEvent(), but passes the caller's connection and
        /// transaction so the log write can belong to the caller's transaction.
        /// </summary>
        public void SendEvent(GladDataBaseConnection dbConn, System.Data.Common.DbTransaction DbT)
        {
            if (m_Note == null)
                m_Note = "";

            if (m_Team != null)
            {
                Trace.WriteLine("[FileChangeWatcher]SendEvent:" + m_Team.Email + "," + m_FullPath + "," + m_LastOpType);
                GladDBFileChangeLog.AddChangeLogEntry(dbConn, DbT, m_Team.DomainId.ToString(), "Change Monitor", m_Team.AdminId.ToString(), m_LastOpType.ToString(),
                    m_FullPath, m_Team.AdminId.ToString(), m_FullPath, m_Note, "0.0.0.0", "cloud change monitor");
            }
            else
                if (m_User != null)
                {
                    Trace.WriteLine("[FileChangeWatcher]SendEvent-user:" + m_User.Email + "," + m_FullPath + "," + m_LastOpType);

                    GladDBFileChangeLog.AddChangeLogEntry(dbConn, DbT, m_User.DomainId.ToString(), "Change Monitor", m_User.UserGuid.ToString(),
                        m_LastOpType.ToString(), m_FullPath, m_User.UserGuid.ToString(), m_FullPath, m_Note, "0.0.0.0",
                        "cloud change monitor");
                }

        }
    }
}
