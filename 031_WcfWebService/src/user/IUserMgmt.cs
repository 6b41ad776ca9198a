/*
 * Declares the WCF service contract for user management: app and storage listing, per-user
 * metadata, licenses, quota reports, peer shares and their ACLs, login and logout, account
 * creation and deletion, and changes to password, email and name. Each method carries
 * OperationContract and so is exposed as an operation by whatever class implements the interface.
 * Sessions are not allowed, so no per-client state lasts between calls, and many operations take a
 * Token argument instead.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Channels;

using user;

namespace user
{
    /// <summary>
    /// SessionMode.NotAllowed forbids bindings that set up sessions, so an implementation cannot
    /// rely on earlier calls from the same proxy.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.NotAllowed)]
    public interface IUserMgmt
    {        
        /// <summary>
        /// A method added to this interface without OperationContract is not exposed by the
        /// service.
        /// </summary>
        [OperationContract]
        List<AppNode> EnumApps();

        [OperationContract]
        List<AppNode> EnumStorage();

        /// <summary>
        /// The GUID arrives as a string, so a malformed value reaches the implementation instead of
        /// failing during message deserialization.
        /// </summary>
        [OperationContract]
        AppNode GetStorage(string Guid);          

        /// <summary>
        /// Operations taking Token and DomainUser carry the caller's token on every call, since no
        /// session holds it.
        /// </summary>
        [OperationContract]
        MetaResult GetAppsByUser(string Token, string DomainUser);

        [OperationContract]
        MetaResult GetStorageServiceByUser(string Token, string DomainUser);

        [OperationContract]
        MetaResult JsonGetStorageServiceByUser(string Token, string DomainUser);

        /// <summary>
        /// Guid parameters are deserialized by WCF before the call; a value that is not a GUID
        /// fails the message and never reaches the implementation.
        /// </summary>
        [OperationContract]
        Result SetAppsByUser(string Token, string DomainUser, Guid AppGuid, string AppName, bool AddOrDelete);

        [OperationContract]
        Result AddLicense(string Token, string DomainUser, string License);

        [OperationContract]
        Result DeleteLicense(string Token, string DomainUser, string License);

        [OperationContract]
        MetaResult EnumLicense(string Token, string DomainUser);

        [OperationContract]
        Result DisableLicense(string Token, string License);

        [OperationContract]
        QuotaResult ReportChange( bool AddOrDelete, string path, long OldSize, long NewSize);

        [OperationContract]
        string HelloWorldPeer();

        [OperationContract]
        GuidResult PeerAddShare(string Name, string PathLocation, bool IsDir, string Memo, string Password, bool WillExpire, long Minutes, long FileSize);

        [OperationContract]
        PeerShareResult PeerEnumPublishedShare();

        [OperationContract]
        Result PeerRemoveShare(string PathLocation);

        [OperationContract]
        Result PeerAddShareACL(string UserEmail, Guid ShareGuid, bool CanRead, bool CanWrite, bool CanDelete, string Password, long ExpireMinutes);

        [OperationContract]
        Result PeerRemoveShareACL(Guid ShareUid, string UserEmail);

        [OperationContract]
        PeerACLResult PeerEnumShareACL(string PathLocation);

        [OperationContract]
        PeerReceivedResult PeerEnumShareReceived(string UserEmail);

        [OperationContract]
        LoginResult PeerGetToken(string Ticket, string UserEmail);        

        [OperationContract]
        string HelloWorld();

        [OperationContract]
        string Echo(string value);

        /// <summary>
        /// LoginResult is shared by four operations: PeerGetToken, WebLogin, JsonLogin and
        /// GetUserById.
        /// </summary>
        [OperationContract]
        LoginResult WebLogin(string username, string password);

        [OperationContract]
        LoginResult JsonLogin(string username, string password); 

        /// <summary>
        /// WebLogout takes no arguments, so the login it ends is not identified by a parameter.
        /// </summary>
        [OperationContract]
        Result WebLogout();

        [OperationContract]
        Result PutMeta(string DomainUser, string Name, string Value, string Tag);

        [OperationContract]
        MetaResult GetMeta(string DomainUser, string Name, string Tag);

        [OperationContract]
        MetaResult GetAccountInfo(string DomainUser);
        
        [OperationContract]
        Result SetAccountInfo(string AcctInfo);

        [OperationContract]
        Result DeleteMeta(string DomainUser, string Name, string Tag, string Value);       

        /// <summary>
        /// Unlike the static WcfWebService.User method of this name, this operation takes AcctInfo,
        /// has no DomainId and returns Result.
        /// </summary>
        [OperationContract]
        Result RegisterAdminUser(string FirstName,
            string LastName,
            string Email,
            string Password,
            string Organization,
            string AcctInfo);

        [OperationContract]
        Result CreateUser(string FirstName,
            string LastName,
            string Email,
            string Password,
            bool IsAdmin,
            bool CreateHomeDir,
            string AcctInfo);


        /// <summary>
        /// Overloading an operation here would need a distinct OperationContract Name, since WCF
        /// requires unique operation names within a contract.
        /// </summary>
        [OperationContract]
        Result CreateUserEx(string FirstName,
            string LastName,
            string Email,
            string Password,
            bool IsAdmin,
            bool CreateHomeDir,
            string AcctInfo,
            string Desc);

        /// <summary>
        /// Takes no DomainId, unlike the static User.DeleteUser.
        /// </summary>
        [OperationContract]
        Result DeleteUser(string Email, bool Delete);

        [OperationContract]
        EnumUserResult EnumUser(bool NoRoot, string Pattern);

        [OperationContract]
        EnumUserResult SysEnumUser(string Pattern);


        [OperationContract]
        Result AddStorage(string Name, string Value);

        [OperationContract]
        Result DeleteStorage(string Name);

        [OperationContract]
        Result JsonDeleteStorage(string Name);


        [OperationContract]
        QueryUserResult QueryUserInformation(Guid UserGuid);

        [OperationContract]
        QueryUserResult JsonQueryUserInformation(Guid UserGuid);

        /// <summary>
        /// Carries no user identifier, so the account it changes is not chosen by any parameter.
        /// </summary>
        [OperationContract]
        Result UserChangePassword(string OldPassword, string NewPassword);

        [OperationContract]
        Result UserResetPassword(string Username, string NewPassword);

        [OperationContract]
        Result UserGetChangePasswordToken(string Username);

        [OperationContract]
        Result RemoveStorage(string Name);

        [OperationContract]
        Result UserChangeEmail(Guid UserId, String Email);


        [OperationContract]
        LoginResult GetUserById(Guid UserId);

        [OperationContract]
        Result UserChangeName(Guid UserId, String FirstName, String LastName);
    }
}
