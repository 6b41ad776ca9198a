/*
 * Defines a sessionless WCF service contract that merges two storage contracts with a greeting and
 * a signup operation.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using user;

namespace VelteZo
{
    /// <summary>
    /// NotAllowed rejects session-based bindings, so no per-client state lasts between calls.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.NotAllowed)]
    public interface IVelteZo : IStorageService, IStorageService2
    {

        [OperationContract]
        string HelloWorld2();

        [OperationContract]
        Result SignupService(string DomainUser, string Descriptor, string WcfEndPoint);
    }
}
