/*
 * Admin page for viewing and replacing the OR-mapping text stored in the embedded SQL Server
 * Compact database, shown through a view model named "EvolveDebugPage". Page_Load borrows an admin
 * EcoSpace and hands it to EcoSpaceManager1 through the GetEcoSpace event. The Unload handler
 * saves that EcoSpace and returns it to the pool. Two view-model actions, GetFromCurrent and
 * UpdateCurrentWithGiven, read and rewrite the Admin_ECO_ORMAPPING table directly over SqlCe. They
 * pass text through the OCL variables vDBScript and vResult.
 */
using System;
using System.Data;
using Eco.Persistence;
using Eco.Handles;
using log4net;
using Eco.Web;
using Eco.Web.UI.WebControls;
using System.ServiceModel.Description;
using System.Linq;
using System.Web.Security;
using System.Web.UI.WebControls;
using Eco.ViewModel.Runtime;
using System.Web.UI.HtmlControls;
using System.Web.UI;
using System.Data.SqlServerCe;

namespace AppCompleteGeneric.admin
{
    public class EvolveDebugPage : Page
    {
        /// <summary>
        /// Borrowed in Page_Load, and returned and set to null in EcoSpaceManager1_Unload. Between
        /// those points it is the single EcoSpace the manager uses.
        /// </summary>
        internal AppCompleteAdminEcoSpace _ecoSpaceAdmin;
        protected Eco.Web.UI.WebControls.EcoSpaceManager EcoSpaceManager1;
        protected Eco.Web.UI.WebControls.EcoDataSource EcoDataSource1;
        protected SomeNameSpace.ViewModelUserControlASPNET ViewModelUserControlASPNET;
        protected System.Web.UI.WebControls.Button ButtonSubmit;

        protected void Page_Load(object sender, EventArgs e)
        {
            Title = AppCompleteGenericCommon.Common.GetAppTitle();

            // Pooling is turned off so that the manager takes the EcoSpace from the GetEcoSpace
            // handler, which supplies the one borrowed here.
            EcoSpaceManager1.UsePool = false;
            EcoSpaceManager1.GetEcoSpace += EcoSpaceManager1_GetEcoSpace;
            EcoSpaceManager1.Unload += EcoSpaceManager1_Unload;

            this._ecoSpaceAdmin = AppCompleteAdminEcoSpace.Borrow(true);
            _ecoSpaceAdmin.Active = true;

            EcoSpaceManager1.EcoSpaceTypeName = _ecoSpaceAdmin.GetType().Name;

            // Gives the manager the concrete type directly instead of having it resolve the type
            // from the name set just above.
            EcoSpaceManager1.SetEcoSpaceTypeToAvoidLookupByNameInRuntime(_ecoSpaceAdmin.GetType());
            EnsureASPRoles();
            // Sets EcoSpaceManagerID and ViewModelName on the control, which must happen before
            // the DataBind calls below.
            DoViewModel(ViewModelUserControlASPNET);

            // The first request does a full bind, while postbacks rebind only grids and combo
            // lists.
            if (!IsPostBack)
            {
                ViewModelUserControlASPNET.DataBind();
            }
            else
            {
                ViewModelUserControlASPNET.DataBindGridsAndComboListsOnly();
            }
            // Attached on every load. Each request creates a new page, so the handler is never
            // added twice to the same view model.
            ViewModelUserControlASPNET.ViewModel.OnViewModelActionExecute += new EventHandler<OnViewModelActionExecuteEventArgs>((object s, OnViewModelActionExecuteEventArgs args) =>
            {
                if (args.ViewModelColumn.Name == "GetFromCurrent")
                {
                    var sConnectionString = AppCompleteGenericCommon.Common.GetConnectionStringToEmbeddedDB();
                    using var connection = new SqlCeConnection();
                    connection.ConnectionString = sConnectionString;
                    connection.Open();
                    var sqlTransaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);
                    try
                    {
                        var cmd = new SqlCeCommand("select ECO_ORMAPPING from Admin_ECO_ORMAPPING");
                        cmd.Connection = connection;
                        var reader = cmd.ExecuteReader();
                        // Set first so that vDBScript still holds a message when the table has no
                        // rows.
                        args.ViewModelColumn.ViewModel.SetOclVariableValueFromName("vDBScript", "No Value found");

                        // Only the first row is used; a table with several rows still yields the
                        // mapping of whichever row the reader returns first.
                        foreach (var x in reader)
                        {
                            var mapping = reader.GetFieldValue<string>(0);
                            args.ViewModelColumn.ViewModel.SetOclVariableValueFromName("vDBScript", mapping);
                            break;
                        }

                        args.ViewModelColumn.ViewModel.SetOclVariableValueFromName("vResult", "Get ok");
                        sqlTransaction.Commit();
                    }
                    catch (System.Exception ex)
                    {
                        args.ViewModelColumn.ViewModel.SetOclVariableValueFromName("vResult", ex.Message);
                        sqlTransaction.Rollback();

                        // After vResult carries the error text and the transaction is rolled back,
                        // the exception is rethrown to the caller of the action.
                        throw;
                    }
                }
                else
                if (args.ViewModelColumn.Name == "UpdateCurrentWithGiven")
                {
                    var val = args.ViewModelColumn.ViewModel.GetOclVariableValueFromName("vDBScript").AsObject;
                    // Records how far the update got, so that the error text in vResult shows
                    // whether the failure came before the delete, after the delete, after the
                    // insert or after the commit.
                    string act = "";
                    var sConnectionString = AppCompleteGenericCommon.Common.GetConnectionStringToEmbeddedDB();
                    using var connection = new SqlCeConnection();
                    connection.ConnectionString = sConnectionString;
                    connection.Open();
                    var sqlTransaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);
                    try
                    {
                        act = "before delete";
                        // Deleting all rows and then inserting one row with id 0 leaves exactly
                        // one mapping row. Both steps share the transaction, so a failed insert
                        // rolls the delete back too.
                        var cmd2 = new SqlCeCommand("delete from Admin_ECO_ORMAPPING");
                        cmd2.Connection = connection;
                        cmd2.ExecuteNonQuery();
                        act = "after delete";
                        var cmd = new SqlCeCommand("insert into Admin_ECO_ORMAPPING (id,ECO_ORMAPPING) values (0,@param)");
                        cmd.Parameters.Add(new SqlCeParameter("param", val));
                        cmd.Connection = connection;
                        cmd.ExecuteNonQuery();
                        act = "after insert";
                        sqlTransaction.Commit();
                        act = "after commit";
                        args.ViewModelColumn.ViewModel.SetOclVariableValueFromName("vResult", "Insert ok");
                    }
                    catch (System.Exception ex)
                    {
                        args.ViewModelColumn.ViewModel.SetOclVariableValueFromName("vResult", act + " " + ex.Message);
                        sqlTransaction.Rollback();

                        throw;
                    }
                }
            });
        }

        /// <summary>
        /// Delegates to CommonServer.EnsureRoles with the borrowed admin EcoSpace, so it must run
        /// after that EcoSpace is borrowed and activated.
        /// </summary>
        private void EnsureASPRoles() => CommonServer.EnsureRoles(_ecoSpaceAdmin);

        private void DoViewModel(SomeNameSpace.ViewModelUserControlASPNET vmcontrol)
        {
            vmcontrol.GridEditImageUpdate = "./../Services/images/newselect.png";
            vmcontrol.GridEditImageEdit = "./../Services/images/newedit.png";
            vmcontrol.GridEditImageSelect = "./../Services/images/newselect.png";
            vmcontrol.GridEditImageCancel = "./../Services/images/newcancel.png";

            vmcontrol.EcoSpaceManagerID = EcoSpaceManager1.ID;

            vmcontrol.ViewModelName = "EvolveDebugPage";
            vmcontrol.GridsAllowPaging = false;
            vmcontrol.OnDeferedActions += Vmcontrol_OnDeferedActions;
        }

        private void Vmcontrol_OnDeferedActions(object sender, EventArgs e)
        {
        }

        protected EcoSpace EcoSpaceManager1_GetEcoSpace(EcoSpaceStrategyHandler strategyHandler) => _ecoSpaceAdmin;

        protected void EcoSpaceManager1_Unload(object sender, EventArgs e)
        {
            if (this._ecoSpaceAdmin != null)
            {
                // Pending changes are saved only while the EcoSpace is still active, before it
                // goes back to the pool.
                if (_ecoSpaceAdmin.Active) _ecoSpaceAdmin.UpdateDatabase();
                AppCompleteAdminEcoSpace.BorrowedReturn(this._ecoSpaceAdmin);
                // Clearing the field makes a second Unload do nothing, so the same EcoSpace is
                // never returned twice.
                _ecoSpaceAdmin = null;
            }
        }

        protected void ButtonSubmit_Click(object sender, EventArgs e)
        {
        }

    }
}
