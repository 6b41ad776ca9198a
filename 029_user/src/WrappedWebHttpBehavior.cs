using System;
using System.Configuration;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Xml;

namespace user
{
    /// <summary>
    /// The web (REST) endpoint behavior of the services under Mono, whose webHttp formatter reads only the first
    /// parameter of a wrapped XML request body, and reads a parameter that the UriTemplate names but the address
    /// leaves out (e.g. "rename?name={name}" called as "rename") from the body, which fails. Registered in
    /// Web.config as webHttpWrapped. The operations already point at the service's own methods where those carry
    /// WebInvoke (ServiceWebTemplates).
    /// </summary>
    public class WrappedWebHttpBehavior : WebHttpBehavior
    {
        protected override IDispatchMessageFormatter GetRequestDispatchFormatter(OperationDescription operationDescription, ServiceEndpoint endpoint)
        {
            WebInvokeAttribute invoke = operationDescription.SyncMethod.GetCustomAttribute<WebInvokeAttribute>();
            if (invoke != null && invoke.RequestFormat == WebMessageFormat.Xml
                && (invoke.BodyStyle == WebMessageBodyStyle.Wrapped || invoke.BodyStyle == WebMessageBodyStyle.WrappedRequest
                    || !HasBodyParameter(operationDescription, invoke.UriTemplate)))
                return new WrappedRequestFormatter(operationDescription, endpoint, invoke.UriTemplate);
            return base.GetRequestDispatchFormatter(operationDescription, endpoint);
        }

        static bool HasBodyParameter(OperationDescription operation, string template)
        {
            UriTemplate uri = new UriTemplate(template ?? operation.Name);
            foreach (MessageDescription md in operation.Messages)
                if (md.Direction == MessageDirection.Input)
                    foreach (MessagePartDescription p in md.Body.Parts)
                        if (!uri.PathSegmentVariableNames.Contains(p.Name.ToUpperInvariant()) && !uri.QueryValueVariableNames.Contains(p.Name.ToUpperInvariant()))
                            return true;
            return false;
        }
    }

    /// <summary>
    /// Reads the parameters that the UriTemplate binds from the address, and every other one from the child element
    /// of its name in a wrapped XML request body (&lt;Operation xmlns="..."&gt;&lt;Name&gt;value...; the callers name
    /// the wrapper after their own function). A parameter that neither holds gets its type's default.
    /// </summary>
    class WrappedRequestFormatter : IDispatchMessageFormatter
    {
        readonly MessageDescription m_Request;
        readonly UriTemplate m_Template;
        readonly Uri m_Base;
        readonly QueryStringConverter m_Converter = new QueryStringConverter();

        public WrappedRequestFormatter(OperationDescription operation, ServiceEndpoint endpoint, string template)
        {
            foreach (MessageDescription md in operation.Messages)
                if (md.Direction == MessageDirection.Input)
                    m_Request = md;
            m_Template = new UriTemplate(template ?? operation.Name);
            m_Base = endpoint.Address.Uri;
        }

        public void DeserializeRequest(Message message, object[] parameters)
        {
            MessagePartDescriptionCollection parts = m_Request.Body.Parts;
            for (int i = 0; i < parameters.Length; i++)
                parameters[i] = parts[i].Type.IsValueType ? Activator.CreateInstance(parts[i].Type) : null;

            UriTemplateMatch match = message.Headers.To == null ? null : m_Template.Match(m_Base, message.Headers.To);
            if (match != null)
            {
                WebOperationContext.Current.IncomingRequest.UriTemplateMatch = match;
                for (int i = 0; i < parameters.Length; i++)
                {
                    string bound = match.BoundVariables[parts[i].Name.ToUpperInvariant()];
                    if (bound != null)
                        parameters[i] = m_Converter.ConvertStringToValue(bound, parts[i].Type);
                }
            }

            if (message.IsEmpty)
                return;
            try
            {
                XmlDictionaryReader reader = message.GetReaderAtBodyContents();
                reader.MoveToContent();
                if (reader.IsEmptyElement)
                    return;
                reader.ReadStartElement();
                while (reader.MoveToContent() == XmlNodeType.Element)
                {
                    MessagePartDescription part = null;
                    foreach (MessagePartDescription p in parts)
                        if (p.Name == reader.LocalName)
                            part = p;
                    if (part == null)
                        reader.Skip();
                    else
                        parameters[parts.IndexOf(part)] = new DataContractSerializer(part.Type, part.Name, reader.NamespaceURI).ReadObject(reader);
                }
            }
            catch (Exception)
            {
                // A body that is no such request leaves the rest as they are: Mono leaves a request unanswered on an
                // XmlException, and fails to write the fault of another exception here, which ends the server.
            }
        }

        public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
        {
            throw new NotSupportedException();
        }
    }

    public class WrappedWebHttpElement : BehaviorExtensionElement
    {
        public override Type BehaviorType
        {
            get { return typeof(WrappedWebHttpBehavior); }
        }

        protected override object CreateBehavior()
        {
            return new WrappedWebHttpBehavior();
        }
    }
}
