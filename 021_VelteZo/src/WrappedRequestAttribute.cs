using System;
using System.Runtime.Serialization;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Xml;

namespace VelteZo
{
    /// <summary>
    /// Put on an operation whose request is a wrapped XML body (BodyStyle Wrapped). Mono's webHttp
    /// formatter fails on such a body, and the fault it writes then ends the process; this one reads the
    /// wrapper once and takes each parameter from the child element of its name (absent ones stay null).
    /// Operation behaviors run after the webHttp endpoint behavior has set the formatter, so this one wraps it.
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

        class WrappedRequestFormatter : IDispatchMessageFormatter
        {
            readonly IDispatchMessageFormatter m_Inner;
            readonly MessagePartDescriptionCollection m_Parts;

            public WrappedRequestFormatter(IDispatchMessageFormatter Inner, OperationDescription Operation)
            {
                m_Inner = Inner;
                foreach (MessageDescription m in Operation.Messages)
                    if (m.Direction == MessageDirection.Input)
                        m_Parts = m.Body.Parts;
            }

            public void DeserializeRequest(Message message, object[] parameters)
            {
                // With no parameters the webHttp formatter only sets up the web operation context.
                m_Inner.DeserializeRequest(message, new object[0]);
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
                        int i = parameters.Length - 1;
                        while (i >= 0 && m_Parts[i].Name != reader.LocalName)
                            i--;
                        if (i < 0)
                            reader.Skip();
                        else
                            parameters[i] = new DataContractSerializer(m_Parts[i].Type, reader.LocalName, reader.NamespaceURI).ReadObject(reader, false);
                    }
                }
            }

            public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
            {
                return m_Inner.SerializeReply(messageVersion, parameters, result);
            }
        }
    }
}
