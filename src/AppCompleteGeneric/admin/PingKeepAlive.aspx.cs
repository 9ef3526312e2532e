/*
 * Serves an ASP.NET page whose load handler does nothing, so a request just runs the standard page
 * lifecycle.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace AppCompleteGeneric.admin
{
  public partial class PingKeepAlive : System.Web.UI.Page
  {

    protected void Page_Load(object sender, System.EventArgs e)
    {
    }
  }
}
