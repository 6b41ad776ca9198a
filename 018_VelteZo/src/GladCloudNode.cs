/*
 * Declares the contract between this server and its remote cloud nodes: a WCF service interface
 * for local storage queries, the command, node status and result codes passed to and from nodes,
 * and the node and callback interfaces. A node request either runs in one call through
 * SendRequestAndGetResponse, or runs in steps. In the stepwise form, BeginRequest returns a
 * PendingRequest, ContinueRequest sends more content on it, EndRequestAndGetResponse collects the
 * reply, and ReleasePendingRequest takes the request back. Incoming content can be delivered
 * through a GladResponseCallBack.
 */
using System.Xml.Serialization;
using System.IO;
using Microsoft.Win32;
using System.ServiceModel;

namespace VelteZo
{
    /// <summary>
    /// SessionMode.NotAllowed makes WCF handle each operation call without a session, so no
    /// per-client state carries from one call to the next.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.NotAllowed)]
    public interface ILocalStorageService : IStorageService2, IStorageService
    {
        [OperationContract]
        string JsonHosts(string name);

        [OperationContract]
        string Hosts(string name);

        [OperationContract]
        user.MetaResult EnumADSUser(string InstanceId, string Filter);

        [OperationContract]
        user.Result AuthADSUser(string InstanceId, string UserId, string Pwd);

        [OperationContract]
        user.EnumFileVersionResult GetVersionList(string Path);
    }

    public enum CloudCommand
    {
        CMD_NULL = 0,
        CMD_NODE_CONNECT = 1,
        CMD_RESPONSE = 2,
        CMD_NODE_CONNECT_RESPONSE = 3,
        CMD_MKCOL = 4,
        CMD_LISTDIR = 5,
        CMD_DELETE = 6,
        CMD_MOVE = 7,
        CMD_LOCK = 8,
        CMD_UNLOCK = 9,
        CMD_GET = 10,
        CMD_PUT = 11,
        CMD_CONTINUE = 12,
        CMD_ABORT = 13,
        CMD_PING = 14,
        CMD_ENUMADSUSER = 15,
        CMD_AUTHENTICATE = 16,
    }

    /// <summary>
    /// NODE_STATUS_NONE is zero, so it is the value a status field holds before anything assigns
    /// it.
    /// </summary>
    public enum CloudNodeStatus
    {
        NODE_STATUS_NONE = 0,
        NODE_STATUS_LINK_BROKEN = 1,
        NODE_STATUS_WAIT_FOR_ID = 2,
        NODE_STATUS_CONNECTED = 3,
        NODE_STATUS_NOT_FOUND = 4,
        NODE_STATUS_AUTH_BAD_PARA = 5,
        NODE_STATUS_OFFLINE = 6,
    }

    /// <summary>
    /// RESULT_SUCCESS is zero, so a default-initialized CloudRetCode reads as success.
    /// </summary>
    public enum CloudRetCode
    {
        RESULT_SUCCESS = 0,
        RESULT_FAIL = 1,
        RESULT_TOO_MANY_REQUEST = 2,
        RESEULT_SEND_FAIL = 3,
        RESULT_NODE_DOWN = 4,
        RESULT_SERVER_ERROR = 5,
        RESULT_ACCESS_DENIED = 6,
        RESULT_NOT_FOUND = 7,
        RESULT_BAD_PARA = 8,
        RESULT_ABORTED = 9,
        RESULT_TIMEOUT = 10,
    }

    

    public interface GladCloudNode
    {
        
        bool Initialize();

        string NodeId { get; set; }
        string NodeName { get; }
        CloudNodeStatus Status { get; }

        long BandwidthUsage { get; set; }
        long CallCount { get; set; }

        string Notes { get; set; }

        string UserId { get; set; }
        string Token { get; set; }

        bool Synced { get; }
        bool SupportADS { get; }

        /// <summary>
        /// Both overloads take the same arguments apart from the content, which is raw bytes here
        /// and text in the overload below.
        /// </summary>
        GladCloudResponse SendRequestAndGetResponse(CloudCommand Cmd, CloudRetCode StatusCode, byte[] Content, GladResponseCallBack Callback);

        GladCloudResponse SendRequestAndGetResponse(CloudCommand Cmd, CloudRetCode StatusCode, string Content, GladResponseCallBack Callback);
        //For async        
        PendingRequest BeginRequest(CloudCommand Cmd, CloudRetCode StatusCode, byte[] Content, GladResponseCallBack Callback);

        /// <summary>
        /// This returns only a result code and no response; the reply for the whole request is
        /// collected later with EndRequestAndGetResponse.
        /// </summary>
        CloudRetCode ContinueRequest(PendingRequest Req, byte[] Content);

        GladCloudResponse EndRequestAndGetResponse(PendingRequest Req);

        void Ping();

        void ReleasePendingRequest(PendingRequest p);
    }

    public interface GladResponseCallBack
    {
        /// <summary>
        /// Receives one block of content for the given pending request, together with its status
        /// code.
        /// </summary>
        void OnReceiveData(PendingRequest Req, CloudRetCode Cmd, CloudRetCode  StatusCode, byte[] Content);
    }

}
