/*
 * An empty code-behind; the page's ChangePassword control does all the work.
 */
using System;
using System.Web.UI;

namespace WebApplication6.Account
{
    public partial class ChangePassword : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
