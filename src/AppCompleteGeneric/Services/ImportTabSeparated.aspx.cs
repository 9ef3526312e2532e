/*
 * Copies an uploaded tab-separated file into memory and passes it to
 * ServiceExcel.ImportTabSeparated as a local call.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.IO;

namespace AppCompleteGeneric.Services
{
	public partial class ImportTabSeparated : System.Web.UI.Page
	{
		protected void Page_Load(object sender, EventArgs e)
		{
		}

		protected void Button1_Click(object sender, EventArgs e)
		{
			if (FileUpload1 != null && FileUpload1.HasFile)
			{
				ServiceExcel se = new ServiceExcel();

                MemoryStream ms = new MemoryStream();
                FileUpload1.FileContent.CopyTo(ms);
                se.SetIsLocalCall();

                // Key matching is requested only when TextBoxKey is non-empty.
                se.ImportTabSeparated(ms.ToArray(), DropDownList1.Text, TextBox1.Text, false == string.IsNullOrEmpty(TextBoxKey.Text), TextBoxKey.Text);
			}
		}
	}
}
