namespace userlib.Email.DefaultEmailTemplates.subject {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class emailsubject {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal emailsubject() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("userlib.Email.DefaultEmailTemplates.subject.emailsubject", typeof(emailsubject).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ${name} verification code.
        /// </summary>
        internal static string Brand_2FACodeSub {
            get {
                return ResourceManager.GetString("Brand_2FACodeSub", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ${name} Admin Password Reset.
        /// </summary>
        internal static string Brand_AdminResetPwdSub {
            get {
                return ResourceManager.GetString("Brand_AdminResetPwdSub", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ${name} data sent you recently.
        /// </summary>
        internal static string Brand_DailyAdminEmailSub {
            get {
                return ResourceManager.GetString("Brand_DailyAdminEmailSub", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Your ${name} email has been changed.
        /// </summary>
        internal static string Brand_EmailUpdatedSub {
            get {
                return ResourceManager.GetString("Brand_EmailUpdatedSub", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Encrypted email access password | ${name}.
        /// </summary>
        internal static string Brand_EncryptedEmailPwdSub {
            get {
                return ResourceManager.GetString("Brand_EncryptedEmailPwdSub", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ${name} speed test results.
        /// </summary>
        internal static string Brand_FastSub {
            get {
                return ResourceManager.GetString("Brand_FastSub", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ${name} Feedback.
        /// </summary>
        internal static string Brand_FCSubject {
            get {
                return ResourceManager.GetString("Brand_FCSubject", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Encrypted email access password.
        /// </summary>
        internal static string Brand_FileRequestPWDSub {
            get {
                return ResourceManager.GetString("Brand_FileRequestPWDSub", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remove all the files in the shared link folder.
        /// </summary>
        internal static string Brand_FolderPurgeSub {
            get {
                return ResourceManager.GetString("Brand_FolderPurgeSub", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ${name} sign in notification.
        /// </summary>
        internal static string Brand_NewDeviceSub {
            get {
                return ResourceManager.GetString("Brand_NewDeviceSub", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to New ${name} sign in.
        /// </summary>
        internal static string Brand_NewSigninSub {
            get {
                return ResourceManager.GetString("Brand_NewSigninSub", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} Item(s) has been uploaded to your shared folder.
        /// </summary>
        internal static string Brand_NotifyUploadSubN {
            get {
                return ResourceManager.GetString("Brand_NotifyUploadSubN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Public Link Expiration Alert.
        /// </summary>
        internal static string Brand_PubLinkExpireSub {
            get {
                return ResourceManager.GetString("Brand_PubLinkExpireSub", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} has sent you a file.
        /// </summary>
        internal static string Brand_ReceiveFileSub {
            get {
                return ResourceManager.GetString("Brand_ReceiveFileSub", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Upload ${name} file request.
        /// </summary>
        internal static string Brand_ReqFileSub {
            get {
                return ResourceManager.GetString("Brand_ReqFileSub", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Shared File/Folder Expiration Alert.
        /// </summary>
        internal static string Brand_ShareExpireSub {
            get {
                return ResourceManager.GetString("Brand_ShareExpireSub", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Encrypted link share access password.
        /// </summary>
        internal static string Brand_SharePWDSub {
            get {
                return ResourceManager.GetString("Brand_SharePWDSub", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Your ${name} storage is nearing capacity.
        /// </summary>
        internal static string Brand_StorageApproachingQuota {
            get {
                return ResourceManager.GetString("Brand_StorageApproachingQuota", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Backup status update.
        /// </summary>
        internal static string Brand_SyncTaskSubject {
            get {
                return ResourceManager.GetString("Brand_SyncTaskSubject", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ${name} Password Reset.
        /// </summary>
        internal static string Brand_UserResetPwdSub {
            get {
                return ResourceManager.GetString("Brand_UserResetPwdSub", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Welcome to ${name} | Administrator Account.
        /// </summary>
        internal static string Brand_WelcomeAdminSub {
            get {
                return ResourceManager.GetString("Brand_WelcomeAdminSub", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Welcome to ${name} Guest Account.
        /// </summary>
        internal static string Brand_WelcomeGuestUserSub {
            get {
                return ResourceManager.GetString("Brand_WelcomeGuestUserSub", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Welcome to ${name}.
        /// </summary>
        internal static string Brand_WelcomeShareSub {
            get {
                return ResourceManager.GetString("Brand_WelcomeShareSub", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Welcome to ${name} | User Account.
        /// </summary>
        internal static string Brand_WelcomeSubUserSub {
            get {
                return ResourceManager.GetString("Brand_WelcomeSubUserSub", resourceCulture);
            }
        }
    }
}
