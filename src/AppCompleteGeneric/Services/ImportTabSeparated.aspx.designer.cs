namespace AppCompleteGeneric.Services
{
	public partial class ImportTabSeparated
	{
		protected global::System.Web.UI.WebControls.DropDownList DropDownList1;

		protected global::System.Web.UI.WebControls.TextBox TextBox1;

		protected global::System.Web.UI.WebControls.TextBox TextBoxKey;

		protected global::System.Web.UI.WebControls.FileUpload FileUpload1;

		protected global::System.Web.UI.WebControls.Button Button1;
	}
}
