namespace WebApplication6.Account
{
    public partial class ChangePassword
    {
        protected global::System.Web.UI.WebControls.ChangePassword ChangeUserPassword;
    }
}
