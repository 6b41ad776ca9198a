// Namespace service stand-in: devices (client core 009 NamespaceAPIBase, 029 ClientData through devicecmd).
// A device polls xanoderequest for the commands queued for it and answers them with xanoderesponse; devicecmd queues
// a command for a device and waits for that answer.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using user;

namespace NamespaceService
{
    public partial class NSService
    {
        // Commands waiting for each device (instance id, lower case), and the devices that polled.
        static Dictionary<string, Queue<NodeRequestResult>> m_NodeRequests = new Dictionary<string, Queue<NodeRequestResult>>();
        static Dictionary<string, NodeRequestResult> m_SentRequests = new Dictionary<string, NodeRequestResult>();
        static HashSet<string> m_PolledHosts = new HashSet<string>();

        // Mono's WCF serves one request of the service at a time, so a request does not wait for a command.
        static int NodeRequestWaitSeconds = 0;
        static int DeviceCmdWaitSeconds = 120;

        /// <summary>
        /// The device's next command. The device is registered (or its report time updated) in the device table
        /// from the x-glad-hostname and x-glad-verinfo headers. With no command, answers
        /// the idle command NOP.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "xanoderequest", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public NodeRequestResult XANodeRequest(string InstanceId, string Synced)
        {
            NodeRequestResult ret = new NodeRequestResult();
            SingleUser su = CallerUser(ret);
            if (su == null)
                return ret;
            if (string.IsNullOrEmpty(InstanceId))
                return Fail(ret, FAILED_REASON.INFO_NULL.ToString());

            string key = InstanceId.ToLower();
            if (GladDBDevices.GetDevice(InstanceId) == null)
            {
                string verinfo = Hdr("x-glad-verinfo");
                string type = "Client", ver = "";
                if (!string.IsNullOrEmpty(verinfo))
                {
                    string[] parts = verinfo.Split(';');
                    type = parts[0];
                    if (parts.Length > 2)
                        ver = parts[2];
                }
                GladDBDevices.AddOrUpdateDeviceEntry(su.DomainId.ToString(), su.UserGuid.ToString(), su.Email, type,
                    Hdr("x-glad-hostname"), Environment.OSVersion.Platform.ToString(), ver, InstanceId, "online");
            }
            else
            {
                GladDBDevices.UpdateDeviceEntryReportTime(InstanceId);
            }

            DateTime end = DateTime.Now.AddSeconds(NodeRequestWaitSeconds);
            while (true)
            {
                lock (m_NodeRequests)
                {
                    m_PolledHosts.Add(key);
                    Queue<NodeRequestResult> q;
                    if (m_NodeRequests.TryGetValue(key, out q) && q.Count > 0)
                    {
                        NodeRequestResult req = q.Dequeue();
                        m_SentRequests[req.CmdId] = req;
                        ret.Cmd = req.Cmd;
                        ret.Para = req.Para;
                        ret.CmdId = req.CmdId;
                        ret.Success = true;
                        return ret;
                    }
                }
                if (DateTime.Now >= end)
                    break;
                System.Threading.Thread.Sleep(200);
            }
            // no command: the idle reply, after which the device asks again in 2 seconds
            ret.Cmd = "NOP";
            return ret;
        }

        /// <summary>
        /// The device's answer to a command it was given; CmdResult comes Base64 encoded (UTF-8).
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "xanoderesponse", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public Result XANodeResponse(string InstanceId, string CmdId, string CmdResult, string Success)
        {
            Result ret = new Result();
            if (CallerUser(ret) == null)
                return ret;

            NodeRequestResult req;
            lock (m_NodeRequests)
            {
                if (string.IsNullOrEmpty(CmdId) || !m_SentRequests.TryGetValue(CmdId, out req))
                    return Fail(ret, FAILED_REASON.NOT_FOUND.ToString());
                m_SentRequests.Remove(CmdId);
            }
            NodeResponseResult resp = new NodeResponseResult();
            resp.CmdId = CmdId;
            resp.CmdResult = string.IsNullOrEmpty(CmdResult) ? CmdResult : Encoding.UTF8.GetString(Convert.FromBase64String(CmdResult));
            resp.Success = string.Compare(Success, "true", true) == 0;
            req.Response = resp;
            req.RespEvent.Set();
            ret.Success = true;
            return ret;
        }

        /// <summary>
        /// Queues a command for a device of the caller's tenant and waits for the device's answer. The cluster's own
        /// code on this host (GladDevice, as the portal's device pages call it) sends its commands without a token.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "devicecmd", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public NodeResponseResult DeviceCmd(string InstanceId, string Cmd, string Para)
        {
            return SendDeviceCmd(Token, InstanceId, Cmd, Para);
        }

        internal static NodeResponseResult SendDeviceCmd(string Token, string InstanceId, string Cmd, string Para, bool FromThisHost = false)
        {
            NodeResponseResult ret = new NodeResponseResult();
            bool cluster = FromThisHost && string.IsNullOrEmpty(Token);
            SingleUser su = cluster ? null : UserOfToken(Token, ret);
            if (su == null && !cluster)
                return ret;
            GladDBDeviceNode dev = string.IsNullOrEmpty(InstanceId) ? null : GladDBDevices.GetDevice(InstanceId);
            if (dev == null)
                return Fail(ret, FAILED_REASON.NOT_FOUND.ToString());
            if (!cluster && ParseGuid(dev.DomainId) != su.DomainId)
                return Fail(ret, FAILED_REASON.ACCESS_DENIED.ToString());

            NodeRequestResult req = new NodeRequestResult();
            req.Cmd = Cmd;
            req.Para = Para;
            req.CmdId = Guid.NewGuid().ToString();
            string key = InstanceId.ToLower();
            lock (m_NodeRequests)
            {
                if (!m_NodeRequests.ContainsKey(key))
                    m_NodeRequests[key] = new Queue<NodeRequestResult>();
                m_NodeRequests[key].Enqueue(req);
            }
            OpenCommandChannel(dev);
            if (!req.RespEvent.WaitOne(TimeSpan.FromSeconds(DeviceCmdWaitSeconds)))
            {
                lock (m_NodeRequests)
                {
                    m_SentRequests.Remove(req.CmdId);
                    List<NodeRequestResult> rest = new List<NodeRequestResult>(m_NodeRequests[key]);
                    rest.Remove(req);
                    m_NodeRequests[key] = new Queue<NodeRequestResult>(rest);
                }
                return Fail(ret, FAILED_REASON.TIMED_OUT.ToString());
            }
            return req.Response;
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "xagetowndevices", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public EnumDeviceResult XAGetOwnDevices()
        {
            EnumDeviceResult ret = new EnumDeviceResult();
            SingleUser su = CallerUser(ret);
            if (su == null)
                return ret;
            ret.DeviceList = GladDBDevices.GetUserDevices(su.UserGuid);
            ret.Success = ret.DeviceList != null;
            return ret;
        }
    }
}
