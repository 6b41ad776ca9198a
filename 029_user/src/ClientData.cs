/*
 * Models remote devices and talks to them through a WCF client that targets the local namespace
 * server with the device token. Every device request goes through GladDevice.DeviceCmd, which
 * turns null replies and exceptions into a result carrying a Reason. The helper methods then split
 * the returned text on newlines and tabs into GladAgentTask, GladSyncItem or FileNode objects.
 * Connect repeats a version probe with pauses and logs one connect entry on the first failure.
 * GladDeviceManager fetches a user's device lists with an identity ticket and removes a device row
 * along with its stored token.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Data.Sql;
using System.Web.Security;
using System.Data.SqlClient;
using user;
using System.Diagnostics;

namespace user
{
    /// <summary>
    /// Data-contract view of one device; m_Token has no DataMember attribute, so it is not
    /// serialized and serves only as the request token in DeviceCmd.
    /// </summary>
    [DataContract(Namespace = "")]
    public class GladDevice
    {
        string m_InstanceId = "";
        string m_Token = "";

        string m_Name = "";
        string m_Status = "";
        string m_SyncStatus = "";
        /// <summary>
        /// Kept until SetDeviceVer or GetDeviceVer replaces it from a version string.
        /// </summary>
        string m_Type = "Unknown";
        int m_CommandInterface = 1;
        string m_UserName = "";
        string m_SoftwareVersion = "";

        [DataMember(Order = 0)]
        public string InstanceId
        {
            get { return m_InstanceId; }
            set { m_InstanceId = value; }
        }

        [DataMember(Order = 1)]
        public string InstanceName
        {
            get { return m_Name; }
            set { m_Name = value; }
        }

        [DataMember(Order = 2)]
        public string UserName
        {
            get { return m_UserName; }
            set { m_UserName = value; }
        }

        [DataMember(Order = 3)]
        public string Status
        {
            get { return m_Status; }
            set { m_Status = value; }
        }

        [DataMember(Order = 4)]
        public string SyncStatus
        {
            get { return m_SyncStatus; }
            set { m_SyncStatus = value; }
        }

        [DataMember(Order = 5)]
        public string Type
        {
            get { return m_Type; }
            set { m_Type = value; }
        }

        [DataMember(Order = 6)]
        public int CommandInterface
        {
            get { return m_CommandInterface; }
            set { m_CommandInterface = value; }
        }

        [DataMember(Order = 6)]
        public string SoftwareVersion
        {
            get { return m_SoftwareVersion; }
            set { m_SoftwareVersion = value; }
        }

        public GladDevice(string InstanceId,string Token)
        {
            m_InstanceId = InstanceId;
            m_Token = Token;
        }

        /// <summary>
        /// Returns null when the command fails, and a possibly empty list otherwise. Lines that
        /// yield no TaskId, such as blank lines or lines with fewer than eight tab fields, are
        /// dropped.
        /// </summary>
        public List<GladAgentTask> GetTasks()
        {
            NodeResponseResult r = DeviceCmd("GetTaskList", "GetTaskList");

            if (r == null)
                return null;

            if (r.Success == false)
                return null;

            List<GladAgentTask> l = new List<GladAgentTask>();

            string[] lines = r.CmdResult.Split('\n');

            foreach (string line in lines)
            {
                GladAgentTask nt = new GladAgentTask(line);
                if (String.IsNullOrEmpty(nt.TaskId))
                {
                    continue;
                }
                l.Add(nt);
            }

            return l;
        }

        public List<GladSyncItem> GetNonSyncedItems(string LocalName, string States , string Count)
        {
            // The three arguments travel as one semicolon-joined parameter; for example, LocalName
            // "Docs", States "S" and Count "50" become "Docs;S;50".
            NodeResponseResult r = DeviceCmd("GETNONSYNCEDITEMS", LocalName + ";" + States + ";" + Count);

            if (r == null)
                return null;

            if (r.Success == false)
                return null;

            List<GladSyncItem> l = new List<GladSyncItem>();

            string[] lines = r.CmdResult.Split('\n');

            // Unlike GetTasks, no line is filtered: a blank or short line still adds an item whose
            // fields keep their defaults, such as a null ItemUri.
            foreach (string line in lines)
            {
                GladSyncItem nt = new GladSyncItem(line);
                l.Add(nt);
            }

            return l;
        }

        
        /// <summary>
        /// Parses a semicolon-separated string of type, command interface and an optional software
        /// version. For example, "Desktop;2;5.1" sets Type Desktop, CommandInterface 2 and
        /// SoftwareVersion 5.1. Input with fewer than two parts changes nothing.
        /// </summary>
        public void SetDeviceVer(string Ver)
        {
            if (String.IsNullOrEmpty(Ver))
                return;

            string[] pars = Ver.Split(new char[] { ';' });

            if (pars.Length < 2)
                return;

            m_Type = pars[0];
            // If the second part is not an integer, TryParse still writes its out value, leaving
            // CommandInterface at 0.
            Int32.TryParse(pars[1], out m_CommandInterface);

            if (pars.Length >= 3)
                m_SoftwareVersion = pars[2];
        }

        /// <summary>
        /// Refreshes SyncStatus, Type and CommandInterface from a GetVersion reply whose first two
        /// lines hold the type and the interface. SoftwareVersion is not touched here. Any
        /// exception is swallowed, leaving whatever fields were already assigned.
        /// </summary>
        public void GetDeviceVer()
        {
            try
            {
                NodeResponseResult r= DeviceCmd("GetVersion", "GetVersion");

                if (r.Success == false)
                    return;

                // Set before the line-count check, so it is updated even when the reply is too
                // short to give the type and interface.
                this.SyncStatus = r.SyncStatus;

                string[] pars = r.CmdResult.Split(new char[] { '\n' });

                if (pars.Length < 2)
                    return;

                m_Type = pars[0];
                Int32.TryParse(pars[1], out m_CommandInterface);
            }
            catch (Exception fe)
            {

            }
        }

        /// <summary>
        /// Probes the device with up to n GetVersion calls and returns true on the first success.
        /// An n of zero or less returns false without contacting the device.
        /// </summary>
        public bool Connect(int n)
        {
            // Ensures the DeviceConnect log entry is written at most once per call, on the first
            // failed probe.
            bool AddLog = true;

            try
            {
                for (int i = 0; i < n; i++)
                {
                    NodeResponseResult r = DeviceCmd("GetVersion", "");

                    if (r == null || r.Success == false)
                    {
                        if (AddLog == true)
                        {
                            // The device record supplies the domain, email and user for the log
                            // entry; if the record is missing, the method gives up at once instead
                            // of retrying.
                            GladDBDeviceNode node = GladDBDevices.GetDevice(InstanceId);

                            if (node == null)
                                return false;

                            AddLog = false;
                            GladDBFileChangeLog.AddChangeLogEntry(node.DomainId.ToString(), node.UserEmail, node.UserId.ToString(), FileSysOperationType.DeviceConnect.ToString(),
                                InstanceId, node.UserId.ToString(), InstanceId.ToString(), "", "web", "web_connect");
                        }

                        // Each failed attempt, including the last, waits two seconds, so three
                        // failures with n = 3 take about six seconds before returning false.
                        System.Threading.Thread.Sleep(2000);
                    }
                    else
                        return true;
                }
            }
            catch (Exception cer)
            {

            }

            return false;
        }

        /// <summary>
        /// A TryConnectCount of 0 sends the command directly. Any other value first runs Connect
        /// with that count and, on success, sends the command as a separate request.
        /// </summary>
        public NodeResponseResult DeviceCmd(string Cmd, string Para, int TryConnectCount)
        {
            NodeResponseResult r = new NodeResponseResult();

            if (TryConnectCount != 0)
            {
                if (Connect(TryConnectCount) == false)
                {
                    r.Reason = "Failed to contact device";
                    return r;
                }
            }

            return DeviceCmd(Cmd, Para);
        }

        /// <summary>
        /// Creates a fresh client per call, aimed at the local namespace server and carrying this
        /// device's token. The shown paths always return a result object: a null reply becomes
        /// "Network Failure", and an exception's message becomes the Reason.
        /// </summary>
        public NodeResponseResult DeviceCmd(string Cmd, string Para)
        {
            VelteZo.WcfClientLibStorage cc = new VelteZo.WcfClientLibStorage();

            cc.UserEndPoint = LoadBalancer.LocalNamespaceServer;
            cc.x_glad_token = m_Token;

            try
            {
                NodeResponseResult nr = cc.User_DeviceCmd(m_InstanceId, Cmd, Para);

                if (nr == null)
                {
                    nr = new NodeResponseResult();
                    nr.Reason = "Network Failure";
                }

                return nr;
            }
            catch (System.Exception CmdException)
            {
                NodeResponseResult nr = new NodeResponseResult();
                nr.Reason = CmdException.Message;
                return nr;
            }
        }

        public NodeResponseResult ForceRefreshDir(string Path)
        {
            return DeviceCmd("ForceRefreshDir", Path);
        }

        public NodeResponseResult AttachFolder(string name, string Path)
        {
            // The name and path are joined with a newline into one parameter.
            return DeviceCmd("AttachFolder", name + "\n" + Path);
        }

        public NodeResponseResult DetachLocalFolder(string name)
        {
            return DeviceCmd("DetachLocalFolder", name);
        }

        /// <summary>
        /// Parses a ListLocalDir reply in which each line holds a key and an original key separated
        /// by a tab. Lines with fewer than two fields, such as a trailing blank line, are skipped.
        /// </summary>
        public DirResult ListLocalDir(string Path)
        {
            DirResult dr=new DirResult();

            NodeResponseResult r = DeviceCmd("ListLocalDir", Path);

            if (r == null)
            {
                dr.Success = false;
                dr.Reason = "Result is NULL";
                return dr;
            }

            // A failed or empty reply copies the remote Reason and does not create Contents.
            if (r.Success == false ||  r.CmdResult == null)
            {
                dr.Reason = r.Reason;
                return dr;
            }

            dr.Success = true;
            dr.Contents = new List<FileNode>();

            string[] lines = r.CmdResult.Split(new char[] { '\n' });

            foreach (string line in lines)
            {
                string[] pars = line.Split(new char[] { '\t' });

                if (pars.Length < 2)
                {
                    continue;
                }

                FileNode fr = new FileNode();

                fr.Key = pars[0];
                fr.OrigKey = pars[1];

                dr.Contents.Add(fr);
            }

            return dr;
        }
    }

    /// <summary>
    /// Result wrapper returned by the device-list service calls; DevicesList is the only serialized
    /// member it adds.
    /// </summary>
    [DataContract(Namespace = "")]
    public class GladDeviceListResult :Result
    {
        List<GladDevice> devicelist;
        [DataMember(Order = 0)]
        public List<GladDevice> DevicesList
        {
            get { return devicelist; }
            set { devicelist = value; }
        }
    }

    /// <summary>
    /// Parses one tab-separated task line of at least eight fields: id, name, description, status,
    /// then the total, pending, failed and running counts. An optional ninth field holds the start
    /// time.
    /// </summary>
    public class GladAgentTask
    {
        string m_TaskId;
        string m_TaskDesc;
        string m_TaskName;
        string m_TaskStatus;
        string m_TaskStartTime = "*";

        /// <summary>
        /// The display properties below are not set by the constructor; they stay null until a
        /// caller fills them.
        /// </summary>
        public string SyncStatusIcon
        {
            get;
            set;
        }

        public string SyncStatusColor
        {
            get;
            set;
        }

        public string SyncStatusString
        {
            get;
            set;
        }

        public string SyncProgressBarDisplay
        {
            get;
            set;
        }

        public string SyncProgressBarType
        {
            get;
            set;
        }

        public string SyncProgressPercent
        {
            get;
            set;
        }

        public string ResumeDisplay
        {
            get;
            set;
        }

        public string PauseDisplay
        {
            get;
            set;
        }

        public string StartDisplay
        {
            get;
            set;
        }
        
        /// <summary>
        /// -1 remains only when the line had fewer than eight fields; a present field that fails to
        /// parse becomes 0 through TryParse.
        /// </summary>
        int m_TotalTaskCount=-1;
        int m_PendingTaskCount=-1;
        int m_FailedTaskCount=-1;
        int m_RunningTaskCount=-1;

        public GladAgentTask(string t)
        {
            string[] pars = t.Split(new Char[] { '\t' });

            // Too short a line leaves every field at its default, including a null TaskId, which
            // GetTasks uses to drop the line.
            if (pars.Length < 8)
                return;

            m_TaskId = pars[0];
            m_TaskName=pars[1];
            m_TaskDesc = pars[2];
            m_TaskStatus = pars[3];
            Int32.TryParse(pars[4], out m_TotalTaskCount);
            Int32.TryParse(pars[5], out m_PendingTaskCount);
            Int32.TryParse(pars[6], out m_FailedTaskCount);
            Int32.TryParse(pars[7], out m_RunningTaskCount);

            // The start time stays "*" unless a ninth field is present.
            if (pars.Length >= 9)
                m_TaskStartTime = pars[8];
        }

        public string TaskId
        {
            get { return m_TaskId; }
            set { m_TaskId = value; }
        }

        public string TaskDesc
        {
            get { return m_TaskDesc; }
            set { m_TaskDesc = value; }
        }

        public string TaskName
        {
            get { return m_TaskName; }
            set { m_TaskName = value; }
        }

        public string TaskStatus
        {
            get { return m_TaskStatus; }
            set { m_TaskStatus = value; }
        }

        public string TaskStartTime
        {
            get { return m_TaskStartTime; }
            set { m_TaskStartTime = value; }
        }

        public int TotalTaskCount
        {
            get { return m_TotalTaskCount; }
            set { m_TotalTaskCount = value; }
        }

        public int PendingTaskCount
        {
            get { return m_PendingTaskCount; }
            set { m_PendingTaskCount = value; }
        }

        public int FailedTaskCount
        {
            get { return m_FailedTaskCount; }
            set { m_FailedTaskCount = value; }
        }

        public int RunningTaskCount
        {
            get { return m_RunningTaskCount; }
            set { m_RunningTaskCount = value; }
        }
    }

    /// <summary>
    /// Parses one tab-separated sync-item line: URI, state, local size, local create and update
    /// times, then cloud size and cloud create and update times.
    /// </summary>
    public class GladSyncItem
    {
        string m_ItemUri;
        int m_State=0;
        long m_LocalSize = 0;
        DateTime m_LocalCreateTime;
        DateTime m_LocalUpdateTime;
        long m_CloudSize = 0;
        DateTime m_CloudCreateTime;
        DateTime m_CloudUpdateTime;

        public string SyncStatusIcon
        {
            get;
            set;
        }

        public string SyncStatusColor
        {
            get;
            set;
        }

        public string SyncStatusString
        {
            get;
            set;
        }

        public string CloudTime
        {
            get;
            set;
        }

        public string LocalTime
        {
            get;
            set;
        }

        public GladSyncItem(string t)
        {
            string[] pars = t.Split(new Char[] { '\t' });

            if (pars.Length < 8)
                return;

            // Each "//" becomes "/", so "a//b" gives "a/b"; a run of three slashes still leaves
            // two.
            m_ItemUri = pars[0].Replace("//", "/");
            m_State = Int32.Parse(pars[1]);
            m_LocalSize = Int64.Parse(pars[2]);

            // The times arrive as Windows file times, which are 100-nanosecond ticks since 1601
            // UTC; FromFileTime converts them to local time.
            m_LocalCreateTime = DateTime.FromFileTime(Int64.Parse(pars[3]));
            m_LocalUpdateTime = DateTime.FromFileTime(Int64.Parse(pars[4]));

            // Cloud fields are parsed in order under their own catch, so a bad cloud value keeps
            // the local data. Fields parsed before the bad one keep their values, and the rest
            // stay at their defaults.
            try
            {
                m_CloudSize = Int64.Parse(pars[5]);

                m_CloudCreateTime = DateTime.FromFileTime(Int64.Parse(pars[6]));
                m_CloudUpdateTime = DateTime.FromFileTime(Int64.Parse(pars[7]));
            }
            catch (Exception fe)
            {

            }
        }

        public string ItemUri
        {
            get { return m_ItemUri; }
            set { m_ItemUri = value; }
        }

        public  int State
        {
            get { return m_State; }
            set { m_State = value; }
        }

        public long LocalSize
        {
            get { return m_LocalSize; }
            set { m_LocalSize = value; }
        }

        public DateTime LocalCreateTime
        {
            get { return m_LocalCreateTime; }
            set { m_LocalCreateTime = value; }
        }

        public DateTime LocalupdateTime
        {
            get { return m_LocalUpdateTime; }
            set { m_LocalUpdateTime = value; }
        }

        public long  CloudSize
        {
            get { return m_CloudSize; }
            set { m_CloudSize = value; }
        }

        public DateTime CloudCreateTime
        {
            get { return m_CloudCreateTime; }
            set { m_CloudCreateTime = value; }
        }

        public DateTime CloudUpdateTime
        {
            get { return m_CloudUpdateTime; }
            set { m_CloudUpdateTime = value; }
        }
    }

    /// <summary>
    /// Static helpers for listing and deleting a user's devices.
    /// </summary>
    public class GladDeviceManager
    {
        /// <summary>
        /// Asks the service for the user's connected devices, using an identity ticket built from
        /// UserId. A failed reply, or any exception such as UserId not being a GUID, gives null.
        /// </summary>
        public static List<GladDevice> GetUseDeviceList(string UserId)
        {
            try
            {
                VelteZo.WcfClientLibStorage cc = new VelteZo.WcfClientLibStorage();
                cc.UserEndPoint = LoadBalancer.LocalNamespaceServer;
                cc.x_glad_token = AccessTicket.GetIdentityTicket(1,new Guid(UserId));

                // get the list of all devices

                GladDeviceListResult r = cc.User_GetConnectedNodesForUser(UserId);

                if (r == null || r.Success == false)
                {
                    return null;
                }

                return r.DevicesList;
            }
            catch (Exception ft)
            {

            }

            return null;
        }

        /// <summary>
        /// Follows the same pattern as GetUseDeviceList, but for server agents.
        /// </summary>
        public static List<GladDevice> GetServerAgentList(string UserId)
        {
            try
            {
                VelteZo.WcfClientLibStorage cc = new VelteZo.WcfClientLibStorage();
                cc.UserEndPoint = LoadBalancer.LocalNamespaceServer;
                cc.x_glad_token = AccessTicket.GetIdentityTicket(1,new Guid(UserId));

                // get the list of server agents

                GladDeviceListResult r = cc.User_GetServerAgents(UserId);

                if (r == null || r.Success == false)
                {
                    return null;
                }

                return r.DevicesList;
            }
            catch (Exception ft)
            {

            }

            return null;
        }


        /// <summary>
        /// Deletes a device row and then its stored device_token setting. Returns false if the
        /// device is unknown or the row deletion fails; otherwise it returns the result of removing
        /// the setting.
        /// </summary>
        public static bool DeleteDevice(string DeviceId)
        {
            Trace.WriteLine("[DeleteDevice][TokenPurge]DeleteDevice:" + DeviceId);
            
            // The record is read before deletion so that its UserId is still available for purging
            // the token.
            GladDBDeviceNode dev = GladDBDevices.GetDevice(DeviceId);

            if (dev == null)
            {
                Trace.WriteLine("[DeleteDevice]DeleteDevice, not found:" + DeviceId);
                return false;
            }


            if (GladDBDevices.DeleteDeviceEntry(DeviceId) == false)
            {
                Trace.WriteLine("[DeleteDevice]DeleteDevice, failed:" + DeviceId);
                return false;
            }
            


            //Purge the device token in the user settings
            //for the given device
            Guid deviceuserid = new Guid(dev.UserId);

            return ClusterSettings.DeleteUserSetting(deviceuserid,DeviceId,"device_token",null);
        }
    }
}
