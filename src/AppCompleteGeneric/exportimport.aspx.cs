/*
 * Web page for exporting and importing the objects of one app slot as XML. Page_Load borrows an
 * admin eco space for the request, serves it to EcoSpaceManager1 through the GetEcoSpace handler
 * and gives it back in Unload. The slot comes from the slot query parameter, defaulting to A0, and
 * changing the dropdown redirects with a new slot. The XmlExportViewModel drives the UI, and its
 * Export, Import and CreateExportAllGroup actions are intercepted and run here against
 * running-model spaces from ServicesLogic. Export runs each expression of the selected group and
 * streams the result as an XML attachment. Import reads an uploaded XML file into the running
 * space and saves the dirty objects.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using AppCompleteGeneric;
using AppCompleteGenericCommon;
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.Web.UI.WebControls;
using MDriven.MDrivenServer;
using SomeNameSpace;

namespace AppCompleteGeneric
{
    public class exportimport : System.Web.UI.Page
    {
        /// <summary>
        /// Borrowed in Page_Load and served to EcoSpaceManager1. It is saved and returned in the
        /// Unload handler, then set to null so a second unload does nothing.
        /// </summary>
        internal AppCompleteAdminEcoSpace _ecoSpaceAdmin;
        /// <summary>
        /// Created only when the view model renders the PlaceForFileUpload column; until then it is
        /// null and DoImport does nothing.
        /// </summary>
        private FileUpload _fileUpload;

        protected EcoSpaceManager EcoSpaceManager1;
        protected EcoDataSource EcoDataSource1;
        protected DropDownList DropDownListSystem;
        protected ListBox ListBoxClasses;
        protected ViewModelUserControlASPNET ViewModelUserControlASPNET;
        protected Literal LiteralError;

        protected void Page_Load(object sender, EventArgs e)
        {
            Title = Common.GetAppTitle();

            // Pooling is off and the GetEcoSpace handler is attached, so the manager uses the
            // page's own borrowed admin space.
            EcoSpaceManager1.UsePool = false;
            EcoSpaceManager1.GetEcoSpace += EcoSpaceManager1_GetEcoSpace;
            EcoSpaceManager1.Unload += EcoSpaceManager1_Unload;

            DropDownListSystem.SelectedIndexChanged += DropDownListSystem_SelectedIndexChanged;
            // AutoPostBack makes a selection change post back at once, where the handler redirects
            // with the new slot.
            DropDownListSystem.AutoPostBack = true;

            // Used when the request has no slot parameter.
            var dbid = DatabaseIdentity.A0;
            var slotStr = Request.Params["slot"];
            if (!string.IsNullOrEmpty(slotStr))
            {
                // Set only on first load so that on postback the dropdown keeps its posted value.
                if (!Page.IsPostBack)
                    DropDownListSystem.SelectedValue = slotStr;
                dbid = Common.GetDatabaseIdFromString(slotStr);
            }

            _ecoSpaceAdmin = AppCompleteAdminEcoSpace.Borrow();
            _ecoSpaceAdmin.Active = true;

            //We should treat a page that is not posted back as if virgin - eg. recreate system it if system in select changes compared to request param

            if (!Page.IsPostBack)
            {
                // The class list is filled only on first load and is not refilled on postbacks.
                InitSystemFromSelected(dbid);
            }

            if (_ecoSpaceAdmin != null)
            {
                EcoSpaceManager1.EcoSpaceTypeName = _ecoSpaceAdmin.GetType().Name;
                EcoSpaceManager1.SetEcoSpaceTypeToAvoidLookupByNameInRuntime(_ecoSpaceAdmin.GetType());

                // Any changes EnsureApp makes to the admin space are saved right away, before the
                // view model binds.
                ACApplication.EnsureApp(_ecoSpaceAdmin, dbid);
                _ecoSpaceAdmin.UpdateDatabase();

                // Event subscriptions do not survive between ASP.NET requests, so the view model
                // is set up on every load, postbacks included.
                DoViewModel(ViewModelUserControlASPNET);
            }

            if (!IsPostBack)
            {
                // A second borrowed admin space is used only to find the app's external id; the
                // finally block returns it.
                var adminEcoSpace = AppCompleteAdminEcoSpace.Borrow();
                adminEcoSpace.Active = true;
                try
                {
                    if (adminEcoSpace != null)
                    {
                        var app = ACApplication.GetFromDatabaseIdentity(adminEcoSpace, dbid);
                        if (app != null)
                        {
                            // The view model is rooted on the slot's app through its external id;
                            // if no app is found, RootId is left unset.
                            ViewModelUserControlASPNET.RootId = Eco.Services.EcoServiceHelper.GetExternalIdService(adminEcoSpace).IdForObject(app);
                        }
                    }
                }
                finally
                {
                    AppCompleteAdminEcoSpace.BorrowedReturn(adminEcoSpace);
                }
                // A full bind runs on first load; postbacks rebind only the grids and combo lists.
                ViewModelUserControlASPNET.DataBind();
            }
            else
            {
                ViewModelUserControlASPNET.DataBindGridsAndComboListsOnly();
            }
        }

        private void DoViewModel(ViewModelUserControlASPNET vmcontrol)
        {
            // Image paths are relative to the page, one folder up into Services.
            vmcontrol.GridEditImageUpdate = "./../Services/images/newselect.png";
            vmcontrol.GridEditImageEdit = "./../Services/images/newedit.png";
            vmcontrol.GridEditImageSelect = "./../Services/images/newselect.png";
            vmcontrol.GridEditImageCancel = "./../Services/images/newcancel.png";

            vmcontrol.EcoSpaceManagerID = EcoSpaceManager1.ID;

            vmcontrol.ViewModelName = "XmlExportViewModel";

            vmcontrol.GridsAllowPaging = true;

            // The column override is subscribed before any rendering. Action events are subscribed
            // only when the control has a view model.
            vmcontrol.OnColumnUIOverride += vmcontrol_OnColumnUIOverride;
            if (vmcontrol.ViewModel != null)
                vmcontrol.ViewModel.OnViewModelActionExecute += ViewModel_OnViewModelActionExecute;
        }

        void vmcontrol_OnColumnUIOverride(object sender, Eco.ViewModel.Runtime.OnColumnUIOverrideArgs e)
        {
            // The placeholder column's table cell, found by the column's YPos row and XPos cell,
            // is replaced with a file upload control.
            if (e.ViewModelColumn.Name == "PlaceForFileUpload")
            {
                e.ContinueWithDefault = false;
                var tcell = ViewModelUserControlASPNET.ContentTable.Rows[e.ViewModelColumn.YPos].Cells[e.ViewModelColumn.XPos];
                // A fixed ID lets the control recreated on postback receive the posted file.
                _fileUpload = new FileUpload {ID = "fileUploadX"};
                tcell.Controls.Clear();
                tcell.Controls.Add(_fileUpload);
            }
        }

        void ViewModel_OnViewModelActionExecute(object sender, Eco.ViewModel.Runtime.OnViewModelActionExecuteEventArgs e)
        {
            // Standard handling stays on for every action except the three names caught below.
            e.ContinueWithStandardImplementation = true;
            if (e.ViewModelColumn.Name == "Export")
            {
                e.ContinueWithStandardImplementation = false;
                DoExport();
                return;
            }

            if (e.ViewModelColumn.Name == "Import")
            {
                e.ContinueWithStandardImplementation = false;
                DoImport();
                return;
            }
            if (e.ViewModelColumn.Name == "CreateExportAllGroup")
            {
                e.ContinueWithStandardImplementation = false;
                CreateExportAllGroup();
                return;
            }
        }

        private void CreateExportAllGroup()
        {
            // A new export group for the slot named in the dropdown gets one expression per class.
            // Only classes with no subtypes that are not implicit are used. For example, a leaf
            // class Order gives the expression Order.Allinstances.
            var xmlExportGroup = new XmlExportGroup(_ecoSpaceAdmin)
                                 {Name = "ExportAll " + DateTime.Now.ToShortDateString()};
            var dbid = Common.GetDatabaseIdFromString(DropDownListSystem.SelectedValue);
            var acapp = ACApplication.GetFromDatabaseIdentity(_ecoSpaceAdmin, dbid);
            acapp.XmlExportGroup.Add(xmlExportGroup);

            var eco = ServicesLogic.GetEcoSpaceX(dbid);
            eco.Active = true;
            foreach (var cls in eco.TypeSystem.AllClasses)
            {
                if ((cls.SubTypes.Count == 0) && !cls.IsImplicit)
                {
                    var xec = new XmlExportExpression(_ecoSpaceAdmin);
                    xmlExportGroup.XmlExportExpression.Add(xec);
                    xec.Expression = cls.ModeledName + ".Allinstances";
                }
            }
            // The running space is returned before the admin changes are saved.
            ServicesLogic.ReturnEcoSpace(eco);
            _ecoSpaceAdmin.UpdateDatabase();
        }

        private void DoImport()
        {
            // With no control or no posted file the import silently does nothing.
            if (_fileUpload != null && _fileUpload.HasFile)
            {
                try
                {
                    var doc = System.Xml.Linq.XDocument.Load(_fileUpload.FileContent);
                    if (doc.Root != null)
                    {
                        var dbid = Common.GetDatabaseIdFromString(DropDownListSystem.SelectedValue);

                        // Two running spaces are taken for the same slot and both go to the
                        // importer. The dirty objects of realESpace are what get counted and
                        // saved.
                        var realESpace = ServicesLogic.GetEcoSpaceX(dbid);
                        realESpace.Active = true;

                        var toESpace = ServicesLogic.GetEcoSpaceX(dbid);
                        // toESpace is deactivated before its persistence mapper is read. The
                        // finally block deactivates it again and restores that mapper before both
                        // spaces are returned.
                        toESpace.Active = false;
                        var origpmap = toESpace.PersistenceMapper;
                        try
                        {
                            toESpace.Active = true;

                            var cic = new KeyAttributeDictionary();
                            // One key attribute name applies to every type, since the entry is
                            // keyed on Object.
                            cic[typeof (Object)] = GetIdAttributeName();
                            var ic = new ImportObjectsFromXml(cic);
                            ic.Import(doc, realESpace, toESpace);

                            // The count is read from the same dirty list that is then saved.
                            var updatedObjectCount = realESpace.DirtyList.AllDirtyObjects().Count;
                            realESpace.Persistence.UpdateDatabaseWithList(realESpace.DirtyList.AllDirtyObjects());

                            LiteralError.Text = "All ok, no of objects updated " + updatedObjectCount;
                        }
                        finally
                        {
                            toESpace.Active = false;
                            toESpace.PersistenceMapper = origpmap;
                            ServicesLogic.ReturnEcoSpace(toESpace);
                            ServicesLogic.ReturnEcoSpace(realESpace);
                        }
                    }
                }
                catch (Exception exp)
                {
                    // Both the message and the stack trace are HTML-encoded before going into the
                    // literal.
                    LiteralError.Text = HttpUtility.HtmlEncode(exp.Message) + "<p/>" + HttpUtility.HtmlEncode(exp.StackTrace) + "<p/>";
                }
            }            
        }

        /// <summary>
        /// The current group is read from the view model's vCurrent_self variable; anything that is
        /// not an XmlExportGroup gives null.
        /// </summary>
        private XmlExportGroup SelectedGroup()
        {
            if (ViewModelUserControlASPNET.ViewModel != null)
            {
                var qq = ViewModelUserControlASPNET.ViewModel.GetOclVariableValueFromName("vCurrent_self").AsObject;
                if (qq is XmlExportGroup)
                    return qq as XmlExportGroup;
            }
            return null;
        }

        /// <summary>
        /// Uses the selected group's IdentityKeyName. With no group or an empty name it uses
        /// externalid, so a group whose key name is blank still exports keyed on externalid.
        /// </summary>
        private string GetIdAttributeName()
        {
            string idn1 = "";
            var slctd = SelectedGroup();
            if (slctd != null)
                idn1 = slctd.IdentityKeyName;
            if (string.IsNullOrEmpty(idn1))
                idn1 = "externalid";
            return idn1;
        }

        /// <summary>
        /// Does nothing without a selected group. Otherwise each group expression is run in OCL-PS
        /// against the slot's running space, all resulting objects are gathered into one list, and
        /// that list is exported to XML and written as a download.
        /// </summary>
        private void DoExport()
        {
            var slctd = SelectedGroup();
            if (slctd == null)
                return;

            var dbid = Common.GetDatabaseIdFromString(DropDownListSystem.SelectedValue);

            var eco = ServicesLogic.GetEcoSpaceX(dbid);
            eco.Active = true;
            try
            {
                var oco = Eco.Services.EcoServiceHelper.GetVariableFactoryService(eco).CreateUntypedObjectList(false);
                foreach (var oclExpression in slctd.XmlExportExpression)
                {
                    string s = oclExpression.Expression;
                    var oco1 = Eco.Services.EcoServiceHelper.GetOclPsService(eco).Execute(s);
                    // Objects are loaded before they are enumerated into the combined list.
                    oco1.EnsureObjects();
                    foreach (var o in oco1)
                        oco.Add(o);
                }

                var cic = new KeyAttributeDictionary();
                cic[typeof (Object)] = GetIdAttributeName();
                var ic = new ExportObjectsToXml(cic);

                var doc = ic.Export(oco);

                // The page output is cleared and replaced by the XML as a UTF-8 attachment named
                // MDrivenServerExport_ plus the group name and .xml.
                Response.Clear();
                Response.ContentType = "application/octet-stream";
                Response.AddHeader("Content-Disposition", "attachment; filename=MDrivenServerExport_" + slctd.Name + ".xml");
                Response.ContentEncoding = System.Text.Encoding.UTF8;
                Response.Write(doc.ToString(System.Xml.Linq.SaveOptions.None));
                Response.Flush();
                Response.Close();

                LiteralError.Text = "All ok";
            }
            catch (Exception exp)
            {
                LiteralError.Text = HttpUtility.HtmlEncode(exp.Message) + "<p/>" + HttpUtility.HtmlEncode(exp.StackTrace) + "<p/>";
            }
            finally
            {
                // The running space is returned whether the export succeeded or failed.
                ServicesLogic.ReturnEcoSpace(eco);
            }
        }

		protected
		EcoSpace EcoSpaceManager1_GetEcoSpace(Eco.Web.EcoSpaceStrategyHandler strategyHandler)
		{
			// Serves the page's borrowed admin space so EcoSpaceManager1 never creates its own.
			return 
			_ecoSpaceAdmin;
		}

		protected 
		void EcoSpaceManager1_Unload (object sender, System.EventArgs e)
		{
			// Pending admin changes are saved only when the space is still active, then it is
			// returned and the field cleared.
			if (_ecoSpaceAdmin != null)
			{
				if (_ecoSpaceAdmin.Active)
					_ecoSpaceAdmin.UpdateDatabase();
                AppCompleteAdminEcoSpace.BorrowedReturn(_ecoSpaceAdmin);
				_ecoSpaceAdmin = null;
			}
		}

        private void DropDownListSystem_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The redirect carries the chosen slot as the query parameter that Page_Load reads;
            // false lets the current request finish.
            Response.Redirect(Request.Path + "?slot=" + DropDownListSystem.SelectedValue, false);
        }

        /// <summary>
        /// Fills the class list box with the names of all classes in the slot's running space,
        /// sorted alphabetically. Each name is used as both the text and the value.
        /// </summary>
        private void InitSystemFromSelected(DatabaseIdentity dbid)
        {
            ListBoxClasses.Items.Clear();

            var items = new List<string>();
            var eco = ServicesLogic.GetEcoSpaceX(dbid);
            try
            {
                if (eco != null)
                {
                    foreach (var cls in eco.TypeSystem.AllClasses)
                        items.Add(cls.Name);

                    items.Sort();

                    var i = 0;
                    foreach (var item in items)
                    {
                        ListBoxClasses.Items.Add(new ListItem(items[i], items[i]));
                        i++;
                    }
                }
            }
            finally
            {
                // The space is returned even when reading its classes throws.
                ServicesLogic.ReturnEcoSpace(eco);
            }
        }



        /// <summary>
        /// Button path to the same export that the view model's Export action runs.
        /// </summary>
        protected void ButtonFetch_Click(object sender, EventArgs e)
        {
            DoExport();
        }

        protected void FileUpload1_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Button path to the same import that the view model's Import action runs.
        /// </summary>
        protected void ButtonImport_Click(object sender, EventArgs e)
        {
            DoImport();
        }
    }
}
