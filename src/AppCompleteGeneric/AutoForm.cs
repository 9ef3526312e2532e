/*
 * Hosts an Eco web auto-form inside a placeholder and binds it to an EcoSpace chosen by a database
 * identity picked from a drop-down. On the first load the list is filled and preselected from the
 * ServerId request value, falling back to the session. base.OnLoad runs only when a non-empty
 * identity is selected, and the base class is expected to call RetrieveEcoSpace to borrow the
 * space and DoneWithEcoSpace to hand it back through ServicesLogic. Changing the selection stores
 * it in session and redirects, so the new identity takes effect on a fresh request.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Eco.Handles;
using Eco.Services;
using MDriven.MDrivenServer;

namespace AppCompleteGeneric
{
    public class AutoForm : Eco.Web.AutoForm
    {
        EcoSpace ecoSpace;
        protected DropDownList databaseIdentity;
        protected Literal LabelPicked;
        protected PlaceHolder autoFormPlaceHolder;

        protected override void OnLoad(EventArgs e)
        {
            // The list is filled only on the first request; on postbacks, view state keeps the
            // items and the user's choice.
            if (!Page.IsPostBack)
            {
                databaseIdentity.Items.Add(new ListItem("", ""));
                databaseIdentity.Items.Add(new ListItem("admin", "admin"));
                databaseIdentity.Items.Add(new ListItem("A0", "A0"));
                databaseIdentity.Items.Add(new ListItem("A1", "A1"));
                databaseIdentity.Items.Add(new ListItem("A2", "A2"));

                // A ServerId in the request (query string or form) wins over the session value, so
                // the redirect made by the selection handler sets the list on the new page.
                if (Page.Request.Params["ServerId"] != null)
                {
                    databaseIdentity.SelectedValue = Page.Request.Params["ServerId"];
                }
                else if (Page.Session["ServerId"] != null)
                {
                    databaseIdentity.SelectedValue = Page.Session["ServerId"] as string;
                }
            }

            // An empty selection (the blank first item) skips the base load entirely, so no
            // EcoSpace is borrowed and the placeholder keeps its markup visibility.
            if (databaseIdentity.SelectedValue != "")
            {
                try
                {
                    base.OnLoad(e);
                    autoFormPlaceHolder.Visible = true;
                }
                catch (Exception ex)
                {
                    // A failing base load still shows the placeholder, now holding the
                    // HTML-encoded exception message instead of the form.
                    autoFormPlaceHolder.Visible = true;
                    autoFormPlaceHolder.Controls.Add(new Literal { Text = HttpUtility.HtmlEncode(ex.Message) });
                }
                // The change handler is attached only when an identity is already selected, during
                // Load, so it is in place before ASP.NET raises change events later in the same
                // request.
                databaseIdentity.SelectedIndexChanged += new EventHandler(databaseIdentity_SelectedIndexChanged);
            }
        }

        void databaseIdentity_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Saving to session and redirecting with ServerId in the query makes the new identity
            // load on a fresh, non-postback request.
            if (Page.IsPostBack)
            {
                Page.Session.Add("ServerId", databaseIdentity.SelectedValue);
                LabelPicked.Text = "Currently working on: " + databaseIdentity.SelectedValue;
                Response.Redirect("~/Services/AutoForm.aspx?ServerId=" + databaseIdentity.SelectedValue);
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            LabelPicked.Text = "Currently working on: " + databaseIdentity.SelectedValue;
            base.OnPreRender(e);
        }

        protected override EcoSpace EcoSpace
        {
            get { return ecoSpace; }
        }
        protected override Control ParentControl
        {
            get { return this.autoFormPlaceHolder; }
        }

        //<remarks>Borrows the EcoSpace for the selected database identity</remarks>
        protected override void RetrieveEcoSpace()
        {
            // Borrowing happens at most once per held space and never for the blank selection; the
            // session write keeps the identity for later requests that carry no ServerId.
            if (ecoSpace == null && databaseIdentity.SelectedValue != "")
            {
                DatabaseIdentity dbid = AppCompleteGenericCommon.Common.GetDatabaseIdFromString(databaseIdentity.SelectedValue);
                ecoSpace = ServicesLogic.GetEcoSpaceX(dbid);
                if (EcoServiceHelper.GetPersistenceService(ecoSpace).SupportsSync)
                    EcoServiceHelper.GetPersistenceService(ecoSpace).Refresh(false);
                Page.Session.Add("ServerId", databaseIdentity.SelectedValue);
            }
        }

        protected override void DoneWithEcoSpace()
        {
            // ecoSpace is cleared afterwards so the next RetrieveEcoSpace borrows afresh instead
            // of reusing a space already returned.
            if (ecoSpace != null)
                ServicesLogic.ReturnEcoSpace(ecoSpace as DefaultEcoSpace);
            ecoSpace = null;
        }
    }
}
