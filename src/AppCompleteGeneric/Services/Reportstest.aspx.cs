/*
 * Page that builds a link to GetReport.ashx from the dropdown and two text boxes, then shows the
 * URL as the link text.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.ServiceModel.Web;
using Eco.UmlRt;
using Eco.ObjectRepresentation;
using Eco.ViewModel.Runtime;

namespace AppCompleteGeneric.Services
{
    public class Reports : System.Web.UI.Page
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
            // The three parts are joined with hyphens; for example R, 5 and 7 give id=R-5-7.
            HyperLink1.NavigateUrl = "GetReport.ashx?id=" + DropDownList1.SelectedValue + "-" + TextBox1.Text + "-" + TextBox2.Text;
            HyperLink1.Text = HyperLink1.NavigateUrl;
        }

    }
}
