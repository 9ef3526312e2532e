/*
 * Handles forms-authentication login, logout and self-registration against the membership store
 * held in the controller's EcoSpace. Login and Register each build a fresh EcoMembershipProvider
 * wired to that EcoSpace. They then validate or create the user, set a session-only auth cookie
 * and redirect to Home/Index. On any failure they redisplay their own view. IdentityExtensions
 * maps both user id and user name to the identity's name, and the two view models carry the
 * validation attributes for the forms.
 */
using System.Web.Security;
using System.Web;
using System;
using System.ComponentModel.DataAnnotations;
using Eco.Handles;
using Eco.Web.AspProviders;
using System.Web.Mvc;
using Eco.Persistence;


namespace AppCompleteGeneric.Controllers
{
    public class AccountController : MDSBaseC
    {
        public AccountController()
        {
        }

        [AllowAnonymous]
        public ActionResult Index()
        {
            return View("Login");
        }

        [AllowAnonymous]
        public ActionResult LogOff()
        {
            // Swaps in an identity with an empty name before signing out, so code running later in
            // this same request no longer sees an authenticated user.
            ControllerContext.HttpContext.User = new System.Security.Principal.GenericPrincipal(new System.Security.Principal.GenericIdentity(string.Empty), null);
            FormsAuthentication.SignOut();
            return View("Login");
        }

        [AllowAnonymous]
        public ActionResult LoginMissingRole()
        {
            ViewBag.MissingRole = "The server requires role for access that your account does not have";
            // Reuses Login with an empty model: Email is null, so no validation is attempted and
            // the login view is shown with the MissingRole message.
            return Login(new LoginViewModel());
        }

        [AllowAnonymous]
        public ActionResult Login(LoginViewModel vm)
        {
            if (vm != null)
            {
                // An empty email skips validation entirely, so a first visit to the form just
                // renders the view.
                if (!string.IsNullOrEmpty(vm.Email))
                {
                    // The provider is set up in code rather than from configuration: it gets this
                    // controller's EcoSpace, and it uses application name "/", the same value
                    // Register uses, so accounts created there are found here.
                    var membershipp = new EcoMembershipProvider();
                    membershipp.InjectEcoSpaceFromOutSide(EcoSpace);
                    membershipp.Initialize("EcoMembershipProvider", new System.Collections.Specialized.NameValueCollection());
                    membershipp.ApplicationName = "/";


                    if (membershipp.ValidateUser(vm.Email, vm.Password))
                    {
                        // Passing false makes the cookie session-only; RememberMe from the view
                        // model is not consulted.
                        FormsAuthentication.SetAuthCookie(vm.Email, false);
                        return RedirectToAction("Index", "Home", null);
                    }
                }
            }
            // Clears the password so a failed attempt is not echoed back into the form.
            vm.Password = "";
            return View("Login", vm);
        }

        [AllowAnonymous]
        public ActionResult Register(RegisterViewModel vm)
        {
            // Registration is refused only when AllowRegistration is explicitly false; a null
            // value allows it.
            if (AllowRegistration != null && !AllowRegistration.Value)
            {
                ViewBag.AllowRegistration = "This Server does not allow registration";
            }
            else
            {
                if (vm != null)
                {
                    if (!string.IsNullOrEmpty(vm.Email))
                    {
                        var membershipp = new EcoMembershipProvider();
                        membershipp.InjectEcoSpaceFromOutSide(EcoSpace);
                        membershipp.Initialize("EcoMembershipProvider", new System.Collections.Specialized.NameValueCollection());
                        membershipp.ApplicationName = "/";

                        // Mismatched passwords skip account creation and fall through to the
                        // Register view.
                        if (vm.Password == vm.ConfirmPassword)
                        {
                            MembershipCreateStatus status;
                            // The email serves as both user name and email address. The question
                            // and answer are empty, the account is approved at once, and the
                            // provider key is null.
                            membershipp.CreateUser(vm.Email, vm.Password, vm.Email, "", "", true, null, out status);
                            if (status == MembershipCreateStatus.Success)
                            {
                                FormsAuthentication.SetAuthCookie(vm.Email, false);
                                return RedirectToAction("Index", "Home", null);
                            }
                        }
                    }
                }
            }
            // Every failure path, including a create status other than Success, ends here with an
            // empty Register view that carries none of the entered data.
            return View("Register");
        }

    }


    /// <summary>
    /// Both user id and user name resolve to the identity's Name, which after Login or Register is
    /// the email given to SetAuthCookie.
    /// </summary>
    public static class IdentityExtensions
    {
        public static string GetUserId(this System.Security.Principal.IIdentity identity)
        {
            return identity.Name;
        }
        public static string GetUserName(this System.Security.Principal.IIdentity identity)
        {
            return identity.Name;
        }
    }


    public class LoginViewModel
    {
        [Required]
        [Display(Name = "User name")]
        public string Email { get; set; }

        [Required]
        [DataType(DataType.Password)]
        [Display(Name = "Password")]
        public string Password { get; set; }

        [Display(Name = "Remember me?")]
        public bool RememberMe { get; set; }
    }


    public class RegisterViewModel
    {
        public RegisterViewModel()
        {
        }
        [Required]
        [EmailAddress]
        [Display(Name = "Email")]
        public string Email { get; set; }

        [Required]
        [StringLength(100, ErrorMessage = "The {0} must be at least {2} characters long.", MinimumLength = 6)]
        [DataType(DataType.Password)]
        [Display(Name = "Password")]
        public string Password { get; set; }

        [DataType(DataType.Password)]
        [Display(Name = "Confirm password")]
        [System.ComponentModel.DataAnnotations.Compare("Password", ErrorMessage = "Not equal")]
        public string ConfirmPassword { get; set; }
    }
}
