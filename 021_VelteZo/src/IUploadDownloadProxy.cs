/*
 * Declares a sessionless WCF service contract for starting and ending chunked upload sessions, in
 * plain and XML-named variants, plus a greeting call and a performance query.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Web;

using user;
using System.IO;

using System.Web.Security;

using System.Xml.Serialization;

namespace VelteZo
{
    /// <summary>
    /// SessionMode.NotAllowed rejects session-based channels, so each call stands alone and any
    /// upload session state must travel in arguments such as the SessionId passed to
    /// EndUploadSession.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.NotAllowed)]
    public interface IUploadDownloadProxy
    {
        [OperationContract]
        string HelloWorld();

        [OperationContract]
        UploadDownloadProxyPerformanceResult ProxyPerf();

        [OperationContract]
        user.ChunkUploadSessionResult BeginUploadSession(String Path, String Size, String OrigSize, String LastModified);

        [OperationContract]
        user.ChunkUploadSessionResult BeginUploadSessionXML(String Path, String Size, String OrigSize, String LastModified);

        [OperationContract]
        user.Result EndUploadSession(String SessionId);

        [OperationContract]
        user.Result EndUploadSessionXML(String SessionId);
    }
}
