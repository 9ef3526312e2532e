namespace AppCompleteGeneric.Services
{
	public partial class Excel
	{
		protected global::System.Web.UI.WebControls.DropDownList DropDownList1;

		protected global::System.Web.UI.WebControls.TextBox TextBox1;

		protected global::System.Web.UI.WebControls.TextBox TextBoxMax;

		protected global::System.Web.UI.WebControls.TextBox TextBoxOffset;

		protected global::System.Web.UI.WebControls.TextBox TextBox2;

		protected global::System.Web.UI.WebControls.Button Button1;
	}
}
