namespace AppCompleteGeneric.admin
{
  public partial class PingKeepAlive
  {
    protected global::System.Web.UI.HtmlControls.HtmlForm form1;
  }
}
