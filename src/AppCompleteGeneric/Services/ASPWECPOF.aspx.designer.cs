namespace AppCompleteGeneric.Services
{
	public partial class ASPWECPOF
	{
		protected global::System.Web.UI.WebControls.DropDownList DropDownList1;

		protected global::System.Web.UI.WebControls.Menu NavigationMenu;

		protected global::Eco.Web.UI.WebControls.EcoSpaceManager EcoSpaceManager1;

		protected global::Eco.Web.UI.WebControls.EcoDataSource EcoDataSource1;

		protected global::Eco.Web.UI.WebControls.EcoDataSource EcoDataSource2;

		protected global::System.Web.UI.WebControls.Panel modalViewModelPanel;

		protected global::SomeNameSpace.ViewModelUserControlASPNET ViewModelUserControlASPNET_Modality;

		protected global::System.Web.UI.WebControls.Button ButtonOk;

		protected global::System.Web.UI.WebControls.Button ButtonCancel;

		protected global::SomeNameSpace.ViewModelUserControlASPNET ViewModelUserControlASPNET_Normal;

		protected global::System.Web.UI.WebControls.Panel commandbuttonslist;
	}
}
