// Namespace service stand-in: the configuration change numbers that the other processes of a node (CloudMonitor, the
// portal) ask for through WcfClientLibStorage (GladConfigChangeNotificationMgr's REST mode). This service keeps them
// in the user library's change tables (GladConfigChangeNotificationMgr in its database mode: the score board and
// the change log).
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using user;

namespace NamespaceService
{
    public partial class NSService
    {
        [OperationContract]
        [WebInvoke(UriTemplate = "getchangenumber", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public Result GetChangeNumber(string Id)
        {
            Count();
            Result ret = new Result();
            Guid id = ParseGuid(Id);
            if (id == Guid.Empty)
                return Fail(ret, FAILED_REASON.INFO_NULL.ToString());
            ret.Context = GladConfigChangeNotificationMgr.GetChangeNumber(id).ToString();
            ret.Success = true;
            return ret;
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "setchangenumber", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public Result SetChangeNumber(string Id)
        {
            Count();
            Result ret = new Result();
            Guid id = ParseGuid(Id);
            if (id == Guid.Empty)
                return Fail(ret, FAILED_REASON.INFO_NULL.ToString());
            ret.Context = GladConfigChangeNotificationMgr.SetChangeNumber(id).ToString();
            ret.Success = true;
            return ret;
        }

        /// <summary>
        /// The change numbers that moved after LastTime (UTC ticks).
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "getrecentchangenumber", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public ChangeNotificationResult GetRecentChangeNumber(string LastTime)
        {
            Count();
            ChangeNotificationResult ret = new ChangeNotificationResult();
            long ticks;
            if (!long.TryParse(LastTime, out ticks))
                return Fail(ret, FAILED_REASON.INFO_NULL.ToString());
            ret.Changes = GladConfigChangeNotificationMgr.LoadRecentChangeNumber(new DateTime(ticks, DateTimeKind.Utc).ToLocalTime());
            ret.Success = true;
            return ret;
        }
    }
}
