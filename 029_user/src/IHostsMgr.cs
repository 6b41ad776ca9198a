using System;
using System.CodeDom.Compiler;
using System.ServiceModel;

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[ServiceContractAttribute(ConfigurationName="IHostsMgr")]
public interface IHostsMgr
{
    [OperationContractAttribute(Action="http://tempuri.org/IHostsMgr/RegisterHost", ReplyAction="http://tempuri.org/IHostsMgr/RegisterHostResponse")]
    string RegisterHost(string Host, string Ip);
    
    [OperationContractAttribute(Action="http://tempuri.org/IHostsMgr/AddLocalUser", ReplyAction="http://tempuri.org/IHostsMgr/AddLocalUserResponse")]
    string AddLocalUser(string UserName, string Password);
    
    [OperationContractAttribute(Action="http://tempuri.org/IHostsMgr/AddOrUpdateAccountSetting", ReplyAction="http://tempuri.org/IHostsMgr/AddOrUpdateAccountSettingResponse")]
    string AddOrUpdateAccountSetting(string ClusterId, string Name, string Value);
    
    [OperationContractAttribute(Action="http://tempuri.org/IHostsMgr/GetAccountSetting", ReplyAction="http://tempuri.org/IHostsMgr/GetAccountSettingResponse")]
    string GetAccountSetting(string ClusterId, string Name, string Value);
    
    [OperationContractAttribute(Action="http://tempuri.org/IHostsMgr/IsInstanceNodeConnected", ReplyAction="http://tempuri.org/IHostsMgr/IsInstanceNodeConnectedResponse")]
    bool IsInstanceNodeConnected(string InstanceId);
    
    [OperationContractAttribute(Action="http://tempuri.org/IHostsMgr/IsNodeSynced", ReplyAction="http://tempuri.org/IHostsMgr/IsNodeSyncedResponse")]
    bool IsNodeSynced(string InstanceId);
    
    [OperationContractAttribute(Action="http://tempuri.org/IHostsMgr/SearchDomainExist", ReplyAction="http://tempuri.org/IHostsMgr/SearchDomainExistResponse")]
    bool SearchDomainExist(System.Guid DomainId, System.Guid UserId);
    
    [OperationContractAttribute(Action="http://tempuri.org/IHostsMgr/AddOrUpdateDocument", ReplyAction="http://tempuri.org/IHostsMgr/AddOrUpdateDocumentResponse")]
    bool AddOrUpdateDocument(System.Guid DomainId, System.Guid UserId, string FullPath, string Size);
    
    [OperationContractAttribute(Action="http://tempuri.org/IHostsMgr/RenameDocuments", ReplyAction="http://tempuri.org/IHostsMgr/RenameDocumentsResponse")]
    bool RenameDocuments(System.Guid DomainId, System.Guid UserId, string FullPath, string NewName);
    
    [OperationContractAttribute(Action="http://tempuri.org/IHostsMgr/DeleteDocument", ReplyAction="http://tempuri.org/IHostsMgr/DeleteDocumentResponse")]
    bool DeleteDocument(System.Guid DomainId, System.Guid UserId, string FullPath);
    
    [OperationContractAttribute(Action="http://tempuri.org/IHostsMgr/Search", ReplyAction="http://tempuri.org/IHostsMgr/SearchResponse")]
    string Search(System.Guid DomainId, System.Guid UserId, string Field, string Filter, int StartPosition, int PageCount);
    
    [OperationContractAttribute(Action="http://tempuri.org/IHostsMgr/MoveDocuments", ReplyAction="http://tempuri.org/IHostsMgr/MoveDocumentsResponse")]
    bool MoveDocuments(System.Guid DomainId, System.Guid UserId, string FullPath, string NewName);
    
    [OperationContractAttribute(Action="http://tempuri.org/IHostsMgr/MoveFolderFiles", ReplyAction="http://tempuri.org/IHostsMgr/MoveFolderFilesResponse")]
    bool MoveFolderFiles(System.Guid DomainId, System.Guid UserId, string FullPath, string NewName);
    
    [OperationContractAttribute(Action="http://tempuri.org/IHostsMgr/AddAuditTrace", ReplyAction="http://tempuri.org/IHostsMgr/AddAuditTraceResponse")]
    bool AddAuditTrace(System.Guid DomainId, string UserId, string UserEmail, string FullName, string action, string Trace);
    
    [OperationContractAttribute(Action="http://tempuri.org/IHostsMgr/SearchAudit", ReplyAction="http://tempuri.org/IHostsMgr/SearchAuditResponse")]
    string SearchAudit(System.Guid DomainId, System.Guid UserId, string Field, string Filter, int StartPosition, int PageCount);
    
    [OperationContractAttribute(Action="http://tempuri.org/IHostsMgr/ForceScanStorage", ReplyAction="http://tempuri.org/IHostsMgr/ForceScanStorageResponse")]
    string ForceScanStorage(string AdminId, string UserId, bool SetQuota, bool Purge, bool Index);
    
    [OperationContractAttribute(Action="http://tempuri.org/IHostsMgr/AddOrUpdateResString", ReplyAction="http://tempuri.org/IHostsMgr/AddOrUpdateResStringResponse")]
    bool AddOrUpdateResString(string LocalPath, string StringKey, string StringValue);
    
    [OperationContractAttribute(Action="http://tempuri.org/IHostsMgr/BrandWindowsClientPackage", ReplyAction="http://tempuri.org/IHostsMgr/BrandWindowsClientPackageResponse")]
    string BrandWindowsClientPackage(string Path);
}
