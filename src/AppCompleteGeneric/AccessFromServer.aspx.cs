/*
 * Serves a server-side setup and diagnostics page for the admin database and the app's security
 * configuration. The admin tools in Panel1 are shown only to local requests, or to remote ones
 * whose "logon" parameter matches the "masterkey" app setting. After that, the "info" request
 * parameter picks which status panel to show and may start actions at once. Database creation,
 * schema evolution, SSL or HTTP-only mode and the authentication choice are all delegated to
 * static CommonServer helpers, either from that load logic or from the button handlers.
 */
namespace AppCompleteGeneric
{
    //BEGIN PAGE MANUAL includes
    using System;
    using System.Configuration;
    using System.Web;
    using System.Web.Security;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using System.Web.UI.WebControls.WebParts;
    using Eco.Handles;
    using Eco.Services;
    using AppCompleteGeneric.admin;

    //END PAGE MANUAL includes
    public class AccessFromServer : System.Web.UI.Page
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.WebControls.Image Image1;
        protected global::System.Web.UI.WebControls.Panel PanelNoSecure;
        protected global::System.Web.UI.WebControls.Panel PanelMissingConfig;
        protected global::System.Web.UI.WebControls.Panel PanelNoDatabase;
        protected global::System.Web.UI.WebControls.Panel PanelException;
        protected global::System.Web.UI.WebControls.Literal LiteralForException;
        protected global::System.Web.UI.WebControls.Button ButtonAutoFixSingleton;
        protected global::System.Web.UI.WebControls.Panel Panel1;
        protected global::System.Web.UI.WebControls.Button ButtonCreateDB;
        protected global::System.Web.UI.WebControls.Button ButtonEvolveAdminDB;
        protected global::System.Web.UI.WebControls.Button ButtonUseSLLSetting;
        protected global::System.Web.UI.WebControls.Button ButtonUseHttpOnlySetting;
        protected global::System.Web.UI.WebControls.Button ButtonForms;
        protected global::System.Web.UI.WebControls.Button ButtonWindows;
        protected global::System.Web.UI.WebControls.Literal Literal1;
        protected void Page_Load(object sender, System.EventArgs e)
        {
            this.Title = AppCompleteGenericCommon.Common.GetAppTitle();
            // Visibility of Panel1 is the gate for the later "missingconfig" and
            // "missingFormsWindowsChoice" actions, so it must be decided before the info checks
            // run.
            this.Panel1.Visible=HttpContext.Current.Request.IsLocal;
            this.PanelNoSecure.Visible=false;
            this.PanelNoDatabase.Visible=false;
            this.PanelException.Visible=false;

            if (!this.Panel1.Visible)
            {
                string masterkey=HttpContext.Current.Request.Params["logon"];
                // The null check means a request without "logon" never matches, even when no
                // masterkey setting exists (both would be null).
                if (masterkey!=null && masterkey==ConfigurationManager.AppSettings["masterkey"])
                {
                    this.Panel1.Visible=true;
                }
            }

            string info=HttpContext.Current.Request.Params["info"];
            if (info!=null)
            {
                if (info=="notsecure")
                {
                    this.PanelNoSecure.Visible=true;
                    // This runs after the masterkey check, so "notsecure" hides the admin tools
                    // even for a local or master-key request.
                    this.Panel1.Visible = false;
                }
                if (info=="nodatabase")
                {
                    this.PanelNoDatabase.Visible=true;
                    // The handler ignores its sender and args, so passing nulls just reuses the
                    // create-then-evolve logic without a button click.
                    this.ButtonCreateDB_Click(null,null);
                }
                if (info=="exception")
                {
                    this.PanelException.Visible=true;
                    var mess=HttpContext.Current.Request.Params["message"];
                    if (mess!=null)
                        this.LiteralForException.Text=HttpUtility.HtmlEncode(mess);                    
                }

                // This switch to non-SSL mode and forms authentication runs only when Panel1 is
                // visible, meaning a local or master-key request.
                if(info=="missingconfig" && this.Panel1.Visible)
                {
                    this.PanelMissingConfig.Visible=true;
                    CommonServer.EnterNonSSLConfigModeInsecure();
                    CommonServer.UseFormsAuthentication();
                }

                if(info=="missingFormsWindowsChoice" && this.Panel1.Visible)
                {
                    CommonServer.UseFormsAuthentication();
                }
            }
        }

        protected void ButtonCreateDB_Click(object sender, System.EventArgs e)
        {
            // Creation is skipped when the admin DB already exists, but evolve still runs, so
            // repeated calls report both results on two lines.
            Literal1.Text=CommonServer.CreateAdminDB_OnlyIfNoneExists()+System.Environment.NewLine+CommonServer.EvolveAdminDB();
        }

        protected void ButtonEvolveAdminDB_Click(object sender, System.EventArgs e)
        {
            Literal1.Text=CommonServer.EvolveAdminDB();
        }

        protected void ButtonAutoFixSingleton_Click(object sender, System.EventArgs e)
        {
            var ecoSpace = AppCompleteAdminEcoSpace.Borrow(true);
            ecoSpace.Active=true;
            try
            {
                // The list is ordered by createtime, so deleting from the end keeps the oldest
                // GlobalSettings instance. For example, with three instances the two newest are
                // deleted.
                var gs=EcoServiceHelper.GetOclService(ecoSpace).Evaluate("GlobalSettings.allinstances->orderby(x|x.createtime)") as Eco.ObjectRepresentation.IObjectList;
                // The loop relies on each Delete removing the object from gs so that Count drops.
                while(gs.Count>1)
                {
                    gs[gs.Count-1].Delete();
                    LiteralForException.Text = "Cleaned up Singleton instance";
                }
                // The deletions are only persisted here, and only if no exception occurred
                // earlier.
                ecoSpace.UpdateDatabase();
            }
            finally
            {
                // The borrowed space is returned in finally, so a failing query or update cannot
                // keep it out of the pool.
                AppCompleteAdminEcoSpace.BorrowedReturn(ecoSpace);
            }
        }

        protected void ButtonUseSLLSetting_Click(object sender, System.EventArgs e)
        {
            CommonServer.EnterSSLConfigMode();
        }

        protected void ButtonUseHttpOnlySetting_Click(object sender, System.EventArgs e)
        {
            CommonServer.EnterNonSSLConfigModeInsecure();
        }

        protected void ButtonUseFormsAuth(object sender, EventArgs e)
        {
            CommonServer.UseFormsAuthentication();

        }
        protected void ButtonUseWindowsAuth(object sender, EventArgs e)
        {
            CommonServer.UseWindowsAuthentication();
        }
    }
}
