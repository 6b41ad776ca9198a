// Namespace service stand-in: sign-in (client core 009 NamespaceAPIBase, cmdlets 006 WcfClientLibGCE2).
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using user;

namespace NamespaceService
{
    public partial class NSService
    {
        [OperationContract]
        [WebInvoke(UriTemplate = "xmlcloudlogin", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public LoginResult XMLCloudLogin(string username, string password)
        {
            Count();
            return DeviceSignIn(AuthenticationManager.Login(username, password));
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "xmltokenlogin", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public LoginResult XMLTokenLogin(string Token)
        {
            Count();
            return DeviceSignIn(AuthenticationManager.Login(Token));
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "xaloginwithticket", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public LoginResult XALoginWithTicket(string Ticket)
        {
            Count();
            return DeviceSignIn(AuthenticationManager.Login(Ticket));
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "jsonlogin", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        public LoginResult JsonLogin(string username, string password)
        {
            Count();
            return AuthenticationManager.Login(username, password);
        }

        [OperationContract]
        [WebGet(UriTemplate = "helloworld")]
        public string HelloWorld()
        {
            Count();
            return "Hello World";
        }
    }
}
