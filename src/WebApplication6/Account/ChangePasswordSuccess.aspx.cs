/*
 * An empty code-behind for the page shown after a password change.
 */
using System;
using System.Web.UI;

namespace WebApplication6.Account
{
    public partial class ChangePasswordSuccess : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
