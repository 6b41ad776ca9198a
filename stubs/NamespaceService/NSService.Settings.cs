// Namespace service stand-in: branding, device policy and user settings (client core 009 NamespaceAPIBase), all kept
// in the user library's settings table (ClusterSettings).
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using user;

namespace NamespaceService
{
    public partial class NSService
    {
        /// <summary>
        /// The branding settings of a tenant (Brid, its id), over the cluster's own; no sign-in needed.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "xmlgetbrandingsettings", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public MetaResult XMLGetBrandingSettings(string Brid)
        {
            Count();
            MetaResult ret = new MetaResult();
            Dictionary<string, NamedValue> all = new Dictionary<string, NamedValue>();
            foreach (Guid id in new Guid[] { Common.ClusterSettingId, ParseGuid(Brid) })
            {
                if (id == Guid.Empty)
                    continue;
                List<NamedValue> list = ClusterSettings.GetUserSettings(id, ClusterSettings.m_TagBranding);
                if (list != null)
                    foreach (NamedValue nv in list)
                        all[nv.Name] = nv;
            }
            ret.MetaList = new List<NamedValue>(all.Values);
            ret.Empty = ret.MetaList.Count == 0;
            ret.Success = true;
            return ret;
        }

        /// <summary>
        /// The policies a device follows: the tenant's group policies (the cluster's over them), then the settings
        /// made for this device (HostId).
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "xagetdevicepolicysettings", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public MetaResult XAGetDevicePolicySettings(string HostId)
        {
            MetaResult ret = new MetaResult();
            SingleUser su = CallerUser(ret);
            if (su == null)
                return ret;
            Dictionary<string, NamedValue> all = new Dictionary<string, NamedValue>();
            List<NamedValue> policies = ClusterSettings.GetUserPolicySettings(su.DomainId);
            if (policies != null)
                foreach (NamedValue nv in policies)
                    all[nv.Name] = nv;
            Guid host = ParseGuid(HostId);
            if (host != Guid.Empty)
            {
                List<NamedValue> own = ClusterSettings.GetUserSettings(host, "group_policy");
                if (own != null)
                    foreach (NamedValue nv in own)
                        all[nv.Name] = nv;
            }
            ret.MetaList = new List<NamedValue>(all.Values);
            ret.Empty = ret.MetaList.Count == 0;
            ret.Success = true;
            return ret;
        }

        /// <summary>
        /// A policy setting of one device of the caller (HostId, its instance id).
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "xasetdevicepolicysetting", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public Result XASetDevicePolicySetting(string HostId, string SettingName, string SettingValue)
        {
            Result ret = new Result();
            SingleUser su = CallerUser(ret);
            if (su == null)
                return ret;
            Guid host = ParseGuid(HostId);
            if (host == Guid.Empty || string.IsNullOrEmpty(SettingName))
                return Fail(ret, FAILED_REASON.INFO_NULL.ToString());
            GladDBDeviceNode dev = GladDBDevices.GetDevice(HostId);
            if (dev != null && ParseGuid(dev.UserId) != su.UserGuid && !(su.IsAdmin && ParseGuid(dev.DomainId) == su.DomainId))
                return Fail(ret, FAILED_REASON.ACCESS_DENIED.ToString());
            ret.Success = ClusterSettings.AddOrUpdateUserSetting(host, SettingName, SettingValue, "group_policy");
            return ret;
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "xasetusersetting", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public Result XASetUserSetting(string Name, string Value, string Tag, string ChangeTime)
        {
            Result ret = new Result();
            SingleUser su = CallerUser(ret);
            if (su == null)
                return ret;
            if (string.IsNullOrEmpty(Name) || string.IsNullOrEmpty(Tag))
                return Fail(ret, FAILED_REASON.INFO_NULL.ToString());
            ret.Success = ClusterSettings.AddOrUpdateUserSetting(su.UserGuid, Name, Value, Tag);
            return ret;
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "xadeleteusersetting", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public Result XADeleteUserSetting(string Name, string Tag, string ChangeTime)
        {
            Result ret = new Result();
            SingleUser su = CallerUser(ret);
            if (su == null)
                return ret;
            if (string.IsNullOrEmpty(Name) || string.IsNullOrEmpty(Tag))
                return Fail(ret, FAILED_REASON.INFO_NULL.ToString());
            ret.Success = ClusterSettings.DeleteUserSetting(su.UserGuid, Name, Tag);
            return ret;
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "xagetusersettings", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public MetaResult XAGetUserSettings(string Tag)
        {
            MetaResult ret = new MetaResult();
            SingleUser su = CallerUser(ret);
            if (su == null)
                return ret;
            if (string.IsNullOrEmpty(Tag))
                return Fail(ret, FAILED_REASON.INFO_NULL.ToString());
            ret.MetaList = ClusterSettings.GetUserSettings(su.UserGuid, Tag);
            if (ret.MetaList == null)
                ret.MetaList = new List<NamedValue>();
            ret.Empty = ret.MetaList.Count == 0;
            ret.Success = true;
            return ret;
        }
    }
}
