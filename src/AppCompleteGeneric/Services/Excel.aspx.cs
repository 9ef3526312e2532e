/*
 * Builds a spreadsheet through ServiceExcel from the dropdown and text-box values, then sends it
 * as an .ods attachment named after TextBox2.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Eco.ObjectRepresentation;

namespace AppCompleteGeneric.Services
{
	public partial class Excel : System.Web.UI.Page
	{
		protected void Page_Load(object sender, EventArgs e)
		{
		}

		protected void Button1_Click(object sender, EventArgs e)
		{
			ServiceExcel se = new ServiceExcel();
			// int.Parse throws on a non-numeric maximum or offset.
			byte[] content = se.GetExcelDoc(DropDownList1.SelectedValue, TextBox1.Text, TextBox2.Text, int.Parse(TextBoxMax.Text), int.Parse(TextBoxOffset.Text));

			Response.Clear();
			Response.ContentType = "application/octet-stream";
			// The filename is percent-encoded in the UTF-8 form; for example, "a b" gives
			// excel_a%20b.ods.
			Response.AddHeader("Content-Disposition", "attachment; filename*=UTF-8''" + Uri.EscapeDataString("excel_" + TextBox2.Text + ".ods"));

			Response.OutputStream.Write(content, 0, content.Length);
			Response.Flush();
			Response.Close();
		}
	}
}
