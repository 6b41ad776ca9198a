// Namespace service stand-in: reads request parameters from the URI and from a wrapped XML body with any number of them. Mono's webHttp formatter
// reads the body once per parameter with the first parameter's serializer, so such requests fail there; this formatter
// reads the wrapper once and takes each parameter from the child element of its name (absent ones stay null).
using System;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Xml;

namespace NamespaceService
{
    /// <summary>
    /// Put on an operation whose request is a wrapped XML body. Operation behaviors run after the webHttp endpoint
    /// behavior has set the operation's formatter, so this one wraps it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class WrappedRequestAttribute : Attribute, IOperationBehavior
    {
        public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation)
        {
        }

        public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation)
        {
            if (dispatchOperation.Formatter != null && !(dispatchOperation.Formatter is WrappedRequestFormatter))
                dispatchOperation.Formatter = new WrappedRequestFormatter(dispatchOperation.Formatter, operationDescription);
        }

        public void Validate(OperationDescription operationDescription)
        {
        }
    }

    class WrappedRequestFormatter : IDispatchMessageFormatter
    {
        readonly IDispatchMessageFormatter m_Inner;
        readonly OperationDescription m_Operation;

        public WrappedRequestFormatter(IDispatchMessageFormatter inner, OperationDescription operation)
        {
            m_Inner = inner;
            m_Operation = operation;
        }

        public void DeserializeRequest(Message message, object[] parameters)
        {
            // What the webHttp formatter does before it reads parameters: the web operation context of the request
            // and its URI template match.
            OperationContext oc = OperationContext.Current;
            if (WebOperationContext.Current == null)
                oc.Extensions.Add(new WebOperationContext(oc));
            UriTemplateMatch match = null;
            WebInvokeAttribute wi = m_Operation.Behaviors.Find<WebInvokeAttribute>();
            if (wi != null && wi.UriTemplate != null)
                match = new UriTemplate(wi.UriTemplate).Match(oc.EndpointDispatcher.EndpointAddress.Uri, message.Headers.To);
            WebOperationContext.Current.IncomingRequest.UriTemplateMatch = match;

            MessageDescription md = null;
            foreach (MessageDescription m in m_Operation.Messages)
                if (m.Direction == MessageDirection.Input)
                    md = m;

            for (int i = 0; i < parameters.Length; i++)
            {
                MessagePartDescription p = md.Body.Parts[i];
                string bound = match == null ? null : match.BoundVariables[p.Name.ToUpperInvariant()];
                if (bound != null)
                    parameters[i] = bound;
                else if (p.Type.IsValueType)
                    parameters[i] = Activator.CreateInstance(p.Type);
            }

            // An empty body comes as a raw message (EmptyBodyModule) and holds no parameters.
            object prop;
            WebBodyFormatMessageProperty wp = message.Properties.TryGetValue(WebBodyFormatMessageProperty.Name, out prop) ? prop as WebBodyFormatMessageProperty : null;
            if (message.IsEmpty || (wp != null && wp.Format == WebContentFormat.Raw))
                return;
            using (XmlDictionaryReader reader = message.GetReaderAtBodyContents())
            {
                try
                {
                    if (reader.MoveToContent() != XmlNodeType.Element || reader.IsEmptyElement)
                        return;
                }
                catch (XmlException)
                {
                    return;
                }
                reader.ReadStartElement();
                while (reader.MoveToContent() == XmlNodeType.Element)
                {
                    int i = md.Body.Parts.Count - 1;
                    while (i >= 0 && md.Body.Parts[i].Name != reader.LocalName)
                        i--;
                    if (i < 0 || i >= parameters.Length)
                    {
                        reader.Skip();
                        continue;
                    }
                    MessagePartDescription p = md.Body.Parts[i];
                    parameters[i] = new DataContractSerializer(p.Type, reader.LocalName, reader.NamespaceURI).ReadObject(reader, false);
                }
            }
        }

        public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
        {
            return m_Inner.SerializeReply(messageVersion, parameters, result);
        }
    }
}
