/*
 * Admin page for master and slave apps. On each load it binds the AdminViewModelMasterAndSlave
 * view model through AdminAppUICommon. It then copies the picked app's latest slave merge figures
 * from its slot settings into view model variables so the page can show them.
 */
using AppCompleteGenericCommon;
using System;
using System.Web.UI;
using static EcoSpaceGenericx.AppSlotSettings;

namespace AppCompleteGeneric.admin
{
    public partial class AdminAppMasterAndSlav : System.Web.UI.Page
    {
        private AdminAppUICommon _AdminAppUICommon;

        protected void Page_Load(object sender, EventArgs e)
        {
            Title = Common.GetAppTitle();
            _AdminAppUICommon = new AdminAppUICommon();
            _AdminAppUICommon.Init(EcoSpaceManager1, ViewModelUserControlASPNET, "AdminViewModelMasterAndSlave", IsPostBack);
            if (ViewModelUserControlASPNET.ViewModel != null)
            {
                // The pattern test fails when vPickedApp is empty or holds another type, leaving
                // the variables as they were.
                if (ViewModelUserControlASPNET.ViewModel.GetOclVariableValueFromName("vPickedApp").AsObject is ACApplication app)
                {
                    var settings = GetAppSlotSettings(Common.GetDatabaseIdFromString(app.DatabaseIdentity));
                    // With no settings for this database id, the four variables are left
                    // untouched.
                    if (settings != null)
                    {
                        ViewModelUserControlASPNET.ViewModel.SetOclVariableValueFromName("vLatestCountUnmergedInSlave", settings.LatestCountUnmergedInSlave);
                        ViewModelUserControlASPNET.ViewModel.SetOclVariableValueFromName("vLatestTimeMergeInSlave", settings.LatestTimeMergeInSlave);
                        ViewModelUserControlASPNET.ViewModel.SetOclVariableValueFromName("vLatestTimeSeenInSlave", settings.LatestTimeSeenInSlave);
                        ViewModelUserControlASPNET.ViewModel.SetOclVariableValueFromName("vSlaveMergedToTime", settings.SlaveMergedToTime);
                    }

                }
            }
        }
    }
}
