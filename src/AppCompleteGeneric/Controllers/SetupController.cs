/*
 * Renders the setup page and chooses by op which setup message to show or which server step to run
 * first.
 */
using System.Web.Mvc;

namespace AppCompleteGeneric.Controllers
{
    public class SetupController : Controller
    {
        public ActionResult Index(string operation, string op, string message)
        {
            switch (op)
            {
                case "notsecure":
                    ViewBag.Info = "When the server is using SSL - http access is not allowed" ;
                    break;
                case "nodatabase":
                    // Info shows the output of creating the admin database if absent, then the
                    // output of evolving it, joined by a line break.
                    ViewBag.Info = admin.CommonServer.CreateAdminDB_OnlyIfNoneExists() + "\r\n" + admin.CommonServer.EvolveAdminDB();
                    break;
                case "exception":
                    ViewBag.Info = message;
                    admin.CommonServer.CheckForVistaFileLock(message);
                    break;
                case "missingconfig":
                    // Only a request from the local machine may switch to non-SSL config mode and
                    // forms authentication. Any other caller just gets the page.
                    if (!Request.IsLocal)
                        break;
                    admin.CommonServer.EnterNonSSLConfigModeInsecure();
                    admin.CommonServer.UseFormsAuthentication();
                    break;
            }

            ViewBag.SetupMessage = message;
            return View();
        }
    }
}
