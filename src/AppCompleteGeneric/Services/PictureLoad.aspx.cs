/*
 * Page that builds a link to GetImage.ashx from the dropdown and two text boxes, then shows the
 * URL as the link text.
 */
using System;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace AppCompleteGeneric.Services
{
    public class PictureLoad : System.Web.UI.Page
    {
        protected DropDownList DropDownList1;
        protected TextBox TextBox1;
        protected TextBox TextBox2;
        protected Button Button1;
        protected HyperLink HyperLink1;

        protected void Page_Load(object sender, EventArgs e)
        {
        }

        protected void Button1_Click(object sender, EventArgs e)
        {
            // The three parts are joined with hyphens; for example A, 1 and 2 give id=A-1-2.
            HyperLink1.NavigateUrl = "GetImage.ashx?id=" + DropDownList1.SelectedValue + "-" + TextBox1.Text + "-" + TextBox2.Text;
            HyperLink1.Text = HyperLink1.NavigateUrl;
        }
    }
}
