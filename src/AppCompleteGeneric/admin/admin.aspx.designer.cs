namespace AppCompleteGeneric.admin
{
    public partial class admin
    {
        protected global::System.Web.UI.WebControls.Button ButtonUseSLLSetting;
        protected global::System.Web.UI.WebControls.Button ButtonNoSSLSettin;
        protected global::System.Web.UI.WebControls.Label LabelVersion;
        protected global::System.Web.UI.WebControls.Label LabelLatestVersion;
        protected global::System.Web.UI.WebControls.Literal versionLiteral;
    }
}
