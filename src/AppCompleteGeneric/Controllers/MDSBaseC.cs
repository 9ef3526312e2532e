/*
 * Base MVC controller that checks the server and the current user before every action. Level-zero
 * checks look at the environment: SSL, the embedded database file, the config file, and whether a
 * borrowed admin ecospace can be activated. The first failure becomes an op code and message, and
 * the request is sent to Setup. If those pass, level-one checks read GlobalSettings, fill ViewBag
 * values, push identification settings into ServicesLogic and decide whether the user has a needed
 * role. A static flag and lock, shared by every instance, allow only one admin-database evolution
 * per process.
 */
using System.Web.Mvc;
using Eco.MVC;
using Eco.ObjectRepresentation;
using Microsoft.AspNet.Identity;

namespace AppCompleteGeneric.Controllers
{
    public class MDSBaseC : ModelDrivenControllerBase<AppCompleteAdminEcoSpace>
    {
        /// <summary>
        /// Every derived controller gets the same membership application name, ecospace provider
        /// and CSS-grid rendering default when it is constructed.
        /// </summary>
        public MDSBaseC()
            : base()
        {
            System.Web.Security.Membership.ApplicationName = "/";
            EcoSpaceProvider = new TheAdminEcoSpaceProvider();
            RenderSettings.UseCSSGridByDefault = true;
        }

        protected override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            string op;
            string message;
            // Level zero runs before the base handling; an empty op after the call means every
            // level-zero check passed.
            SanityCheckPriorToAccess_DoLevelZeroChecks(out op, out message);
            if (!string.IsNullOrEmpty(op))
            {
                var d = new System.Web.Routing.RouteValueDictionary();
                d.Add("op", op);
                d.Add("message", message);
                // Setting Result stops the action from running, so for example op "nodatabase"
                // sends the request to Setup/Index with op=nodatabase and an empty message.
                filterContext.Result = RedirectToAction("Index", "Setup", d);
                return;
            }
            else
            {
                // ReSharper disable once RedundantBaseQualifier
                base.OnActionExecuting(filterContext);
                // Level one is reached only when level zero returned an empty op, and it runs
                // after the base handling.
                if (!SanityCheckPriorToAccess_DoLevelOneChecks())
                {
                    // AccountController is exempt because LoginMissingRole is itself an Account
                    // action, so redirecting there would send the request round in a loop.
                    if (!(filterContext.Controller is AccountController))
                    {
                        // missing role - have them login instead
                        filterContext.Result = RedirectToAction("LoginMissingRole", "Account");
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure sets op and returns. When op stays
        /// empty, ViewBag.InfoAboutConnection has been filled with the SSL note and the build
        /// version.
        /// </summary>
        internal void SanityCheckPriorToAccess_DoLevelZeroChecks(out string op, out string message)
        {
            op = "";
            message = "";
            // This fails only for a non-secure request to a server configured for SSL; a plain
            // request to a server without SSL passes.
            if (!Request.IsSecureConnection)
            {
                if (AppCompleteGenericCommon.Common.ServerUsesSSL())
                {
                    op = "notsecure";
                    return;
                }
            }

            //0: File based db exists - or nodatabase
            try
            {
                string dbFileName = Eco.MVC.MapPathService.MapPath("~/App_Data") + @"/DatabaseCompact.sdf";
                // Only one database file is checked: the VistaDB file when that flag is set,
                // otherwise the SQL Compact file.
                if (AppCompleteGenericCommon.Common.GetEmbeddedDBIsVistaDBNotCompact())
                    dbFileName = Eco.MVC.MapPathService.MapPath("~/App_Data") + @"/DatabaseVistaDB.vdb6";
                if (!System.IO.File.Exists(dbFileName))
                {
                    op = "nodatabase";
                    message = "";
                    return;
                }
            }
            catch (System.Exception e)
            {
                // In this branch op carries descriptive text rather than a short code, and the
                // exception is logged.
                op = "Issue with embedded db";
                message = e.Message;
                AppCompleteGenericCommon.Common.CentralLogging(op, e);
                return;
            }

            //0.1 Check we have a config file
            if (!System.IO.File.Exists(Eco.MVC.MapPathService.MapPath("~/App_Data") + @"/WebServices_ActualWFC.Config"))
            {
                op = "missingconfig";
                message = "";
                return;
            }

            //1: check if ssl - a bit more likley mistake that db missing
            if (AppCompleteGenericCommon.Common.ServerUsesSSL())
                ViewBag.InfoAboutConnection = " The server works securly over SSL";
            else
                ViewBag.InfoAboutConnection = " The server does not use SSL - this is a security risk in a public environment as Azure - but ok on localhost";

            // ReSharper disable once PossibleNullReferenceException
            ViewBag.InfoAboutConnection += " Version " + AppCompleteAdminEcoSpace.BuildDate();

            bool ok = false;
            AppCompleteAdminEcoSpace ecoSpace = null;

            try
            {
                //1.1: probe admindb by activating the ecospace
                ecoSpace = AppCompleteAdminEcoSpace.Borrow(true);
                // Activating the borrowed ecospace is what probes the admin database; failure
                // lands in the catch below.
                ecoSpace.Active = true;
            }
            catch (System.Exception e)
            {
                AppCompleteGenericCommon.Common.CentralLogging("If we always fail to activate - check if you have HardServerUrl.xml set and it is not wrong");
                string trustText = "trust relationship";
                bool trustIssue = false;
                // The trust text is searched in the exception message and in up to two levels of
                // inner exceptions.
                if (e.InnerException != null)
                {
                    if (e.InnerException.Message.Contains(trustText))
                        trustIssue = true;
                    else if (e.InnerException.InnerException != null && e.InnerException.InnerException.Message.Contains(trustText))
                        trustIssue = true;
                }
                if (e.Message.Contains(trustText))
                    trustIssue = true;
                if (trustIssue)
                {
                    AppCompleteGenericCommon.Common.CentralLogging("trust relationship ReCreateDueToErrors nulling this out - waiting for valid ");
                    PMPForAdmin.Instance.ReCreateDueToErrors = true;
                    // A trust failure is thrown rather than reported as an op, after
                    // ReCreateDueToErrors is flagged; the finally block still releases the
                    // ecospace.
                    throw new System.Exception("Started with illegal httpclient url - trust relationship ReCreateDueToErrors nulling this out - waiting for valid", e);
                }
                // The admin database is evolved at most once per process, and only once the server
                // has been up more than 30 seconds, so early activation failures during startup do
                // not trigger it. The lock keeps concurrent failing requests from evolving together.
                lock (_evolveLock)
                if (!_evolveTriedOnce)
                {
                    if (System.DateTime.Now.Subtract(PeriodicActionSupervisor.GetStartTime()).TotalSeconds > 30)
                    {
                        AppCompleteGeneric.admin.CommonServer.ConsiderGiveUpSnapshot();
                        AppCompleteGeneric.admin.CommonServer.EvolveAdminDB();
                        _evolveTriedOnce = true;
                        // ok is set only here, so the finally destroys this ecospace instead of
                        // returning it to the pool.
                        ok = true;
                    }
                }
                // Even after an evolution the request reports op "exception"; line breaks become
                // dashes, so "a\r\nb" becomes "a-b".
                op = "exception";
                message = e.Message.Replace("\r\n", "-");
                return;
            }
            finally
            {
                // ecoSpace is still null if Borrow threw. On success ok stays false, so the
                // ecospace goes back to the pool.
                if (ecoSpace != null)
                {
                    if (ok)
                        AppCompleteAdminEcoSpace.BorrowedReturnAndDestruct(ecoSpace);
                    else
                        AppCompleteAdminEcoSpace.BorrowedReturn(ecoSpace);
                    ecoSpace = null;
                }
            }
        }

        /// <summary>
        /// Returns true when admin identification is off, or when the current user has a SuperAdmin
        /// or ServiceUser role. Along the way it sets AllowRegistration and several ViewBag values.
        /// </summary>
        internal bool SanityCheckPriorToAccess_DoLevelOneChecks()
        {
            bool result = false;
            try
            {
                GlobalSettings gs =
                    Eco.Services.EcoServiceHelper.GetOclService(EcoSpace).Evaluate("GlobalSettings.oclSingleton")
                        .GetValue<GlobalSettings>();

                AllowRegistration = !gs.TurnOffRegistration;
                // Formats as uppercase hex with no padding, so 255 becomes "FF".
                if (gs.ColorOfHeader.HasValue)
                    ViewBag.ColorHex = gs.ColorOfHeader.Value.ToString("X");

                ViewBag.ServerName = "";
                if (!string.IsNullOrEmpty(gs.NameOfServer))
                {
                    ViewBag.ServerName = gs.NameOfServer;
                    AppCompleteGenericCommon.Common.AppName = gs.NameOfServer;
                }

                // ServerName is the name, platform, database mode and restart time joined by
                // spaces; an empty name leaves a leading space.
                ViewBag.ServerName += " " + System.Environment.OSVersion.Platform;

                string mode = "SqlCompact";
                if (AppCompleteGenericCommon.Common.GetEmbeddedDBIsVistaDBNotCompact())
                    mode = "VistaDB";

                ViewBag.ServerName += " " + mode + AppCompleteGenericCommon.Common.GetServerRestartedTimeAsString();

                // ReSharper disable once PossibleNullReferenceException
                ViewBag.PortalId = " Portal Id:" + gs.Guid;

                //1.1.2: set services requireidentification
                if (gs.ServicesRequireIdentification == true)
                    ServicesLogic.UpdateAppWideSetting_ServicesRequireIdentification(true);
                else
                    ServicesLogic.UpdateAppWideSetting_ServicesRequireIdentification(false);

                // "== true" sends a null setting to the else branch, so a null
                // AdminRequireIdentification grants access just like false.
                if (gs.AdminRequireIdentification == true)
                {
                    ServicesLogic.UpdateAppWideSetting_AdminRequireIdentification(true);
                    var currentUserName = User.Identity.GetUserName();
                    // An anonymous request has no user name and leaves result false.
                    if (!string.IsNullOrEmpty(currentUserName))
                    {
                        // The name match is case insensitive and only the first matching user's
                        // roles are checked; the name's LIKE wildcards are escaped to match as written.
                        var v = EcoSpace.Ocl.Evaluate(@"ASP_User.allinstances->select(u|u.Name.SqlLikeCaseInsensitive(vUser))->first.Roles->select(r|(r.Name='SuperAdmin') or (r.Name='ServiceUser') )",
                            EcoSpace.VariableFactory.CreateVariableList("vUser", currentUserName.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]")));
                        // result becomes true only when the query returns an object list holding
                        // at least one of the two roles.
                        if (v is IObjectList)
                        {
                            if ((v as IObjectList).Count > 0)
                            {
                                result = true;
                            }
                        }
                    }
                }
                else
                {
                    result = true;
                    ServicesLogic.UpdateAppWideSetting_AdminRequireIdentification(false);
                }
            }
            catch (System.Exception e)
            {
                // A query error triggers an admin-database evolution, and both of its outcomes
                // throw, so the action never runs. Any other exception is rethrown unchanged.
                if (e.Message.Contains("Error executing query"))
                {
                    try
                    {
                        AppCompleteGeneric.admin.CommonServer.EvolveAdminDB();
                    }
                    catch (System.Exception evolveException)
                    {
                        throw new System.Exception("Got error in SanityCheck, tried to EvolveAdminDB, but got:" + evolveException.Message);
                    }
                    throw new System.Exception("Got error in SanityCheck, tried to EvolveAdminDB and it went ok - please refresh");
                }
                throw;
            }
            return result;
        }

        /// <summary>
        /// Null until level one has read GlobalSettings; after that it is the inverse of
        /// TurnOffRegistration.
        /// </summary>
        public bool? AllowRegistration { get; private set; }
        /// <summary>
        /// Static, so it is shared by every controller instance; it is read and set only under
        /// _evolveLock.
        /// </summary>
        private static bool _evolveTriedOnce = false;
        private static readonly object _evolveLock = new object();

    }
}
