namespace WcfWebService
{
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

    /// <summary>
    /// The web (REST) endpoint behavior of the user management service under Mono, whose webHttp behavior takes
    /// only the first parameter of a wrapped XML request body. Registered in Web.config as webHttpWrapped; the
    /// operations already point at the service's own methods, which carry WebInvoke (user.ServiceWebTemplates).
    /// </summary>
    public class WrappedWebHttpBehavior : WebHttpBehavior
    {
        protected override IDispatchMessageFormatter GetRequestDispatchFormatter(OperationDescription operationDescription, ServiceEndpoint endpoint)
        {
            WebInvokeAttribute invoke = operationDescription.SyncMethod.GetCustomAttribute<WebInvokeAttribute>();
            if (invoke != null && (invoke.BodyStyle == WebMessageBodyStyle.Wrapped || invoke.BodyStyle == WebMessageBodyStyle.WrappedRequest)
                && invoke.RequestFormat == WebMessageFormat.Xml)
                return new WrappedRequestFormatter(operationDescription, endpoint, invoke.UriTemplate);
            return base.GetRequestDispatchFormatter(operationDescription, endpoint);
        }
    }

    /// <summary>
    /// Reads every parameter of a wrapped XML request body (&lt;Operation xmlns="contract namespace"&gt;&lt;Name&gt;value...),
    /// and those the UriTemplate binds from the address. A parameter the body leaves out gets its type's default.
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
                reader.ReadStartElement(m_Request.Body.WrapperName, m_Request.Body.WrapperNamespace);
                while (reader.MoveToContent() == XmlNodeType.Element)
                {
                    MessagePartDescription part = null;
                    foreach (MessagePartDescription p in parts)
                        if (p.Name == reader.LocalName && p.Namespace == reader.NamespaceURI)
                            part = p;
                    if (part == null)
                        reader.Skip();
                    else
                        parameters[parts.IndexOf(part)] = new DataContractSerializer(part.Type, part.Name, part.Namespace).ReadObject(reader);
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
