/*
 * Handles user registration and enforces the GlobalSettings TurnOffRegistration flag at two
 * points. A static handler on the membership provider decides whether a new user may be added.
 * After creation, RegisterUser_CreatedUser rereads the flag and, if it is set, locks out the new
 * account and throws. Otherwise it signs the user in and redirects, with IsLocalUrl ensuring that
 * only a local return URL is followed.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Web.Security;
using System.Web.UI;
using AppCompleteGeneric;
using Eco.ObjectRepresentation;
using Eco.Services;
using Eco.Web.AspProviders;
using WebApplication6;

namespace WebApplication6.Account
{
    public partial class Register : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            string returnUrl = Request.QueryString["ReturnUrl"];
            RegisterUser.ContinueDestinationPageUrl = IsLocalUrl(returnUrl) ? returnUrl : null;
        }

        /// <summary>
        /// Returns true only for relative URLs that stay on this site. For example, '~/Home.aspx'
        /// becomes '/Home.aspx' and passes, while '//host/x', '/\x' and '\x' are rejected because
        /// browsers can resolve them to another host. Absolute URLs fail the relative-URI check.
        /// </summary>
        private static bool IsLocalUrl(string url)
        {
            if (String.IsNullOrEmpty(url))
                return false;
            if (url.StartsWith("~/", StringComparison.Ordinal))
                url = url.Substring(1);
            if (url.StartsWith("//", StringComparison.Ordinal) || url.StartsWith("/\\", StringComparison.Ordinal) || url.StartsWith("\\", StringComparison.Ordinal))
                return false;
            return Uri.IsWellFormedUriString(url, UriKind.Relative);
        }

        /// <summary>
        /// Subscribes the handler once per application domain, when the Register type is first
        /// used.
        /// </summary>
        static Register()
        {
            EcoMembershipProvider.OnCheckAllowedToRegister += EcoMembershipProvider_OnCheckAllowedToRegister;
        }

        private static void EcoMembershipProvider_OnCheckAllowedToRegister(object sender, CheckAllowedToRegisterArgs e)
        {
            // Registration is allowed by default and refused only when the model has
            // GlobalSettings and TurnOffRegistration is explicitly true, so a null flag allows it.
            e.YesOkToAddNewUser = true;
            if (e.EcoSpace.TypeSystem.GetClassifierByName("GlobalSettings") != null) // Size of model matters.. don't check if model is empty
            {
                GlobalSettings gsTyped = (GlobalSettings)EcoServiceHelper.GetOclService(e.EcoSpace).Evaluate("GlobalSettings.oclSingleton").Value;
                if (gsTyped.TurnOffRegistration.HasValue)
                {
                    e.YesOkToAddNewUser = !gsTyped.TurnOffRegistration.Value;
                }
            }
        }
        protected void RegisterUser_CreatedUser(object sender, EventArgs e)
        {
            // apply lock-out on server side
            var ecoSpace = AppCompleteAdminEcoSpace.Borrow();
            try
            {
                ecoSpace.Active = true;
                ecoSpace.Refresh();
                var gs = (GlobalSettings)EcoServiceHelper.GetOclService(ecoSpace).Evaluate("GlobalSettings.oclSingleton").Value;
                if (gs.TurnOffRegistration.HasValue && gs.TurnOffRegistration.Value)
                {
                    // Do lock-out and update asp-user table
                    string userName = RegisterUser.UserName;
                    // Matching is by name, so every stored user with this name is locked, and the
                    // changes are saved before the throw so that they persist.
                    var aspUsers = EcoServiceHelper.GetOclService(ecoSpace).Evaluate("ASP_User.allinstances").GetAsIList<ASP_User>().Where(u => u.Name == userName).ToList();

                    foreach (var user in aspUsers)
                    {
                        user.IsLockedOut = true;
                        user.IsApproved = false;
                        user.FailedPasswordAttemptCount = 100;
                        user.Comment = "Tried to gain access by register when TurnOffRegistration is true";
                    }
                    ecoSpace.UpdateDatabase();

                    throw new Exception("The server does not allow registrations. The flag TurnOffRegistration is set to true in GlobalSettings");
                }
            }
            finally
            {
                // This runs even when the exception is thrown, so the borrowed space is always
                // returned.
                AppCompleteAdminEcoSpace.BorrowedReturn(ecoSpace);
                ecoSpace = null;
            }

            // This is reached only when registration is allowed, and the cookie is not persistent.
            FormsAuthentication.SetAuthCookie(RegisterUser.UserName, false /* createPersistentCookie */);

            string continueUrl = RegisterUser.ContinueDestinationPageUrl;
            if (String.IsNullOrEmpty(continueUrl) || !IsLocalUrl(continueUrl))
            {
                continueUrl = "~/";
            }
            Response.Redirect(continueUrl);
        }
    }
}
