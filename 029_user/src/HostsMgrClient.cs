[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
public class HostsMgrClient : System.ServiceModel.ClientBase<IHostsMgr>, IHostsMgr {
    
    public HostsMgrClient() {
    }
    
    public HostsMgrClient(string endpointConfigurationName) : 
            base(endpointConfigurationName) {
    }
    
    public HostsMgrClient(string endpointConfigurationName, string remoteAddress) : 
            base(endpointConfigurationName, remoteAddress) {
    }
    
    public HostsMgrClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
            base(endpointConfigurationName, remoteAddress) {
    }
    
    public HostsMgrClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
            base(binding, remoteAddress) {
    }
    
    public string RegisterHost(string Host, string Ip) {
        return base.Channel.RegisterHost(Host, Ip);
    }
    
    public string AddLocalUser(string UserName, string Password) {
        return base.Channel.AddLocalUser(UserName, Password);
    }
    
    public string AddOrUpdateAccountSetting(string ClusterId, string Name, string Value) {
        return base.Channel.AddOrUpdateAccountSetting(ClusterId, Name, Value);
    }
    
    public string GetAccountSetting(string ClusterId, string Name, string Value) {
        return base.Channel.GetAccountSetting(ClusterId, Name, Value);
    }
    
    public bool IsInstanceNodeConnected(string InstanceId) {
        return base.Channel.IsInstanceNodeConnected(InstanceId);
    }
    
    public bool IsNodeSynced(string InstanceId) {
        return base.Channel.IsNodeSynced(InstanceId);
    }
    
    public bool SearchDomainExist(System.Guid DomainId, System.Guid UserId) {
        return base.Channel.SearchDomainExist(DomainId, UserId);
    }
    
    public bool AddOrUpdateDocument(System.Guid DomainId, System.Guid UserId, string FullPath, string Size) {
        return base.Channel.AddOrUpdateDocument(DomainId, UserId, FullPath, Size);
    }
    
    public bool RenameDocuments(System.Guid DomainId, System.Guid UserId, string FullPath, string NewName) {
        return base.Channel.RenameDocuments(DomainId, UserId, FullPath, NewName);
    }
    
    public bool DeleteDocument(System.Guid DomainId, System.Guid UserId, string FullPath) {
        return base.Channel.DeleteDocument(DomainId, UserId, FullPath);
    }
    
    public string Search(System.Guid DomainId, System.Guid UserId, string Field, string Filter, int StartPosition, int PageCount) {
        return base.Channel.Search(DomainId, UserId, Field, Filter, StartPosition, PageCount);
    }
    
    public bool MoveDocuments(System.Guid DomainId, System.Guid UserId, string FullPath, string NewName) {
        return base.Channel.MoveDocuments(DomainId, UserId, FullPath, NewName);
    }
    
    public bool MoveFolderFiles(System.Guid DomainId, System.Guid UserId, string FullPath, string NewName) {
        return base.Channel.MoveFolderFiles(DomainId, UserId, FullPath, NewName);
    }
    
    public bool AddAuditTrace(System.Guid DomainId, string UserId, string UserEmail, string FullName, string action, string Trace) {
        return base.Channel.AddAuditTrace(DomainId, UserId, UserEmail, FullName, action, Trace);
    }
    
    public string SearchAudit(System.Guid DomainId, System.Guid UserId, string Field, string Filter, int StartPosition, int PageCount) {
        return base.Channel.SearchAudit(DomainId, UserId, Field, Filter, StartPosition, PageCount);
    }
    
    public string ForceScanStorage(string AdminId, string UserId, bool SetQuota, bool Purge, bool Index) {
        return base.Channel.ForceScanStorage(AdminId, UserId, SetQuota, Purge, Index);
    }
    
    public bool AddOrUpdateResString(string LocalPath, string StringKey, string StringValue) {
        return base.Channel.AddOrUpdateResString(LocalPath, StringKey, StringValue);
    }
    
    public string BrandWindowsClientPackage(string Path) {
        return base.Channel.BrandWindowsClientPackage(Path);
    }
}
