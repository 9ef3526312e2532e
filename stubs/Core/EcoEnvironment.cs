// Stand-in for the modelling framework's OCL environment (not available here): the current user
// name that expressions can read, overridable per thread.
using System;

namespace Eco.Ocl.Support
{
    public static class EcoEnvironment
    {
        [ThreadStatic] private static object overriddenUser;
        [ThreadStatic] private static bool overridden;

        /// <summary>The current user: the override of this thread, else the web or process user.</summary>
        public static object UserName
        {
            get
            {
                if (overridden) return overriddenUser;
                var ctx = System.Web.HttpContext.Current;
                string webUser = ctx?.User?.Identity?.IsAuthenticated == true ? ctx.User.Identity.Name : null;
                return webUser ?? Environment.UserName;
            }
        }

        /// <summary>Sets the user and domain for this thread; null, null removes the override.</summary>
        public static void OverrideCurrentUserAndDomainSetting(object user, object domain)
        {
            overridden = user != null || domain != null;
            overriddenUser = user;
        }
    }
}
