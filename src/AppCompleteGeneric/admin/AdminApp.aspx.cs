/*
 * Admin page that on every load sets the title and, through AdminAppUICommon, binds its view model
 * control to a borrowed admin EcoSpace using the AdminViewModel view model.
 */
using AppCompleteGenericCommon;
using System;
using System.Web.UI;

namespace AppCompleteGeneric.admin
{
    public partial class AdminApp : System.Web.UI.Page
    {
        private AdminAppUICommon _AdminAppUICommon;

        protected void Page_Load(object sender, EventArgs e)
        {
            Title = Common.GetAppTitle();
            _AdminAppUICommon = new AdminAppUICommon();
            _AdminAppUICommon.Init(EcoSpaceManager1, ViewModelUserControlASPNET, "AdminViewModel", IsPostBack);
        }
    }
}
