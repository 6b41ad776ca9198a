namespace WelreTor
{
    public partial class PartnerAssets
    {
        protected global::System.Web.UI.WebControls.Localize LocFaiToLoaTic;
        protected global::System.Web.UI.WebControls.Localize LocLocSto;
        protected global::System.Web.UI.WebControls.Localize LocS3Sto;
        protected global::System.Web.UI.WebControls.Localize LocOpeSta;
        protected global::System.Web.UI.WebControls.Localize LocGooCloSto;
        protected global::System.Web.UI.WebControls.Localize LocWinAzu;
        protected global::System.Web.UI.WebControls.Localize LocS3Clo;
        protected global::System.Web.UI.WebControls.Localize LocWasSto;
        protected global::System.Web.UI.WebControls.Localize LocNir;
        protected global::System.Web.UI.WebControls.Localize LocOpeStaWitKey;
        protected global::System.Web.UI.WebControls.Localize LocEMCATM2;
        protected global::System.Web.UI.WebControls.Localize LocFal;
        protected global::System.Web.UI.WebControls.Localize LocGoo;
        protected global::System.Web.UI.WebControls.Localize LocPayFai;
        protected global::System.Web.UI.WebControls.Localize LocDis;
        protected global::System.Web.UI.WebControls.Localize LocSkiForSca;
        protected global::System.Web.UI.WebControls.Localize LocFaiToLoa;
        protected global::System.Web.UI.WebControls.Label ErrorMessage;
        protected global::System.Web.UI.WebControls.Label CompanyName;
        protected global::System.Web.UI.WebControls.Label GroupName;
        protected global::System.Web.UI.WebControls.Label ContactName;
        protected global::System.Web.UI.WebControls.Label Phone;
        protected global::System.Web.UI.WebControls.Label Email;
        protected global::System.Web.UI.WebControls.Label SelfHostedLicense;
        protected global::System.Web.UI.WebControls.Label HostedLicense;
        protected global::System.Web.UI.WebControls.Label HostedStorage;
        protected global::System.Web.UI.WebControls.Label AccountStatus;
        protected global::System.Web.UI.WebControls.Label PaypalId;
        protected global::System.Web.UI.WebControls.Label AssignedAgent;
        protected global::System.Web.UI.WebControls.Label RecentTickets;
        protected global::System.Web.UI.WebControls.Label CloudBackupAllowed;
        protected global::System.Web.UI.WebControls.Repeater TicketRepeater;
        protected global::System.Web.UI.WebControls.TextBox NewSelfHostLic;
        protected global::System.Web.UI.WebControls.TextBox NewHostLic;
        protected global::System.Web.UI.WebControls.TextBox NewStorageLic;
        protected global::System.Web.UI.WebControls.DropDownList NewPartnerStatus;
        protected global::System.Web.UI.WebControls.TextBox GroupId;
        protected global::System.Web.UI.WebControls.DropDownList CloudBackupStatus;
        protected global::System.Web.UI.WebControls.DropDownList NewAgent;
        protected global::System.Web.UI.WebControls.LinkButton ApplySettingBtn;
        protected global::System.Web.UI.WebControls.Repeater UsersRepeater;
        protected global::System.Web.UI.WebControls.Repeater UsersRepeater1;
        protected global::System.Web.UI.WebControls.HiddenField HiddenFieldCompanyId;
        protected global::System.Web.UI.WebControls.Localize StrDaysAgo;
        protected global::System.Web.UI.WebControls.Localize StrHoursAgo;
        protected global::System.Web.UI.WebControls.Localize StrMinsAgo;
        protected global::System.Web.UI.WebControls.Localize StrLessMin;
        protected global::System.Web.UI.WebControls.Localize StrNever;
    }
}
