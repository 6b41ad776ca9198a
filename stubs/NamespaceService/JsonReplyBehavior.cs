// Namespace service stand-in: JSON replies leave out members whose value is null. The cmdlets read the replies with the
// result classes' FromJson (006 WcfClientLibGCE2), which take a member that is there as a list or an object (a failed
// listing's "Contents":null ends in a NullReferenceException there) and keep their own value for one that is not.
// Mono reads no service or contract behavior from the service class's attributes, so this is an operation behavior: the
// first operation that carries it adds the reply inspector to the endpoint, which then sees every reply of the service.
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Xml;
using System.Xml.Linq;

namespace NamespaceService
{
    [AttributeUsage(AttributeTargets.Method)]
    public class JsonRepliesWithoutNullsAttribute : Attribute, IOperationBehavior, IDispatchMessageInspector
    {
        public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation)
        {
        }

        public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation)
        {
            if (!dispatchOperation.Parent.MessageInspectors.Any(i => i is JsonRepliesWithoutNullsAttribute))
                dispatchOperation.Parent.MessageInspectors.Add(this);
        }

        public void Validate(OperationDescription operationDescription)
        {
        }

        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            return null;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
            object prop;
            if (reply == null || reply.IsEmpty || reply.IsFault ||
                !reply.Properties.TryGetValue(WebBodyFormatMessageProperty.Name, out prop) ||
                ((WebBodyFormatMessageProperty)prop).Format != WebContentFormat.Json)
                return;
            XElement body;
            using (XmlDictionaryReader r = reply.GetReaderAtBodyContents())
                body = XElement.Load(r);
            // A null member of an object (an array keeps its null items).
            body.Descendants().Where(e => (string)e.Attribute("type") == "null" && (string)e.Parent.Attribute("type") == "object")
                .ToList().ForEach(e => e.Remove());
            Message m = Message.CreateMessage(reply.Version, reply.Headers.Action, body.CreateReader());
            m.Headers.CopyHeadersFrom(reply);
            m.Properties.CopyProperties(reply.Properties);
            reply = m;
        }
    }
}
