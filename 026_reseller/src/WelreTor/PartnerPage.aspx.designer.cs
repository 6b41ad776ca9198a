namespace WelreTor
{
    public partial class PartnersPage
    {
        protected global::System.Web.UI.WebControls.Localize LocQUAParFou;
        protected global::System.Web.UI.WebControls.Localize LocUnl;
        protected global::System.Web.UI.WebControls.Localize LocFaiToLoaResLis;
        protected global::System.Web.UI.WebControls.Localize LocInvPar;
        protected global::System.Web.UI.WebControls.Localize LocNUMOfTOTParFou;
        protected global::System.Web.UI.WebControls.Label UserCount;
        protected global::System.Web.UI.WebControls.Label ErrorMsg;
        protected global::System.Web.UI.WebControls.DropDownList FieldList;
        protected global::System.Web.UI.WebControls.DropDownList OpList;
        protected global::System.Web.UI.WebControls.TextBox Contains;
        protected global::System.Web.UI.WebControls.Button Button1;
        protected global::System.Web.UI.WebControls.LinkButton MosTicketBtn;
        protected global::System.Web.UI.WebControls.Button DeleteTenant;
        protected global::System.Web.UI.WebControls.HiddenField PageDomainId;
        protected global::System.Web.UI.WebControls.HiddenField Admin;
        protected global::System.Web.UI.WebControls.Button ApproveReseller;
        protected global::System.Web.UI.WebControls.Repeater UsersRepeater;
    }
}
