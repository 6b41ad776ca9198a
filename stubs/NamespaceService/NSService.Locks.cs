// Namespace service stand-in: distributed file locks (client core 009 NamespaceAPIBase/010 FileLockMgr, 029
// WcfClientLibStorage lockfile/whohaslock/unlockfile), kept in the user library's lock table (xaf_Locks) per tenant.
// A lock not refreshed for a minute is stale (GladDBLock.IsLockStaled) unless it was taken as permanent (x-glad-perm).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.ServiceModel;
using System.ServiceModel.Web;
using Newtonsoft.Json;
using user;

namespace NamespaceService
{
    public partial class NSService
    {
        const string FileLockTag = "file_lock";

        /// <summary>
        /// One file lock. Value holds, one a line: host id, host name, user e-mail, time taken, user id, "perm" or
        /// "lock", the path as the holder named it.
        /// </summary>
        class NSLock
        {
            public string[] Fields;
            public GladDBLock Row;

            public string HostId { get { return Fields[0]; } }
            public string UserId { get { return Fields[4]; } }
            public bool Perm { get { return Fields[5] == "perm"; } }
            public bool Alive { get { return Perm || !Row.IsLockStaled; } }
            public string Holder { get { return Fields[2] + " (" + Fields[1] + ")"; } }
        }

        /// <summary>
        /// The lock table's key of a path: the storage it resolves to and the path in it, so that users who reach one
        /// storage (a team folder) by different namespace paths share its locks.
        /// </summary>
        static string LockObjectId(SingleUser su, string path, Result ret)
        {
            NSTarget t = Resolve(su, path, ret);
            if (t == null)
                return null;
            VelteZoDescriptor d = new VelteZoDescriptor();
            d.fromXml(t.Client.x_glad_storeconfig);
            string key = (d.Endpoint + "|" + d.AccessPoint + "|" + d.Bucket + "|" + d.Folder + "|" + t.Path).ToLower();
            return key.Length > 400 ? AccessTicket.GetSha1Hash(key) : key;
        }

        static NSLock ReadLock(DataRow dr)
        {
            NSLock l = new NSLock();
            l.Row = GladDBLockMgr.GetDBLockRow(dr);
            l.Fields = (dr["Value"] as string ?? "").Split('\n');
            if (l.Fields.Length < 7)
                Array.Resize(ref l.Fields, 7);
            for (int i = 0; i < l.Fields.Length; i++)
                l.Fields[i] = l.Fields[i] ?? "";
            return l;
        }

        static List<NSLock> ReadLocks(Guid DomainId, string ObjectId)
        {
            string sql = "SELECT * FROM xaf_Locks WHERE OwnerGuid=@OwnerGuid AND Tag=@Tag" + (ObjectId == null ? "" : " AND ObjectId=@ObjectId");
            List<NSLock> ret = new List<NSLock>();
            using (DbCommand cmd = GladLogginDB.CreateDBCmd(sql))
            {
                GladLogginDB.AddParameter(cmd, "OwnerGuid", DomainId);
                GladLogginDB.AddParameter(cmd, "Tag", FileLockTag);
                if (ObjectId != null)
                    GladLogginDB.AddParameter(cmd, "ObjectId", ObjectId);
                DataTable dt = GladLogginDB.GetData(cmd);
                if (dt != null)
                    foreach (DataRow dr in dt.Rows)
                        ret.Add(ReadLock(dr));
            }
            return ret;
        }

        static void DeleteLock(Guid LockId)
        {
            using (DbCommand cmd = GladLogginDB.CreateDBCmd("DELETE FROM xaf_Locks WHERE LockId=@LockId"))
            {
                GladLogginDB.AddParameter(cmd, "LockId", LockId);
                GladLogginDB.ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// Takes the lock of the path for the host, or renews it when the host holds it already. Fails with
        /// FILE_LOCKED (the holder in Context) while another host holds it.
        /// </summary>
        static Result TakeLock(SingleUser su, string path, string HostId, string HostName, string Email, bool perm)
        {
            Result ret = new Result();
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(HostId))
                return Fail(ret, FAILED_REASON.INFO_NULL.ToString());
            string oid = LockObjectId(su, path, ret);
            if (oid == null)
                return ret;
            string value = HostId + "\n" + HostName + "\n" + Email + "\n" + DateTime.UtcNow.ToString("u") + "\n" + su.UserGuid +
                "\n" + (perm ? "perm" : "lock") + "\n" + path;

            foreach (NSLock l in ReadLocks(su.DomainId, oid))
            {
                if (!l.Alive)
                {
                    DeleteLock(l.Row.LockId);
                    continue;
                }
                if (string.Compare(l.HostId, HostId, true) != 0)
                {
                    ret.Reason = FAILED_REASON.FILE_LOCKED.ToString();
                    ret.Context = l.Holder;
                    return ret;
                }
                using (DbCommand cmd = GladLogginDB.CreateDBCmd("UPDATE xaf_Locks SET Value=@Value, LastAccessTime=@LastAccessTime WHERE LockId=@LockId"))
                {
                    GladLogginDB.AddParameter(cmd, "Value", value);
                    GladLogginDB.AddParameter(cmd, "LastAccessTime", DateTime.Now);
                    GladLogginDB.AddParameter(cmd, "LockId", l.Row.LockId);
                    GladLogginDB.ExecuteNonQuery(cmd);
                }
                ret.Success = true;
                ret.Context = l.Row.LockId.ToString();
                return ret;
            }

            Guid id = GladDBLockMgr.AddOrUpdateLockEntry(su.DomainId, oid, value, FileLockTag);
            if (id == Guid.Empty)
                return Fail(ret, FAILED_REASON.distributed_lock_failed.ToString());
            ret.Success = true;
            ret.Context = id.ToString();
            return ret;
        }

        /// <summary>
        /// Releases the path's lock held by the host (or, with no host given, by the user).
        /// </summary>
        static Result ReleaseLock(SingleUser su, string path, string HostId, string UserId)
        {
            Result ret = new Result();
            if (string.IsNullOrEmpty(path))
                return Fail(ret, FAILED_REASON.INFO_NULL.ToString());
            string oid = LockObjectId(su, path, ret);
            if (oid == null)
                return ret;
            foreach (NSLock l in ReadLocks(su.DomainId, oid))
            {
                bool mine = !string.IsNullOrEmpty(HostId) ? string.Compare(l.HostId, HostId, true) == 0
                    : string.Compare(l.UserId, string.IsNullOrEmpty(UserId) ? su.UserGuid.ToString() : UserId, true) == 0;
                if (l.Alive && !mine)
                {
                    ret.Reason = FAILED_REASON.FILE_LOCKED.ToString();
                    ret.Context = l.Holder;
                    return ret;
                }
                DeleteLock(l.Row.LockId);
            }
            ret.Success = true;
            return ret;
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "xmllockfileex", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public Result XMLDistributedLockFileEx(string Path, string HostId, string HostName)
        {
            Result ret = new Result();
            SingleUser su = CallerUser(ret);
            if (su == null)
                return ret;
            return TakeLock(su, Path, HostId, HostName, su.Email, Hdr("x-glad-perm") == "1");
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "xmlunlockfileex", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public Result XMLDistributedUnLockFileEx(string Path, string HostId)
        {
            Result ret = new Result();
            SingleUser su = CallerUser(ret);
            if (su == null)
                return ret;
            if (string.IsNullOrEmpty(HostId))
                return Fail(ret, FAILED_REASON.INFO_NULL.ToString());
            return ReleaseLock(su, Path, HostId, null);
        }

        /// <summary>
        /// The live locks of the caller's tenant, as the client's lock list reads them: Name "host:path", Value the
        /// lock's lines with "ownedlock" in the sixth when the caller holds it.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "xagetdistributedlocks", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public Result XAGetDistributedLocks()
        {
            Result ret = new Result();
            SingleUser su = CallerUser(ret);
            if (su == null)
                return ret;
            List<NamedValue> list = new List<NamedValue>();
            foreach (NSLock l in ReadLocks(su.DomainId, null))
            {
                if (!l.Alive)
                    continue;
                NamedValue nv = new NamedValue();
                nv.Name = l.HostId + ":" + l.Fields[6];
                string[] f = (string[])l.Fields.Clone();
                f[5] = string.Compare(l.UserId, su.UserGuid.ToString(), true) == 0 ? "ownedlock" : "lock";
                nv.Value = string.Join("\n", f);
                list.Add(nv);
            }
            ret.Context = JsonConvert.SerializeObject(list);
            ret.Success = true;
            return ret;
        }

        /// <summary>
        /// Who holds the path's lock: Reason names the holder when another host than HostId holds it, and is empty
        /// when nobody (or HostId itself) does.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "whohaslock", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public Result WhoHasLockFile(string Path, string HostId)
        {
            Result ret = new Result();
            SingleUser su = CallerUser(ret);
            if (su == null)
                return ret;
            string oid = LockObjectId(su, Path, ret);
            if (oid == null)
                return ret;
            ret.Reason = "";
            foreach (NSLock l in ReadLocks(su.DomainId, oid))
            {
                if (l.Alive && string.Compare(l.HostId, HostId ?? "", true) != 0)
                {
                    ret.Reason = l.Holder;
                    ret.Context = l.UserId;
                }
            }
            ret.Success = true;
            return ret;
        }

        /// <summary>
        /// WcfClientLibStorage's lock of a path for a user (UserId, its host), permanent until unlocked.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "lockfile", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public Result LockFile(string Path, string FullName, string Email, string UserId)
        {
            Result ret = new Result();
            SingleUser su = CallerUser(ret);
            if (su == null)
                return ret;
            string host = string.IsNullOrEmpty(UserId) ? su.UserGuid.ToString() : UserId;
            return TakeLock(su, Path, host, FullName, string.IsNullOrEmpty(Email) ? su.Email : Email, true);
        }

        /// <summary>
        /// Unlocks for the client core (its host in x-glad-hostid) or for WcfClientLibStorage (UserId).
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "unlockfile", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public Result UnLockFile(string Path, string UserId)
        {
            Result ret = new Result();
            SingleUser su = CallerUser(ret);
            if (su == null)
                return ret;
            string host = Hdr("x-glad-hostid");
            if (string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(UserId))
                host = UserId;
            return ReleaseLock(su, Path, host, UserId);
        }
    }
}
