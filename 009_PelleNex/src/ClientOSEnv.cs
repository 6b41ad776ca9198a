/*
 * A static facade that most members use to forward calls to one OSEnvInterface implementation held
 * in mOSEnv. SetOSEnvImpl must be called before any forwarding member, because until then mOSEnv
 * is null. Session values such as SessionUserId, AccessPoint, SessionToken and InstanceId come
 * from ClientCtrl instead. DeviceTaskScheduler and ClientUI are plain auto-properties that callers
 * set. The database getters hand back the CSDatabaseInterface for each store, including the
 * per-task one that BackupSyncSubTaskTable's constructor asks for.
 */
using System;
using user;
using System.IO;

namespace PelleNex
{
    public class ClientOSEnv
    {
        /// <summary>
        /// Shared by every static member, so replacing it changes the target of all later forwarded
        /// calls.
        /// </summary>
        private static OSEnvInterface mOSEnv;

        /// <summary>
        /// Takes the given implementation with no check and overwrites any earlier one.
        /// </summary>
        public static void SetOSEnvImpl(OSEnvInterface oi)
        {
            mOSEnv = oi;
        }
        public static OSEnvInterface OSEnv
        {
            get { return mOSEnv; }
        }

        public static bool DotNetOnlyClient
        {
            get { return mOSEnv.DotNetOnlyClient; }
        }
        public static EnvOSType ClientEnvType
        {
            get { return mOSEnv.ClientEnvType; }
        }
        public static String ClientVersion
        {
            get { return mOSEnv.ClientVersion; }
        }
        public static String ProfilePathRoot
        {
            get { return mOSEnv.ProfilePathRoot; }
        }
        public static String ProfileUserPathRoot
        {
            get
            {
                String UserPath = ProfilePathRoot + LocalOSFileSys.PathSeperator + ClientCtrl.SessionUserName.Replace( "\\","_").Replace("/","_");
                try
                {
                    if (!System.IO.Directory.Exists(UserPath))
                    {
                        System.IO.Directory.CreateDirectory(UserPath);
                    }
                }
                catch (Exception)
                { 
                }
                return UserPath;
                
            }
        }


        public static String BtnColor
        {
            get { return mOSEnv.BtnColor; }
        }



        public static String IconColor
        {
            get { return mOSEnv.IconColor; }
        }

        /// <summary>
        /// Chooses a label by ClientEnvType and appends the trimmed host name. For example, a mac
        /// host " box1 " gives "Mac Client,box1".
        /// </summary>
        public static String XClientString
        {
            get
            {
                String HostInfo = (HostName == null) ? "" : HostName.Trim();
                if (ClientEnvType == EnvOSType.mac)
                {
                    return "Mac Client,"+HostInfo;
                }
                else if (ClientEnvType == EnvOSType.winsvragent)
                {
                    return "Server Agent,"+HostInfo;
                }
                else
                {
                    return "Windows Client,"+HostName.Trim();
                }
            }
        }
        /// <summary>
        /// Not backed by mOSEnv. It stays null until a caller sets it.
        /// </summary>
        public static ITaskSchedulerInterface DeviceTaskScheduler
        {
            get;
            set;
        }

        /// <summary>
        /// Protect and Unprotect only pass bytes to the implementation, so data protected here
        /// should be unprotected through the same implementation.
        /// </summary>
        public static byte[] Protect(byte[] data)
        {
            return mOSEnv.Protect(data);
        }
        public static byte[] Unprotect(byte[] data)
        {
            return mOSEnv.Unprotect(data);
        }

        /// <summary>
        /// Like DeviceTaskScheduler, a settable auto-property that does not go through mOSEnv.
        /// </summary>
        public static IClientUIInterface ClientUI
        {
            get;
            set;

        }
         
        /// <summary>
        /// Each database getter asks the implementation on every call. Whether it returns a new or
        /// shared object depends on that implementation.
        /// </summary>
        public static CSDatabaseInterface GetNamedValueDB()
        {
            return mOSEnv.GetNamedValueDB();
        }
        public static CSDatabaseInterface GetFileLockDB()
        {
            return mOSEnv.GetFileLockDB();
        }
        public static CSDatabaseInterface GetFileSysDB(int PartNo)
        {
            return mOSEnv.GetFileSysDB(PartNo);
        }
        public static CSDatabaseInterface GetSchedulerDB()
        {
            return mOSEnv.GetSchedulerDB();
        }
        public static CSDatabaseInterface GetSubTaskDB(String TaskId)
        {
            return mOSEnv.GetSubTaskDB(TaskId);
        }
        public static CSDatabaseInterface GetTaskProcessAuditDB(String TaskId)
        {
            return mOSEnv.GetTaskProcessAuditDB(TaskId);
        }
        /// <summary>
        /// BackupSyncSubTaskTable's constructor calls this to find the database that holds its
        /// table.
        /// </summary>
        public static CSDatabaseInterface GetBackupSyncSubTaskDB(String TaskId)
        {
            return mOSEnv.GetBackupSyncSubTaskDB(TaskId);
        }
        public static CSDatabaseInterface GetRecentFilesDB()
        {
            return mOSEnv.GetRecentFilesDB();
        }
        public static CSDatabaseInterface GetSettingsDB()
        {
            return mOSEnv.GetSettingsDB();  
        }
        public static CSDatabaseInterface GetAuditTraceDB()
        {
            return mOSEnv.GetAuditTraceDB();
        }
        public static CSDatabaseInterface GetUserSettingsDB()
        {
            return mOSEnv.GetUserSettingsDB();
        }


        public static String SessionUserId
        {
            get
            {
                return ClientCtrl.SessionUserId;
            }
        }


        public static String AccessPoint
        {
            get
            {
                return ClientCtrl.AccessPoint;
            }
        }

        public static String SessionToken
        {
            get { return ClientCtrl.SessionToken; }
        }

        public static String InstanceId
        {
            get { return ClientCtrl.InstanceId; }
        }

        /// <summary>
        /// Calls Dns.GetHostName on every read, with no caching.
        /// </summary>
        public static String HostName
        {
            get { return System.Net.Dns.GetHostName(); }
        }

        public static void AddSTAWorkItem(AsyncWorkItem WItem)
        {
            mOSEnv.AddSTAWorkItem(WItem);
        }

        public static GSettingRecord GetSettingRecordFromReg(String SettingName)
        {
            return mOSEnv.GetSettingRecordFromReg(SettingName);
        }

        public static void OnScheduleTaskChanged()
        {
            mOSEnv.OnScheduleTaskChanged();
        }

        /// <summary>
        /// The ref counters are passed through for the implementation to fill, along with its bool
        /// result.
        /// </summary>
        public static bool GetRunningTaskInfo(String TaskId, ref int TotalSub, ref int Running, ref int Failed, ref int Processed,
            ref int Verify)
        {
            return mOSEnv.GetRunningTaskInfo(TaskId, ref TotalSub, ref Running, ref Failed, ref Processed,
                ref Verify);
        }
        /// <summary>
        /// Same pattern as GetRunningTaskInfo, with extra ref outputs for sizes and speed.
        /// </summary>
        public static bool GetSTaskInfoEx1(String TaskId, ref int TotalSub, ref int Running, ref int Failed, ref int Processed,
            ref int Verify, ref Int64 TotalSize, ref Int64 Processing, ref int Speed)
        {
            return mOSEnv.GetSTaskInfoEx1(TaskId, ref TotalSub, ref Running, ref Failed, ref Processed,
                ref Verify, ref TotalSize, ref Processing, ref Speed);
        }

        public static String GetAgentString()
        {
            return mOSEnv.GetAgentString();
        }

        public static String GetColor(byte a)  // name is freezing
        {
            return mOSEnv.GetColor(a);
        }

        public static void SetCounter(UInt32 Index, UInt32 Value)
        {
            mOSEnv.SetCounter(Index, Value);
        }
        public static UInt32 GetCounter(UInt32 Index)
        {
            return mOSEnv.GetCounter(Index);
        }

        public static UInt32 GetTraceLevel()
        {
            return mOSEnv.GetTraceLevel();
        }
        public static String GetStreamHash(Stream s,Int64 TotalSize)
        {
            return mOSEnv.GetStreamHash(s,TotalSize);
        }

        public static DirResult LocalListDir(String Path, String filter)
        {
            return mOSEnv.LocalListDir(Path, filter);
        }


        public static bool OnLoginDone(LoginResult lr)
        {
            return mOSEnv.OnLoginDone(lr);
        }

        public static void HandleCloudProxyCmd(String CmdId,String Cmd, String Para)
        {
            mOSEnv.HandleCloudProxyCmd(CmdId, Cmd, Para);
        }


        /// <summary>
        /// The two out values come straight from the implementation for the given handle id.
        /// </summary>
        public static void GetTimeMarkerFromHandleId(Int64 handleid, out Int64 MarkTime, out long MarkTimeUnix)
        {
            mOSEnv.GetTimeMarkerFromHandleId(handleid, out MarkTime,out MarkTimeUnix);
        }
    }
}
