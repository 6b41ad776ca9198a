namespace WelreTor
{
    public partial class AddExcludedFolder
    {
        protected global::System.Web.UI.WebControls.Localize LocFaiToAddTas;
        protected global::System.Web.UI.WebControls.Localize LocFaiToAddExcFol;
        protected global::System.Web.UI.WebControls.Localize LocFaiToLoaFol;
        protected global::System.Web.UI.WebControls.Localize Localize1;
        protected global::System.Web.UI.WebControls.Label ErrorMsg;
        protected global::System.Web.UI.WebControls.TextBox Location;
        protected global::System.Web.UI.WebControls.Button OkBtn;
        protected global::System.Web.UI.WebControls.Button CancelBTn;
        protected global::System.Web.UI.WebControls.Repeater FolderList;
        protected global::System.Web.UI.WebControls.Button Browse;
        protected global::System.Web.UI.WebControls.HiddenField CurrentParentFolder;
        protected global::System.Web.UI.WebControls.Localize Localize2;
        protected global::System.Web.UI.WebControls.Localize Localize3;
        protected global::System.Web.UI.WebControls.TextBox NewFolderName;
        protected global::System.Web.UI.WebControls.RequiredFieldValidator reqName;
        protected global::System.Web.UI.WebControls.Button CreateButtonNow;
        protected global::System.Web.UI.WebControls.Button CancelChange;
        protected global::System.Web.UI.WebControls.HiddenField InstanceId;
        protected global::System.Web.UI.WebControls.HiddenField AttachFolderName;
    }
}
