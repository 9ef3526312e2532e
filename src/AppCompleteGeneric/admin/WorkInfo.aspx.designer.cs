namespace AppCompleteGeneric.admin
{
    public partial class WorkInfo1
    {
        protected global::System.Web.UI.WebControls.Table Table1;
    }
}
