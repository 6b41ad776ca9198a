// Stand-in for the product's host manager, the privileged machine service behind the user library's IHostsMgr
// contract (HostsMgrClient), which this repository lacks. The server web app serves it at HostsMgr.svc
// (basicHttpBinding, SOAP 1.1). It serves what the project's jobs call: the branded Windows client package from
// CSBrand (ClientBrandingMgr) and the proxied audit store (GladProxiedAuditTrace), kept in the library's audit
// table. It takes every caller: the machine's own sign-in (Basic credentials of its accounts) is not rebuilt.
// Host-program work (machine users, hosts, shares, nodes, storage scans, resources) and the proxied search index,
// which no job reaches, answer NotSupportedException.
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.Text;
using user;

[ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple)]
[AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
public class HostsMgr : IHostsMgr
{
    static NotSupportedException NotHere(string Operation)
    {
        return new NotSupportedException(Operation + " is host-manager work that this stand-in does not do");
    }

    /// <summary>
    /// Takes the signed client package at the path (on this machine). Nothing in the server web app hands out a
    /// Windows client, so the package stays where it is: "" when it is there, else the reason.
    /// </summary>
    public string BrandWindowsClientPackage(string Path)
    {
        if (string.IsNullOrEmpty(Path) || !File.Exists(Path))
            return "package not found: " + Path;
        return "";
    }

    public bool AddAuditTrace(Guid DomainId, string UserId, string UserEmail, string FullName, string action, string Trace)
    {
        return GladDBAuditTrace.AddAuditTrace(DomainId, UserId, UserEmail, FullName, action, Trace);
    }

    /// <summary>
    /// One line an entry, newest first: UserId, UserEmail, FullName, Action, Trace, TraceTime, tab-separated
    /// (GladProxiedAuditTrace.Search reads them); StartPosition and PageCount page the list. Null on error.
    /// </summary>
    public string SearchAudit(Guid DomainId, Guid UserId, string Field, string Filter, int StartPosition, int PageCount)
    {
        List<GladAuditEntry> entries = GladDBAuditTrace.Search(DomainId, UserId, Field, Filter, StartPosition, PageCount);
        if (entries == null)
            return null;
        StringBuilder ret = new StringBuilder();
        for (int i = Math.Max(StartPosition, 0); i < entries.Count && (PageCount <= 0 || i < StartPosition + PageCount); i++)
        {
            GladAuditEntry e = entries[i];
            ret.Append(ret.Length == 0 ? "" : "\n").Append(string.Join("\t", e.UserId, e.UserEmail, e.FullName, e.Action, e.Trace, e.TraceTime));
        }
        return ret.ToString();
    }

    public string RegisterHost(string Host, string Ip) { throw NotHere("RegisterHost"); }
    public string AddLocalUser(string UserName, string Password) { throw NotHere("AddLocalUser"); }
    public string AddOrUpdateAccountSetting(string ClusterId, string Name, string Value) { throw NotHere("AddOrUpdateAccountSetting"); }
    public string GetAccountSetting(string ClusterId, string Name, string Value) { throw NotHere("GetAccountSetting"); }
    public bool IsInstanceNodeConnected(string InstanceId) { throw NotHere("IsInstanceNodeConnected"); }
    public bool IsNodeSynced(string InstanceId) { throw NotHere("IsNodeSynced"); }
    public string ForceScanStorage(string AdminId, string UserId, bool SetQuota, bool Purge, bool Index) { throw NotHere("ForceScanStorage"); }
    public bool AddOrUpdateResString(string LocalPath, string StringKey, string StringValue) { throw NotHere("AddOrUpdateResString"); }
    public bool SearchDomainExist(Guid DomainId, Guid UserId) { throw NotHere("SearchDomainExist"); }
    public bool AddOrUpdateDocument(Guid DomainId, Guid UserId, string FullPath, string Size) { throw NotHere("AddOrUpdateDocument"); }
    public bool RenameDocuments(Guid DomainId, Guid UserId, string FullPath, string NewName) { throw NotHere("RenameDocuments"); }
    public bool DeleteDocument(Guid DomainId, Guid UserId, string FullPath) { throw NotHere("DeleteDocument"); }
    public string Search(Guid DomainId, Guid UserId, string Field, string Filter, int StartPosition, int PageCount) { throw NotHere("Search"); }
    public bool MoveDocuments(Guid DomainId, Guid UserId, string FullPath, string NewName) { throw NotHere("MoveDocuments"); }
    public bool MoveFolderFiles(Guid DomainId, Guid UserId, string FullPath, string NewName) { throw NotHere("MoveFolderFiles"); }
}
