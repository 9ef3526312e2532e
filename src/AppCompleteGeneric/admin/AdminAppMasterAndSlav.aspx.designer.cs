namespace AppCompleteGeneric.admin
{
    public partial class AdminAppMasterAndSlav
    {
        protected global::Eco.Web.UI.WebControls.EcoSpaceManager EcoSpaceManager1;
        protected global::Eco.Web.UI.WebControls.EcoDataSource EcoDataSource1;
        protected global::SomeNameSpace.ViewModelUserControlASPNET ViewModelUserControlASPNET;
        protected global::System.Web.UI.WebControls.Button ButtonSubmit;
    }
}
