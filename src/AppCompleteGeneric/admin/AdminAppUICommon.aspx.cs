/*
 * Shared setup for the admin pages. It borrows one admin EcoSpace per page load, serves it to the
 * page's EcoSpaceManager, makes sure the default, slave and master apps exist, and configures and
 * binds the view model control. Init runs in Page_Load, and the Unload handler it registers saves
 * pending changes and returns the space, so each Init pairs with one return.
 */
using System;
using MDriven.MDrivenServer;
using AppCompleteGenericCommon;
using AppCompleteGeneric.Controllers;

namespace AppCompleteGeneric.admin
{
    public class AdminAppUICommon
    {
        internal AppCompleteAdminEcoSpace _ecoSpaceAdmin;
        private Eco.Web.UI.WebControls.EcoSpaceManager _EcoSpaceManager1;
        private string _viewModelName;
        private SomeNameSpace.ViewModelUserControlASPNET _vmcontrol;

        internal void Init(Eco.Web.UI.WebControls.EcoSpaceManager EcoSpaceManager1, SomeNameSpace.ViewModelUserControlASPNET ViewModelUserControlASPNET, string viewModelName, bool IsPostBack)
        {
            _EcoSpaceManager1 = EcoSpaceManager1;
            _viewModelName = viewModelName;
            _vmcontrol = ViewModelUserControlASPNET;
            EcoSpaceManager1.UsePool = false;

            // These handlers make the manager use the borrowed space and hand it back on unload.
            // Without the Unload hook, the borrowed space would never be returned.
            EcoSpaceManager1.GetEcoSpace += EcoSpaceManager1_GetEcoSpace;
            EcoSpaceManager1.Unload += EcoSpaceManager1_Unload;
            _ecoSpaceAdmin = AppCompleteAdminEcoSpace.Borrow(true);
            _ecoSpaceAdmin.Active = true;

            // The type is given both by name and directly, so no lookup by name is needed at
            // runtime.
            EcoSpaceManager1.EcoSpaceTypeName = _ecoSpaceAdmin.GetType().Name;
            EcoSpaceManager1.SetEcoSpaceTypeToAvoidLookupByNameInRuntime(_ecoSpaceAdmin.GetType());

            EnsureAppExisting(DatabaseIdentity.DefaultApp);
            EnsureAppExisting(DatabaseIdentity.DefaultSlave);
            EnsureAppExisting(DatabaseIdentity.DefaultMaster);
            // Persists whatever the three EnsureApp calls above changed.
            _ecoSpaceAdmin.UpdateDatabase();

            DoViewModel(ViewModelUserControlASPNET);
            // On first load the view model is rooted on the default app and bound fully. Postbacks
            // rebind only grids and combo lists.
            if (!IsPostBack)
            {
                ViewModelUserControlASPNET.SetObject(ACApplication.EnsureApp(_ecoSpaceAdmin, DatabaseIdentity.DefaultApp));
                ViewModelUserControlASPNET.DataBind();
            }
            else
            {
                ViewModelUserControlASPNET.DataBindGridsAndComboListsOnly();
            }
        }

        private void EnsureAppExisting(DatabaseIdentity databaseIdentity)
        {
            ACApplication.EnsureApp(_ecoSpaceAdmin, databaseIdentity);
        }

        private void DoViewModel(SomeNameSpace.ViewModelUserControlASPNET vmcontrol)
        {
            vmcontrol.GridEditImageUpdate = @"./../Services/images/newselect.png";
            vmcontrol.GridEditImageEdit = @"./../Services/images/newedit.png";
            vmcontrol.GridEditImageSelect = @"./../Services/images/newselect.png";
            vmcontrol.GridEditImageCancel = @"./../Services/images/newcancel.png";
            vmcontrol.EcoSpaceManagerID = _EcoSpaceManager1.ID;
            vmcontrol.ViewModelName = _viewModelName;
            vmcontrol.GridsAllowPaging = false;
            vmcontrol.ViewModel.OnViewModelActionExecute += ViewModel_OnViewModelActionExecute; //standard err handling
        }

        private void ViewModel_OnViewModelActionExecute(object sender, Eco.ViewModel.Runtime.OnViewModelActionExecuteEventArgs e)
        {
            // Every action goes on to the standard implementation; nothing here replaces it.
            e.ContinueWithStandardImplementation = true;
        }

        protected Eco.Handles.EcoSpace EcoSpaceManager1_GetEcoSpace(Eco.Web.EcoSpaceStrategyHandler strategyHandler)
        {
            return _ecoSpaceAdmin;
        }

        protected void EcoSpaceManager1_Unload(object sender, EventArgs e)
        {
            // Saves only while the space is still active, then returns it and clears the field, so
            // a repeated Unload does nothing further to it.
            if (_ecoSpaceAdmin != null)
            {
                if (_ecoSpaceAdmin.Active) _ecoSpaceAdmin.UpdateDatabase();
                AppCompleteAdminEcoSpace.BorrowedReturn(_ecoSpaceAdmin);
                _ecoSpaceAdmin = null;
            }
            _vmcontrol = null;
            _EcoSpaceManager1 = null;
        }
    }
}
