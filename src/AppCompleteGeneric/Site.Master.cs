/*
 * A master page that gates every page on server prerequisites and on the admin EcoSpace's
 * GlobalSettings. Page_Load first redirects to AccessFromServer.aspx when SSL is required but the
 * request is not secure, or when the App_Data database or configuration files are missing.
 * Otherwise it borrows the admin EcoSpace, applies the header colour and server name, pushes the
 * two identification flags to ServicesLogic, and shows either the content or the no-access panel.
 * A borrow or settings failure can trigger a one-time admin database evolve, and the space is
 * always handed back, destroyed instead of pooled when reading the settings failed.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.IO;
using Eco.ObjectRepresentation;

namespace AppCompleteGeneric
{
    public class Site : System.Web.UI.MasterPage
    {
        bool _UserIsAllowedAccessToWebUI = false;
        /// <summary>
        /// Being static, _evolveTriedOnce is shared by all requests, so once an evolve has been
        /// attempted neither failure path tries again.
        /// </summary>
        static bool _evolveTriedOnce = false;
        protected ContentPlaceHolder head;
        protected Eco.Web.UI.WebControls.EcoSpaceManager EcoSpaceManagerMaster;
        protected Eco.Web.UI.WebControls.EcoDataSource EcoDataSourceMaster;
        protected System.Web.UI.HtmlControls.HtmlForm form1;
        protected ImageMap ImageMap1;
        protected Label optionalServerName;
        protected Label gsGuid;
        protected Label infoAboutConnection;
        protected ContentPlaceHolder ContentPlaceHolder1;
        protected Panel PanelNoAccess;
        protected LoginView HeadLoginView;
        public bool UserIsAllowedAccessToWebUI { get { return _UserIsAllowedAccessToWebUI; } }

        protected void Page_Load(object sender, EventArgs e)
        {
            // The checks run in order and the first failure wins; each redirect names its cause in
            // the info parameter.
            if (!System.Web.HttpContext.Current.Request.IsSecureConnection && AppCompleteGenericCommon.Common.ServerUsesSSL())
            {
                Response.Redirect("~/AccessFromServer.aspx?info=notsecure");
            }
            else if (!File.Exists(this.MapPath("~/App_Data") + "/DatabaseCompact.sdf"))
            {
                Response.Redirect("~/AccessFromServer.aspx?info=nodatabase");
            }
            else if (!File.Exists(this.MapPath("~/App_Data") + "/WebServices_ActualWFC.Config"))
            {
                Response.Redirect("~/AccessFromServer.aspx?info=missingconfig");
            }
            else if (!File.Exists(this.MapPath("~/App_Data") + "/WebServices_SecurityWCFActual.Config") ||
                !File.Exists(this.MapPath("~/App_Data") + "/WebServices_SecurityWEBUIActual.Config"))
            {
                Response.Redirect("~/AccessFromServer.aspx?info=missingFormsWindowsChoice");
            }
            else
            {
                if (AppCompleteGenericCommon.Common.ServerUsesSSL())
                    infoAboutConnection.Text = " The server works securly over SSL";
                else
                    infoAboutConnection.Text = " The server does not use SSL - this is a security risk in a public environment as Azure - but ok on localhost";
                infoAboutConnection.Text += " Version "+AppCompleteAdminEcoSpace.BuildDate();
                // Set when reading the settings fails, so the borrowed space is destroyed rather
                // than pooled.
                bool borrowisbroken = false;
                AppCompleteAdminEcoSpace ecospace;
                try
                {
                    ecospace = AppCompleteAdminEcoSpace.Borrow(true);
                    ecospace.Active = true;
                }
                catch (Exception ex)
                {
                    AppCompleteGenericCommon.Common.CentralLogging("If we always fail to activate - check if you have HardServerUrl.xml set and it is not wrong");

                    // The trust relationship text is searched in the exception and up to two inner
                    // levels. When found, PMPForAdmin is flagged ReCreateDueToErrors and a
                    // wrapping exception is thrown without trying an evolve.
                    var trustrel = "trust relationship";
                    var trustrelcontains = false;
                    if (ex.InnerException != null)
                    {
                        if (ex.InnerException.Message.Contains(trustrel))
                            trustrelcontains = true;
                        else if (ex.InnerException.InnerException != null && ex.InnerException.InnerException.Message.Contains(trustrel))
                            trustrelcontains = true;
                    }
                    if (ex.Message.Contains(trustrel))
                        trustrelcontains = true;
                    if (trustrelcontains)
                    {
                        AppCompleteGenericCommon.Common.CentralLogging("trust relationship ReCreateDueToErrors nulling this out - waiting for valid ");
                        PMPForAdmin.Instance.ReCreateDueToErrors = true;
                        throw new Exception("Started with illegal httpclient url - trust relationship ReCreateDueToErrors nulling this out - waiting for valid",ex);
                    }

                    if (!_evolveTriedOnce)
                    {
                        // An evolve is attempted only more than 30 seconds after the supervisor's
                        // start time; if no supervisor has started, that time is DateTime.MinValue
                        // and the check passes. Earlier failures just rethrow, leaving
                        // _evolveTriedOnce false for a later request.
                        if (DateTime.Now.Subtract(PeriodicActionSupervisor.GetStartTime()).TotalSeconds > 30)
                        {
                            admin.CommonServer.ConsiderGiveUpSnapshot();
                            admin.CommonServer.EvolveAdminDB();
                            _evolveTriedOnce = true;
                        }
                    }

                    throw;
                }
                try
                {
                    var gsx = Eco.Services.EcoServiceHelper.GetOclService(ecospace).Evaluate("GlobalSettings.oclSingleton").GetValue<GlobalSettings>();
                    if (gsx.ColorOfHeader.HasValue)
                    {
                        ImageMap1.BorderColor = System.Drawing.Color.FromArgb(gsx.ColorOfHeader.Value);
                    }
                    if (!string.IsNullOrEmpty(gsx.NameOfServer))
                    {
                        optionalServerName.Text = gsx.NameOfServer;
                        // The server name also becomes the shared Common.AppName.
                        AppCompleteGenericCommon.Common.AppName = gsx.NameOfServer;
                    }

                    gsGuid.Text = " Portal Id:" + gsx.Guid;

                    // A null setting counts as false for both flags.
                    if (gsx.ServicesRequireIdentification.HasValue && gsx.ServicesRequireIdentification.Value)
                        ServicesLogic.UpdateAppWideSetting_ServicesRequireIdentification(true);
                    else
                        ServicesLogic.UpdateAppWideSetting_ServicesRequireIdentification(false);

                    // When admin identification is required, access needs a RolePrincipal in the
                    // ServiceUser or SuperAdmin role; any other user, anonymous included, stays
                    // refused.
                    if (gsx.AdminRequireIdentification.HasValue && gsx.AdminRequireIdentification.Value)
                    {
                        ServicesLogic.UpdateAppWideSetting_AdminRequireIdentification(true);
                        System.Security.Principal.IPrincipal up = Page.User as System.Web.Security.RolePrincipal;
                        if (up != null)
                        {
                            if (up.IsInRole(ServicesLogic.Role_ServiceUser) || up.IsInRole(ServicesLogic.Role_SuperAdmin))
                            {
                                _UserIsAllowedAccessToWebUI = true;
                            }
                        }
                    }
                    else
                    {
                        _UserIsAllowedAccessToWebUI = true;//anonymous are allowed
                        ServicesLogic.UpdateAppWideSetting_AdminRequireIdentification(false);
                    }

                    // Paths containing /account/ show their content even when access is refused.
                    if (UserIsAllowedAccessToWebUI || Page.Request.Path.ToLower().Contains("/account/"))
                    {
                        this.ContentPlaceHolder1.Visible = true;
                        this.PanelNoAccess.Visible = false;
                    }
                    else
                    {
                        this.ContentPlaceHolder1.Visible = false;
                        this.PanelNoAccess.Visible = true;
                    }
                }
                catch (Exception ex)
                {
                    // On this path the evolve is tried on the first failure, without the 30-second
                    // wait.
                    if (!_evolveTriedOnce)
                    {
                        admin.CommonServer.EvolveAdminDB();
                        _evolveTriedOnce = true;
                    }
                    borrowisbroken = true;
                    // Response.Redirect ends the request by aborting the thread, and the finally
                    // below still runs. Line breaks in the message become dashes in the query
                    // string.
                    Response.Redirect("~/AccessFromServer.aspx?info=exception&message=" + ex.Message.Replace("\r\n", "-"));
                }
                finally
                {
                    // A failed settings read destroys the space instead of returning it to the
                    // pool.
                    if (borrowisbroken)
                        AppCompleteAdminEcoSpace.BorrowedReturnAndDestruct(ecospace);
                    else
                        AppCompleteAdminEcoSpace.BorrowedReturn(ecospace);
                    ecospace = null;
                }
            }
        }
    }
}
