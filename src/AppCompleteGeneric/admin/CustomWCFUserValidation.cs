/*
 * Checks the user name and password sent to a WCF service and throws SecurityTokenException to
 * refuse them. Validate first accepts the user "local" when its password matches
 * AppCompleteAdminEcoSpace.GetTheLocalGeneratedPWD(). Otherwise it asks ASP.NET Membership, and
 * may also require one of three roles. Every way in, every success and every failure is written
 * with CentralLogging, along with the elapsed seconds.
 */
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.ServiceModel;
using System.Web.Configuration;
using System;
using System.Web.Security;
using System.Linq;
using Eco.Persistence;
using System.Web;

namespace AppCompleteGeneric.admin
{
    public class CustomWCFUserValidation : UserNamePasswordValidator
    {
        public CustomWCFUserValidation() : base() { }

        public override void Validate(string userName, string password)
        {
            // Start time, used only in the log lines to report how many seconds validation took.
            var t0 = DateTime.Now;
            if (userName == null || password == null)
                throw new SecurityTokenException("No user or pwd");
            AppCompleteGenericCommon.Common.CentralLogging($"Membership.ValidateUser enter for {userName}");

            // The "local" account skips Membership and the role check entirely, so it works even
            // when no membership provider is reachable.
            if (userName == "local" && password == AppCompleteAdminEcoSpace.GetTheLocalGeneratedPWD())
            {
                AppCompleteGenericCommon.Common.CentralLogging($"Membership.ValidateUser success for {userName} secs:{(DateTime.Now - t0).Duration().TotalSeconds}");
                return;
            }

            try
            {
                // A false result skips the whole block and falls through to the failure path below
                // the catch.
                if (Membership.ValidateUser(userName, password))
                {
                    using (var timing = new PersistenceTiming("ValidateWCFUser"))
                    {
                        // Roles are checked only when the app-wide setting asks for identification
                        // and a role provider is configured; otherwise a valid Membership login
                        // alone is enough.
                        if (ServicesLogic.AppWideSetting_ServicesRequireIdentification)
                            if (Roles.Provider != null)
                            {
                                var roles = Roles.Provider.GetRolesForUser(userName);
                                // Any one of ServiceUser, SuperAdmin or AppUser passes, and the
                                // empty branch lets it fall through to the success log.
                                if (roles.Contains("ServiceUser") || roles.Contains("SuperAdmin") || roles.Contains("AppUser"))
                                {
                                }
                                else
                                {
                                    AppCompleteGenericCommon.Common.CentralLogging("No WCF access for user(Missing Role) " + userName);
                                    // This exception is caught by the catch below, so the caller
                                    // never sees it and gets the SecurityTokenException from the
                                    // end of the method.
                                    throw new Exception("No WCF access for user(Missing Role) " + userName);
                                }
                            }
                    }

                    AppCompleteGenericCommon.Common.CentralLogging($"Membership.ValidateUser success for {userName} secs:{(DateTime.Now - t0).Duration().TotalSeconds}");
                    return;
                }
            }
            catch (Exception e1)
            {
                // Provider errors and the missing-role exception both end up here. They are logged
                // and swallowed, so control always reaches the failure path.
                AppCompleteGenericCommon.Common.CentralLogging("ValidateUser ", e1);
            }

            userName ??= "null";
            AppCompleteGenericCommon.Common.CentralLogging($"Membership.ValidateUser failed for {userName} secs:{(DateTime.Now - t0).Duration().TotalSeconds} provider:{Membership.Provider.Name}");
            // Every path that did not return ends here, which is how WCF is told that the
            // credentials are refused.
            throw new SecurityTokenException("No WCF access for user " + userName);
        }
    }
}
