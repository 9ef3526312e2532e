/*
 * Serves the user and role admin page from the UserAndRolesAdmin view model, backed by one admin
 * EcoSpace borrowed for each request. Page_Load borrows and activates the space, ensures the roles
 * exist, and hands the space to EcoSpaceManager1 through its GetEcoSpace hook; the manager's
 * Unload hook saves pending changes and returns the space.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Eco.Web.UI.WebControls;
using Eco.Handles;
using Eco.Services;
using Eco.Web;
using AppCompleteGenericCommon;

namespace AppCompleteGeneric.admin {
  public partial class UsersAndRolesAdmin : System.Web.UI.Page
  {

    /// <summary>
    /// Borrowed in Page_Load and set to null once it is returned in EcoSpaceManager1_Unload.
    /// </summary>
    internal AppCompleteAdminEcoSpace _ecoSpaceAdmin;

    protected void Page_Load(object sender, System.EventArgs e)
    {
      Title = Common.GetAppTitle();
      
      EcoSpaceManager1.UsePool = false;
      EcoSpaceManager1.GetEcoSpace += new Eco.Web.UI.WebControls.GetEcoSpaceDelegate(this.EcoSpaceManager1_GetEcoSpace);
      EcoSpaceManager1.Unload += new EventHandler(EcoSpaceManager1_Unload);
      _ecoSpaceAdmin = AppCompleteAdminEcoSpace.Borrow(true);
      _ecoSpaceAdmin.Active = true;
      EcoSpaceManager1.EcoSpaceTypeName = _ecoSpaceAdmin.GetType().Name;
      // Gives the manager the concrete type directly, in addition to its name.
      EcoSpaceManager1.SetEcoSpaceTypeToAvoidLookupByNameInRuntime(_ecoSpaceAdmin.GetType());
      EnsureASPRoles();
      DoViewModel(ViewModelUserControlASPNET);
      // A first load binds the whole control; postbacks rebind only grids and combo lists.
      if (!IsPostBack)
      {
        ViewModelUserControlASPNET.DataBind();
      }
      else
      {
        ViewModelUserControlASPNET.DataBindGridsAndComboListsOnly();
      }
    }
    void EnsureASPRoles()
    {
      CommonServer.EnsureRoles(_ecoSpaceAdmin);
    }

    /// <summary>
    /// Sets the grid edit icons relative to this page's folder, links the control to
    /// EcoSpaceManager1 and selects the view model by name; runs before binding on every load.
    /// </summary>
    private void DoViewModel(SomeNameSpace.ViewModelUserControlASPNET vmcontrol)
    {
      vmcontrol.GridEditImageUpdate = "./../Services/images/newselect.png";
      vmcontrol.GridEditImageEdit = "./../Services/images/newedit.png";
      vmcontrol.GridEditImageSelect = "./../Services/images/newselect.png";
      vmcontrol.GridEditImageCancel = "./../Services/images/newcancel.png";
      vmcontrol.EcoSpaceManagerID = EcoSpaceManager1.ID;
      vmcontrol.ViewModelName = "UserAndRolesAdmin";
      vmcontrol.GridsAllowPaging = false;
    }

    protected EcoSpace EcoSpaceManager1_GetEcoSpace(EcoSpaceStrategyHandler strategyHandler)
    {
      return _ecoSpaceAdmin;
    }

    protected void EcoSpaceManager1_Unload(object sender, System.EventArgs e)
    {
      // Saves only an active space; the finally block returns it even when the save throws, and
      // nulling the field makes a repeated Unload do nothing.
      if (_ecoSpaceAdmin != null)
      {
        try
        {
          if (_ecoSpaceAdmin.Active)
            _ecoSpaceAdmin.UpdateDatabase();
        }
        finally
        {
          AppCompleteAdminEcoSpace.BorrowedReturn(_ecoSpaceAdmin);
          _ecoSpaceAdmin = null;
        }
      }
    }


    
    protected void ButtonSubmit_Click(object sender, EventArgs e)
    {

    }
  }
}
