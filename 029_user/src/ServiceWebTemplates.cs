using System;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;

namespace user
{
    /// <summary>
    /// The REST services put their WebGet/WebInvoke attributes (UriTemplate, formats) on the service
    /// class's methods. Mono's web formatter reads them only from the contract's method, so a call
    /// with parameters fails there. This service behavior (the web app's config adds it to every
    /// service) points each such operation at the service's own method before the endpoints are
    /// built. Operations whose contract method carries the attributes are left as they are.
    /// </summary>
    public class ServiceWebTemplates : IServiceBehavior
    {
        public void Validate(ServiceDescription description, ServiceHostBase host)
        {
            foreach (ServiceEndpoint endpoint in description.Endpoints)
            {
                foreach (OperationDescription op in endpoint.Contract.Operations)
                {
                    MethodInfo contractMethod = op.SyncMethod;
                    if (contractMethod == null || IsWeb(contractMethod) || !contractMethod.DeclaringType.IsInterface)
                        continue;
                    InterfaceMapping map = description.ServiceType.GetInterfaceMap(contractMethod.DeclaringType);
                    int i = Array.IndexOf(map.InterfaceMethods, contractMethod);
                    if (i >= 0 && IsWeb(map.TargetMethods[i]))
                        op.SyncMethod = map.TargetMethods[i];
                }
            }
        }

        public void AddBindingParameters(ServiceDescription description, ServiceHostBase host,
            Collection<ServiceEndpoint> endpoints, BindingParameterCollection parameters)
        {
        }

        // Mono fails to write the fault of a request that it cannot read, and the whole web app ends
        // there: every fault gets a code with a namespace, as the operations' own faults have.
        public void ApplyDispatchBehavior(ServiceDescription description, ServiceHostBase host)
        {
            foreach (ChannelDispatcherBase dispatcher in host.ChannelDispatchers)
            {
                ChannelDispatcher channel = dispatcher as ChannelDispatcher;
                if (channel != null)
                    channel.ErrorHandlers.Add(new NamedFault());
            }
        }

        class NamedFault : IErrorHandler
        {
            public bool HandleError(Exception error)
            {
                return false;
            }

            public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
            {
                if (fault != null)
                    return;
                MessageFault mf = MessageFault.CreateFault(new FaultCode("InternalServiceFault", "http://schemas.microsoft.com/ws/2005/05/addressing/none"), new FaultReason(error.Message));
                fault = Message.CreateMessage(version, mf, null);
                HttpResponseMessageProperty http = new HttpResponseMessageProperty();
                http.StatusCode = System.Net.HttpStatusCode.InternalServerError;
                fault.Properties[HttpResponseMessageProperty.Name] = http;
            }
        }

        static bool IsWeb(MethodInfo method)
        {
            return method.IsDefined(typeof(WebGetAttribute), false) || method.IsDefined(typeof(WebInvokeAttribute), false);
        }
    }

    /// <summary>
    /// The config element of ServiceWebTemplates (behaviorExtensions).
    /// </summary>
    public class ServiceWebTemplatesElement : BehaviorExtensionElement
    {
        public override Type BehaviorType
        {
            get { return typeof(ServiceWebTemplates); }
        }

        protected override object CreateBehavior()
        {
            return new ServiceWebTemplates();
        }
    }
}
