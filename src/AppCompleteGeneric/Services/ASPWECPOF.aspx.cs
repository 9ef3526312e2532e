/*
 * Serves a page that shows one view model from the ecospace picked by the "slot" URL parameter,
 * together with a navigation menu built from the global actions and a panel of command buttons for
 * the actions that apply to the root object and to the selected grid or combo row. Page_Load
 * resolves the ecospace, registers the page as the IViewFactoryService, builds the menu, binds the
 * data and then rebuilds the buttons for whichever control is visible. The modal state and the
 * current selection live in the ViewState keys IsModal, ModalAction, SelectedGridRow and
 * SelectedViewModelClass. Seek actions and the modal OK button only raise flags, which
 * ViewModelASPNET2_OnDeferedActions consumes once the control has finished its own work. PreRender
 * and Unload write pending changes, and Unload also hands the ecospace back to ServicesLogic.
 */
using System;
using System.Web.Services;

using EcoSpaceGenericx;

using System.Collections.Generic;

using System.Web.UI;
using System.Web.UI.WebControls;

using AppCompleteGenericCommon;

using Eco.Handles;
using Eco.ViewModel.Runtime;
using Eco.Actions.Runtime;
using Eco.UmlRt;
using Eco.ObjectRepresentation;

using Eco.ModelLayer;
using Eco.Services;

using SomeNameSpace;

namespace AppCompleteGeneric.Services
{
	public partial class ASPWECPOF : System.Web.UI.Page, Eco.ViewModel.Runtime.IViewFactoryService
	{
		#region ActionsUserInterface

        /// <summary>
        /// Raised by ModalOkButton and consumed in ViewModelASPNET2_OnDeferedActions, which clears
        /// it on every call.
        /// </summary>
        bool _DeferedActionIsModalOkButton = false;
        /// <summary>
        /// Raised when ViewModel_OnViewModelActionExecute intercepts a seek column; it is consumed
        /// and cleared in the same place as the OK flag.
        /// </summary>
        bool _DeferedActionIsSeek = false;

        #region AllRightClickListeners
        // There are two types of Right click listeners. Those that targets the root object and those that targets the
        // selected (grid row or combo) object.
        // See: UpdateCommandButtons
        Dictionary<string, AbstractActionRuntime> _allRightClickActions = new Dictionary<string, AbstractActionRuntime>();
        /// <summary>
        /// Lets AddCommandButton reach the button already made for an action, so the button can be
        /// pointed at a new context instead of being added a second time.
        /// </summary>
        Dictionary<AbstractActionRuntime, Button> _allRightClickActionsButtons = new Dictionary<AbstractActionRuntime, Button>();

        /// <summary>
        /// Both lists are rebuilt by UpdateCommandButtons; the selected-object list stays null when
        /// no row is selected or when the stored id no longer resolves to an object.
        /// </summary>
        List<AbstractActionRuntime> listCommandsRootObject;
        List<AbstractActionRuntime> listCommandsSelectedObject;
        #endregion

        #region Menu
        /// <summary>
        /// Holds the menu leaf actions keyed by action Id; DoMenu fills it and
        /// NavigationMenu_MenuItemClick looks up the clicked item's Value in it.
        /// </summary>
        Dictionary<string, AbstractActionRuntime> _actions = new Dictionary<string, AbstractActionRuntime>();
        #endregion

        #endregion

        /// <summary>
        /// Chosen in Page_Load from the slot parameter, and returned and cleared in
        /// EcoSpaceManager1_Unload; it stays null when no usable slot is given.
        /// </summary>
        internal RunningModelEcoSpaceBase _ecoSpace = null;

		/// <summary>
		/// The order matters: the ecospace must be resolved before the menu is built, and the
		/// dynamic command buttons must exist by the end of Load, because ASP.NET raises postback
		/// events such as Command only after Load.
		/// </summary>
		protected void Page_Load(object sender, EventArgs e)
		{
            Title = Common.GetAppTitle();

			// PreRender runs after the postback events, so changes made by actions are saved
			// before the page is rendered.
			PreRender += new EventHandler(ASPWECPOF_PreRender);

			// Tell the Eco user controller that we do not want to use pooling. In order to do that we need
			// to implement a call back for setting up the EcoSpace we want to use.
			EcoSpaceManager1.UsePool = false;
			// With pooling off, the manager asks this callback for its space and gets the one
			// chosen by slot in this request.
			EcoSpaceManager1.GetEcoSpace += new Eco.Web.UI.WebControls.GetEcoSpaceDelegate(EcoSpaceManager1_GetEcoSpace);
			// Handlers are not kept between requests, so every wiring in this method is repeated
			// on each load.
			EcoSpaceManager1.Unload += new EventHandler(EcoSpaceManager1_Unload);

			// ........ Menu construction code
			NavigationMenu.Items.Clear();
			NavigationMenu.MenuItemClick += new MenuEventHandler(NavigationMenu_MenuItemClick);

			// We want to construct the menu before we bind the grid.
			// Get the ecospace since we want to set the slot that is currently selected.
			MDriven.MDrivenServer.DatabaseIdentity identity = 0;
			// The slot is copied into the dropdown only on the first GET; on a postback the user's
			// own dropdown choice is left alone.
			string slot = Request.Params["slot"];
			if (!string.IsNullOrEmpty(slot))
			{
				if (!Page.IsPostBack)
					DropDownList1.SelectedValue = slot;

				// Without a slot the identity stays 0, which leaves _ecoSpace null and skips the
				// menu and the view model set-up.
				identity = Common.GetDatabaseIdFromString(slot);
			}

			// We may set the database slot we want by url param.
			if (identity != 0)
				_ecoSpace = ServicesLogic.GetEcoSpaceX(identity) as EcoSpaceGenericx.RunningModelEcoSpaceBase;

			// We can now fetch con control construct Menu.
			if (_ecoSpace != null)
			{
				// Tell the Service for creating views what creating view service we want to support and that it
				// should do renderings using views.
				_ecoSpace.RegisterEcoService<IViewFactoryService>(this);
                

                // Tell the eco web user control what ecospace it will use.
                EcoSpaceManager1.EcoSpaceTypeName = _ecoSpace.GetType().Name;

				// Make sure we do not have a conflict when using the eco web user control use our class.
				EcoSpaceManager1.SetEcoSpaceTypeToAvoidLookupByNameInRuntime(_ecoSpace.GetType());

				// Check if a "standard view" should be initialized.
				string viewmodel = Request.Params["vm"];
				// The "vm" parameter names the view model for the normal control; it is assigned
				// here, before any binding below.
				if (!string.IsNullOrEmpty(viewmodel))
					DoViewModel(ViewModelUserControlASPNET_Normal, viewmodel);
					
                // Time to construct the Menu.
                ActionsRuntime actionsontype = ViewModelDefinitionsInApplication.GetActionsRuntime(_ecoSpace.GetType());
 
                // Sort the global actions in a way so the menu will look organized.
                actionsontype.GlobalActions.Sort(CompareByMenuOrder);

				// The actions are sorted before grouping, so each submenu group receives its
				// entries in menu order.
				MenuList nodes = GetMenuList(actionsontype.GlobalActions.ToArray());

                // Now when we have the MenuList fill the Menu component in this form.
				DoMenu(nodes.Nodes, NavigationMenu.Items);
			}

			// This is the "very standard" way to bind the data to the user form. Create it
			// and let the user control handle the details.
			if (!IsPostBack)
			{
				// Handle the initial
				string rootobjectid = Request.Params["id"];
				// The "id" parameter selects the root object; without it the control binds with no
				// RootId set.
				if (!string.IsNullOrEmpty(rootobjectid))
				{
					// Assigned before DataBind so that the full bind uses this object as its
					// context.
					ViewModelUserControlASPNET_Normal.RootId = rootobjectid;
				}

				// We need to sync the grid
				ViewState["SelectedGridRow"] = "";
				// A full bind happens only on the first request; postbacks rebind only the grids
				// and combos, so the root object's edited fields are kept.
				ViewModelUserControlASPNET_Normal.DataBind();
			}
			else
			{
				// This will only bind grids and comboList. It will not rebind the root object.
				ViewModelUserControlASPNET_Normal.DataBindGridsAndComboListsOnly();

                // The modal control gets its view model in code, so on each postback it has to be
                // set up and its OK and Cancel handlers attached again.
                if (IsModal())
				    InitModalOnPostback();
			}

            // The buttons are rebuilt on every request, for the modal control when one is open and
            // for the normal control otherwise.
            if (IsModal())
                UpdateCommandButtons(ViewModelUserControlASPNET_Modality);
            else
			    UpdateCommandButtons(ViewModelUserControlASPNET_Normal);
		}

		#region IsModal
        // The ability to bring up a "popup" window for "modal view". This implementation only works with one level of "modal views".
        // Here is why:
        // 
        // 1. The implementation is very simplistic. There is a panel that is visible that will display the "modal view".
        // What is more intelligent is to maintain a stack of such windows (possibly keep track of them by name as well). It
        // is not hard to modify existing code for this to work.
        //
        // 2. The PageState that is available is very limited to length. If you have to keep track of many different states the
        // best option is to use a database table.
		private void InitModalOnPostback()
		{
			// Re-runs DoViewModel with the name the modal control already reports, which
			// re-attaches its event handlers for this request.
			DoViewModel(ViewModelUserControlASPNET_Modality, ViewModelUserControlASPNET_Modality.ViewModelName);

			// We need to do a DataBindLight here i.e. there are three types of binds. An application may say:
			//		1. We have a new context object. Rebind everything. (ViewModelUserControlASPNET_Modality.DataBind())
			//		2. Rebind the grids and comboboxes. (ViewModelUserControlASPNET_Modality.DataBindGridsAndComboListsOnly())
			//		3. Do nothing, assume that the data has been rendered.

			ViewModelUserControlASPNET_Modality.DataBindGridsAndComboListsOnly();

			// The Click handlers are attached here on every modal postback; without this, OK and
			// Cancel would do nothing.
			ButtonOk.Click += new EventHandler(ModalOkButton);
			ButtonCancel.Click += new EventHandler(ModalCancelButton);
		}

		/// <summary>
		/// Opens a modal view for an action: the state is stored in ViewState, the normal control
		/// is hidden, and the action's BringUpViewModel_Name is loaded with newrootobjId as root,
		/// which is empty when the action has no root expression.
		/// </summary>
		private void InitModal(AbstractActionRuntime act, string newrootobjId)
		{
			ViewState["IsModal"] = true;
			// The action Id is kept so that ModalOkButtonDefered can find the action again on the
			// postback that presses OK.
			ViewState["ModalAction"] = act.Id;
			// The normal view's row selection means nothing in the modal view, so it is reset.
			ViewState["SelectedGridRow"] = "";	// a selection of the other view model
			modalViewModelPanel.Visible = true;

			ViewModelUserControlASPNET_Normal.Visible = false;

			DoViewModel(ViewModelUserControlASPNET_Modality, act.BringUpViewModel_Name);
			ViewModelUserControlASPNET_Modality.RootId = newrootobjId;

			// A full bind, because the modal view has a new root object.
			ViewModelUserControlASPNET_Modality.DataBind();

			// Since we just changed context object - we need to update the buttons!
			UpdateCommandButtons(ViewModelUserControlASPNET_Modality);

			// Attached in the request that opens the modal as well, so both buttons are wired from
			// the start.
			ButtonOk.Click += new EventHandler(ModalOkButton);
			ButtonCancel.Click += new EventHandler(ModalCancelButton);
		}

		/// <summary>
		/// Only raises the flag; the real work waits for the deferred actions, so that seekers run
		/// first and the client's parameter changes are already applied.
		/// </summary>
		private void ModalOkButton(object sender, EventArgs e)
		{
			// This is not evaluation with the current variable context. We need the searcher to execute and do changes
			// in the current variable context. So... (the client may have already changed parameters)
			_DeferedActionIsModalOkButton = true;
		}

		// Called after the Seekers are executed (in ViewModelASPNET2_OnDeferedActions)
		private void ModalOkButtonDefered()
		{
			// Looks up the action by the Id that InitModal stored.
			string act = (string)ViewState["ModalAction"];
			AbstractActionRuntime a = ViewModelDefinitionsInApplication.GetActionsRuntime(_ecoSpace.GetType()).AllActionsByIdentity[act];
			if (a != null && ViewModelUserControlASPNET_Modality.ViewModel != null && ViewModelUserControlASPNET_Normal.ViewModel != null)
			{
				// Both controls push the client's values into their variables first, so that
				// CheckAndPerformActionAfterOk sees what the user entered in either view.
				ViewModelUserControlASPNET_Modality.SetCurrentVars();
				ViewModelUserControlASPNET_Normal.SetCurrentVars();

				// If there is any calculation code for the modal view - we execute that first. (e.g. keyword searcher or guide code)
				ActionModalityHelper.CheckAndPerformActionAfterOk(_ecoSpace, 
					ViewModelUserControlASPNET_Modality.ViewModel.GetIExternalVariableList(), ViewModelUserControlASPNET_Normal.GetObject(), a, 
					ViewModelUserControlASPNET_Normal.ViewModel.GetIExternalVariableList());
			}

			// For ok and cancel.
            UnInitModal();
		}

		/// <summary>
		/// Cancel closes the modal view straight away, without the deferral that OK uses.
		/// </summary>
		private void ModalCancelButton(object sender, EventArgs e)
		{
			UnInitModal();
		}

		/// <summary>
		/// Undoes InitModal: the modal flags are cleared, the modal control's child controls are
		/// removed, the normal view is shown again and its buttons are rebuilt.
		/// </summary>
		private void UnInitModal()
		{
			ViewState["IsModal"] = false;
			ViewState["ModalAction"] = null;
			ViewState["SelectedGridRow"] = "";	// a selection of the other view model

			modalViewModelPanel.Visible = false;

			ViewModelUserControlASPNET_Modality.Controls.Clear();

			ViewModelUserControlASPNET_Normal.Visible = true;

			// Since we just changed context object - we need to update the buttons!
			UpdateCommandButtons(ViewModelUserControlASPNET_Normal);
		}

		private bool IsModal()
		{
			// The null check covers requests in which no modal was ever opened.
			return ViewState["IsModal"] != null && (bool)ViewState["IsModal"];
		}
        #endregion

        /// <summary>
        /// Rebuilds the buttons only when the selected id changes. For example, a stored "" and a
        /// new selection "7" compare unequal, so the buttons are rebuilt; selecting "7" again does
        /// nothing. If the stored value is not a string, isnew stays false.
        /// </summary>
        private void ViewModelASPNET2_OnGridViewSelection(object sender, OnGridViewSelectionArgs2 e)
		{
			// Check if the selected row in grid has changed. (This means that we want to update the command
			// buttons.
			bool isnew = false;
			if (ViewState["SelectedGridRow"] is string)
				isnew = ((string)ViewState["SelectedGridRow"]).CompareTo(e.Selected) != 0;

			// Remember what the new selected object is and remember what viewmodelclass under which it was selected.
			ViewState["SelectedGridRow"] = e.Selected;
			// The class name is saved so that UpdateCommandButtons can look up the ViewModelClass
			// of the selected object.
			ViewState["SelectedViewModelClass"] = e.ViewModelClass.Name;

			if (isnew)
			{
				if (IsModal())
					UpdateCommandButtons(ViewModelUserControlASPNET_Modality);
				else
					UpdateCommandButtons(ViewModelUserControlASPNET_Normal);
			}
		}

		/// <summary>
		/// Fills commandbuttonslist with the root-object actions first, then a 10-pixel spacer,
		/// then the selected-object actions. Nothing is done when the control has no view model.
		/// </summary>
		private void UpdateCommandButtons(ViewModelUserControlASPNET vmUserCtrl)
        {
			if (vmUserCtrl.ViewModel != null)
			{
				ActionsRuntime actionsontype = ViewModelDefinitionsInApplication.GetActionsRuntime(_ecoSpace.GetType());

                // Find applicable rt actions based on action context IClass.
				IEcoObject rootobject = vmUserCtrl.GetObject();

				// The object that may have been selected.
                IEcoObject selectedObject = null;

				// Get the root list
				listCommandsRootObject = actionsontype.GetActionsBasedOnViewModelClass(vmUserCtrl.ViewModel.RootViewModelClass, rootobject);

				// Check if maybe a object has been selected.
				listCommandsSelectedObject = null;
				// An empty string means no selection, so only the root-object actions get buttons.
				string id = (string)ViewState["SelectedGridRow"];
				if (id != "")
				{
					// Type of object to delete is Context.IClass.
					ViewModelClass selclass = vmUserCtrl.ViewModel.AllViewModelClasses[(string)ViewState["SelectedViewModelClass"]];

					// Find the selected object from a grid or a combo.
					selectedObject = EcoServiceHelper.GetExternalIdService(_ecoSpace).ObjectForId(id);
					
					// The id may no longer resolve, for example after the object was deleted; in
					// that case no selected-object buttons are shown.
					if (selectedObject != null)
						listCommandsSelectedObject = actionsontype.GetActionsBasedOnViewModelClass(selclass, selectedObject);
				}

				// Clear and build the button list anew.
				commandbuttonslist.Controls.Clear();
				// These maps are cleared together with the panel so that AddCommandButton starts
				// with no buttons.
				_allRightClickActions.Clear();
				_allRightClickActionsButtons.Clear();

				// This could clean things up a bit.
				foreach (AbstractActionRuntime a in listCommandsRootObject)
				{
					AddCommandButton(a, rootobject);
				}

				if (listCommandsSelectedObject != null)
				{
					// The spacer separates the two groups and is added only when there are root
					// buttons above it.
					if (listCommandsRootObject.Count > 0)
                        commandbuttonslist.Controls.Add(new Panel{Height=10});

					foreach (AbstractActionRuntime a in listCommandsSelectedObject)
					{
						AddCommandButton(a, selectedObject);
					}
				}
			}
		}

		/// <summary>
		/// Makes one button per action Id. If an action appears in both lists, the second call,
		/// which has a non-empty id, points the existing button at the selected object and
		/// re-evaluates whether it is enabled. For example, an action first added for root "A" and
		/// then seen for selected "B" keeps its control ID, which ends in "_A", but its
		/// CommandArgument becomes "B".
		/// </summary>
		private void AddCommandButton(AbstractActionRuntime action, IEcoObject context)
		{
			// Get the id if the context is object
			string id = "";
			// A null context, or a typed null reference, leaves id empty; DoAction then builds its
			// own target from the action kind.
			if (context != null && context.AsIObject() != null && context.AsIObject().AsObject != null)
				id = EcoServiceHelper.GetExternalIdService(_ecoSpace).IdForObject(context);

			// If the command button already is created - just update the payload.
			if (_allRightClickActions.ContainsKey(action.Id) && id != "")
			{
				_allRightClickActionsButtons[action].CommandArgument = id;	// Remember ID for the new right click context
				_allRightClickActionsButtons[action].Enabled = DoAction(action, id, false);	// Fix enabled!
			}

			if (!_allRightClickActions.ContainsKey(action.Id))
			{
				Button button = new Button() { Text = action.Presentation };
				// The context id is part of the control ID; with an empty id the ID ends in "_".
				button.ID = "butt" + action.Id + "_" + id;

				_allRightClickActions.Add(action.Id, action);
				_allRightClickActionsButtons.Add(action, button);

				button.CommandName = action.Id;
				button.CommandArgument = id;	// Remember ID for the new right click context
				button.Command += new CommandEventHandler(CommandButton_Command);

				// Passing false only evaluates the enable expression; nothing is executed here.
				button.Enabled = DoAction(action, button.CommandArgument, false);

				button.CssClass = "commandbutton";

				commandbuttonslist.Controls.Add(button);
                commandbuttonslist.Controls.Add(new LiteralControl("<br/>"));
			}
		}

		/// <summary>
		/// Dispatches on the action Id stored in CommandName, using the object id in
		/// CommandArgument. Clicks for actions missing from the rebuilt map are ignored.
		/// </summary>
		void CommandButton_Command(object sender, CommandEventArgs e)
		{
			if (_allRightClickActions.ContainsKey(e.CommandName))
			{
				// Pushes the client's values from the normal control into its variables before the
				// action runs.
				ViewModelUserControlASPNET_Normal.SetCurrentVars();
				DoAction(_allRightClickActions[e.CommandName], (string)e.CommandArgument, true);
			}
		}

		/// <summary>
		/// Configures a view model control with images, manager, paging and handlers. It is called
		/// on every request that uses the control, so the handlers are attached again each time.
		/// </summary>
		private void DoViewModel(ViewModelUserControlASPNET vmcontrol, string viewModelName)
		{
			// This implementation handles attributes, associations and update changes (i.e. grid editing is
			// common for Eco). The control also renders combo checklists (boolean variations as combos) and
			// both Forms (i.e. ordinary view) and Grids (list view). The user may decide to render forms as grids etc.
			// to support rich table features.
			vmcontrol.GridEditImageUpdate = "./images/newselect.png";
			vmcontrol.GridEditImageEdit = "./images/newedit.png";
			vmcontrol.GridEditImageSelect = "./images/newselect.png";
			vmcontrol.GridEditImageCancel = "./images/newcancel.png";

			// Set the manager you are going to work with.
			vmcontrol.EcoSpaceManagerID = EcoSpaceManager1.ID;

			// Set the event handler for grid view changes
			vmcontrol.OnGridViewSelection += new EventHandler<OnGridViewSelectionArgs2>(ViewModelASPNET2_OnGridViewSelection);

			// Assign the view model by name. If the vm has already been assigned the control will do no job
			// at all.
			vmcontrol.ViewModelName = viewModelName;

			vmcontrol.GridsAllowPaging = true;

			// The action-execute hook needs a resolved view model; without one, seek actions are
			// not intercepted.
			if (vmcontrol.ViewModel != null)
			{
				vmcontrol.ViewModel.OnViewModelActionExecute += new EventHandler<OnViewModelActionExecuteEventArgs>(ViewModel_OnViewModelActionExecute);
			}

			vmcontrol.OnDeferedActions += new EventHandler<EventArgs>(ViewModelASPNET2_OnDeferedActions);
		}

		/// <summary>
		/// Seek actions are taken over: the standard implementation is cancelled and the search
		/// runs later in ViewModelASPNET2_OnDeferedActions.
		/// </summary>
		void ViewModel_OnViewModelActionExecute(object sender, OnViewModelActionExecuteEventArgs e)
		{
			if (e.ViewModelColumn.IsSeekAction())
			{
				_DeferedActionIsSeek = true;
				e.ContinueWithStandardImplementation = false;
			}
		}

		/// <summary>
		/// For the modal control, OK takes priority over a seek. For the normal control, only a
		/// seek is acted on. Both flags are cleared on every call, whichever control raised the
		/// event.
		/// </summary>
		void ViewModelASPNET2_OnDeferedActions(object sender, EventArgs e)
		{
			if (IsModal() && sender == ViewModelUserControlASPNET_Modality)
			{
				if (_DeferedActionIsModalOkButton)
					ModalOkButtonDefered();
				else
                    if (_DeferedActionIsSeek)
					    ExecuteSearch(ViewModelUserControlASPNET_Modality);
			}
			else if (sender == ViewModelUserControlASPNET_Normal && _DeferedActionIsSeek)
				ExecuteSearch(ViewModelUserControlASPNET_Normal);

			_DeferedActionIsSeek = false;
			_DeferedActionIsModalOkButton = false;
		}

		/// <summary>
		/// Runs SearchLogic against the control's view model, with its root object as the starting
		/// element; totalnumber and changedVars are passed by reference for the search to fill in.
		/// </summary>
		private void ExecuteSearch(ViewModelUserControlASPNET vmUserCtrl)
		{
			List<object> changedVars = new List<object>();
			int totalnumber = 0;

			// Populate the search result!
			List<ViewModelClass> resultListing;

			SearchLogic.ExecuteSearch(_ecoSpace, vmUserCtrl.ViewModel, vmUserCtrl.GetObject() as IElement, ref totalnumber, ref changedVars, out resultListing, 100);

			IElement ielem = vmUserCtrl.ViewModel.GetOclVariableValueFromName("vSeekerResult");

		}


		#region IViewFactoryService Members

		public void BringUpReport(AbstractActionRuntime actionThatTriggered, ViewModelColumn ViewModelContext, IElement actiontarget, IObjectList dirtiesFromRootExpression)
		{
		}

		/// <summary>
		/// Redirects to this page with vm, slot and the target's id. Nothing happens when the
		/// target has no external id. Passing false to Redirect lets the page lifecycle go on, so
		/// PreRender still saves.
		/// </summary>
		public void BringUpView(AbstractActionRuntime actionThatTriggered, ViewModelColumn ViewModelContext, IElement actiontarget, IObjectList dirtiesFromRootExpression)
		{
			string id = EcoServiceHelper.GetExternalIdService(_ecoSpace).IdForObject(actiontarget as IEcoObject);
            if (id != "")
            {
                id = "&id=" + id;
                Response.Redirect(Request.Path + "?vm=" + actionThatTriggered.BringUpViewModel_Name + "&slot=" + DropDownList1.SelectedValue + id, false);
            }
		}

		#endregion

		/// <summary>
		/// Runs after all the event handlers, so every change made in this request is written once
		/// the handlers have finished.
		/// </summary>
		void ASPWECPOF_PreRender(object sender, EventArgs e)
		{
			// The user has the chance to look at the data. This is a great time to update the database if no
			// only code has been invoked.
			// Some complex cases (e.g. placing orders for stocks) requires that updates occur at the
			// time of the code execution. In that case the code can invoke UpdateDatabase flag to false (UpdateDatabaseImmediate = false)
			if (_ecoSpace != null && _ecoSpace.Active)
				_ecoSpace.UpdateDatabase();
		}

		#region Menu
		/// <summary>
		/// A leaf item's Value holds its action Id, as set by DoMenu; group items are not
		/// selectable and never reach this handler.
		/// </summary>
		void NavigationMenu_MenuItemClick(object sender, MenuEventArgs e)
		{
			if (_actions.ContainsKey(e.Item.Value))
			{
				AbstractActionRuntime action = _actions[e.Item.Value];

				DoAction(action, "", true);
			}
		}

		/// <summary>
		/// Serves two uses. With executeOrEnableCheck false and an enable expression, it returns
		/// that expression's result. Otherwise it runs the execute expression, if this is an
		/// execution, then brings up any view model, and returns true. An action without an enable
		/// expression is therefore always enabled.
		/// </summary>
		private bool DoAction(AbstractActionRuntime act, string contextId, bool executeOrEnableCheck)
		{
			IExternalVariableList env = null;
			// Get the correct userviewmodelcontrol

			ViewModelUserControlASPNET selectedViewModel = GetCorrectViewModelUserControlForAction();
			if (selectedViewModel.ViewModel != null)
			{
				env = selectedViewModel.ViewModel.GetIExternalVariableList();
			}

			// The target is resolved in this order: an object for a non-empty contextId, a typed
			// null of the action's class for ClassActionRuntime, or a typed null of the root class
			// for ContextActionRuntime. Any other case stays null.
			IElement actionTarget = null;
			if (!string.IsNullOrEmpty(contextId))
				actionTarget = EcoServiceHelper.GetExternalIdService(_ecoSpace).ObjectForId(contextId);
			else
			{
				if (act is ClassActionRuntime)
					actionTarget = EcoServiceHelper.GetVariableFactoryService(_ecoSpace).CreateTypedNullReference(((ClassActionRuntime)act).ClassToPerformActionOnIClass(_ecoSpace.TypeSystem));
				else if (act is ContextActionRuntime)
					if (selectedViewModel != null && selectedViewModel.ViewModel != null && selectedViewModel.ViewModel.RootViewModelClass != null)
						actionTarget = EcoServiceHelper.GetVariableFactoryService(_ecoSpace).CreateTypedNullReference(selectedViewModel.ViewModel.RootViewModelClass.IClass as IClass);
			}

			// Menus are an exception where the enable expression has to be evaluated (otherwise how are the enabled menus calculated?)
			if (!executeOrEnableCheck && !string.IsNullOrEmpty(act.EnableExpression))
			{
                // A target that is a real object but already deleted disables the action.
                if (actionTarget is IObject && ((IObject)actionTarget).AsObject != null && ((IObject)actionTarget).Deleted)
                    return false;

				// The enable expression must evaluate to a boolean, because its result is cast
				// directly.
				return (bool)EcoServiceHelper.GetOclService(_ecoSpace).Evaluate(actionTarget, act.EnableExpression, env).AsObject;
			}
			else
			{
                // The enable expressions are evaluated always, so when the action is executed we
                // double check these conditions.
                if (executeOrEnableCheck && !string.IsNullOrEmpty(act.ExecuteExpression))
                {
                    // The same deleted-object check is repeated at execution time, since the state
                    // may have changed after the button was rendered.
                    if (actionTarget is IObject && ((IObject)actionTarget).AsObject != null && ((IObject)actionTarget).Deleted)
                        return false;

					// The action language service evaluates the expression, which is allowed to
					// change objects.
					EcoServiceHelper.GetActionLanguageService(_ecoSpace).Evaluate(actionTarget, act.ExecuteExpression, env);
				}

                // Also, if this is a view model invokation we need to calculate the root object to continue with.
                if (!string.IsNullOrEmpty(act.BringUpViewModel_Name) && executeOrEnableCheck)
                {
                    // Stays empty unless a root expression yields an object.
                    string rootobjId = "";

                    // Extra root object check - maybe we want to find another context object after executing...
                    if (!string.IsNullOrEmpty(act.ViewModelRootObjectExpression))
                    {
                        IElement res = EcoServiceHelper.GetActionLanguageService(_ecoSpace).Evaluate(actionTarget, act.ViewModelRootObjectExpression, env);

                        // The changes made by the root expression are written before the result's
                        // id is read.
                        _ecoSpace.UpdateDatabase();

                        if (res is IEcoObject)
                            rootobjId = EcoServiceHelper.GetExternalIdService(_ecoSpace).IdForObject(res as IEcoObject);
                    }

                    // Bring up a new viewmodel (maybe modal)
                    if (act.ViewModelIsModal)
                    {
                        // A modal view is opened inside this same page, in the panel, with no
                        // redirect.
                        InitModal(act, rootobjId);
                    }
                    else
                    {
                        // For example, an action that brings up "Orders" with dropdown value "S1"
                        // and root id "R" redirects to Path?vm=Orders&slot=S1&id=R; with no root
                        // id, the "&id=" part is left out.
                        if (string.IsNullOrEmpty(rootobjId))
                        {
                            Response.Redirect(Request.Path + "?vm=" + act.BringUpViewModel_Name + "&slot=" + DropDownList1.SelectedValue, false);
                        }
                        else
                        {
                            Response.Redirect(Request.Path + "?vm=" + act.BringUpViewModel_Name + "&slot=" + DropDownList1.SelectedValue + "&id=" + rootobjId, false);
                        }
                    }
                }

				// So obviously, if there has been a change to the state we need to refresh the client
				// CheckChangesBeforeResponseSend informs the client about the code executing on the server side.
				// If not the client gets an erroneous impression of the true nature of the application.
				// I.e. the user may think that the order has been placed by looking at the grids but this info
				// is not sent to the application before we redirect the client (PostbackDontDefer is the worst case,
                // which corresponds to redirects internally here).
                // This case does not occur often in the "Eco Story" since we
				// do not require the regeration of the entire page. But it needs to be stated for completeness.
                if (executeOrEnableCheck && act.ExecuteFrameworkRuntimeAction == ExecuteFrameworkRuntimeActionRT.PostbackDontDefer)
                {
                    // Request.Path has no query string, so this reload carries no vm, slot or id
                    // parameters.
                    Response.Redirect(Request.Path, false);
                }

				// Returned both after an execution and for an enable check on an action without an
				// enable expression.
				return true;
			}
		}

		/// <summary>
		/// Actions always work against the visible control: the modal one while a modal is open,
		/// otherwise the normal one.
		/// </summary>
		private ViewModelUserControlASPNET GetCorrectViewModelUserControlForAction()
		{
			if (IsModal())
				return ViewModelUserControlASPNET_Modality;
			else
				return ViewModelUserControlASPNET_Normal;
		}

		// Recusively run through the menu from actions!
		private void DoMenu(Dictionary<string, MenuList> nodes, MenuItemCollection menuItemCollection)
		{
			// The recursion runs first; an item that ends up with no children is a leaf and takes
			// the action's Id as its Value. It is also registered in _actions and enabled through
			// an enable-only check. Items with children become unselectable group headings.
			foreach (string s in nodes.Keys)
			{
				MenuItem mnuItem = new MenuItem();
				mnuItem.Text = s;
				menuItemCollection.Add(mnuItem);

				DoMenu(nodes[s].Nodes, mnuItem.ChildItems);

				if (mnuItem.ChildItems.Count == 0)
				{
					AbstractActionRuntime action = nodes[s].AbstractAction;
					mnuItem.Value = action.Id;
					_actions.Add(action.Id, action);
					mnuItem.Enabled = DoAction(action, "", false);
				}
				else
					mnuItem.Selectable = false;
			}
		}

		// Helper class for the recursive menu calculation.
		private MenuList GetMenuList(AbstractActionRuntime[] actions)
		{
			// Each action is placed in the dictionary for its submenu group. Within one group, the
			// first action with a given Presentation wins and later ones with the same text are
			// skipped.
			MenuList returnList = new MenuList();

			foreach (AbstractActionRuntime aact in actions)
			{
				Dictionary<string, MenuList> currentNode = returnList.ResolveSubMenuGroupToMenuList(aact.SubMenuGroup, aact.SubMenuGroupSortKey);

				if (!currentNode.ContainsKey(aact.Presentation))
				{
					currentNode.Add(aact.Presentation, new MenuList() { AbstractAction = aact });
				}
			}
			return returnList;
		}

		/// <summary>
		/// Helper for the sort order of the menu.
		/// </summary>
		private int CompareByMenuOrder(AbstractActionRuntime x, AbstractActionRuntime y)
		{
			// The sort keys are left-padded with zeros to six characters so that they compare as
			// numbers. For example, "5" becomes "000005" and sorts before "000012", whereas
			// unpadded "12" would sort before "5". Keys longer than six characters are left as
			// they are.
			string xKey = x.SubMenuGroupSortKey.PadLeft(6, '0') + "#" + x.DividerGroupTag + "#" + x.DividerGroupTagSortKey.PadLeft(6, '0');
			string yKey = y.SubMenuGroupSortKey.PadLeft(6, '0') + "#" + y.DividerGroupTag + "#" + y.DividerGroupTagSortKey.PadLeft(6, '0');
			return xKey.CompareTo(yKey);
		}
		#endregion

		#region WebControlsEvents
		// Provide the eco web user control with the ecospacemanager that is preferred to use.
		protected EcoSpace EcoSpaceManager1_GetEcoSpace(Eco.Web.EcoSpaceStrategyHandler strategyHandler)
		{
			// Returns the space that Page_Load chose from the slot; it is null when no slot
			// resolved.
			return _ecoSpace;
		}

		/// <summary>
		/// Writes any pending changes, returns the space, and nulls the field so that nothing uses
		/// it after it has been returned.
		/// </summary>
		protected void EcoSpaceManager1_Unload(object sender, EventArgs e)
		{
			if (_ecoSpace != null)
			{
				if (_ecoSpace.Active)
					_ecoSpace.UpdateDatabase();

				ServicesLogic.ReturnEcoSpace(_ecoSpace);
				_ecoSpace = null;
			}
		}

		/// <summary>
		/// The redirect carries only the new slot, so any vm and id parameters are dropped.
		/// </summary>
		protected void DropDownList1_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Here we may set slot that we want the client application to work with.
			Response.Redirect(Request.Path + "?slot=" + DropDownList1.SelectedValue, false);
		}
		#endregion
	}
}
