// Namespace service stand-in: reads wrapped XML request bodies with more than one parameter. Mono's webHttp formatter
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
            // With no parameters to fill, the webHttp formatter only sets up the web operation context and the
            // URI template match, and leaves the body unread.
            m_Inner.DeserializeRequest(message, new object[0]);

            MessageDescription md = null;
            foreach (MessageDescription m in m_Operation.Messages)
                if (m.Direction == MessageDirection.Input)
                    md = m;

            UriTemplateMatch match = WebOperationContext.Current == null ? null : WebOperationContext.Current.IncomingRequest.UriTemplateMatch;
            for (int i = 0; i < parameters.Length; i++)
            {
                MessagePartDescription p = md.Body.Parts[i];
                string bound = match == null ? null : match.BoundVariables[p.Name.ToUpperInvariant()];
                if (bound != null)
                    parameters[i] = bound;
                else if (p.Type.IsValueType)
                    parameters[i] = Activator.CreateInstance(p.Type);
            }

            if (message.IsEmpty)
                return;
            using (XmlDictionaryReader reader = message.GetReaderAtBodyContents())
            {
                reader.MoveToContent();
                if (reader.IsEmptyElement)
                    return;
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
