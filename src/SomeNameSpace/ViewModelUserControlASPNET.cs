/*
 * Hosts a ViewModel inside a table-based composite web control. It keeps the root object id and
 * each class's selection, meaning selected grid rows, combo indices and grid page indices, in
 * ViewState across postbacks, and moves values both ways between bound web controls and ViewModel
 * members. OnInit creates the content table and builds the ViewModel from ViewModelName and an
 * EcoSpaceManager found among the naming containers. On a postback, OnPreRender first runs Apply
 * to write posted values and save dirty objects. It then flushes queued index changes, recomputes
 * the current-object variables, raises deferred actions and binds controls, binding again if the
 * variables changed. For a many-association, the current object is found by re-fetching the
 * association's rows through a cached EcoDataSource and taking the ExternalId of the row at the
 * stored index.
 */
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.Services;
using Eco.UmlRt;
using Eco.UmlRt.Impl;
using Eco.ViewModel.Runtime;
using Eco.Web.UI.WebControls;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.Design;
using System.Web.UI.WebControls;

namespace SomeNameSpace
{
  /// <summary>
  /// ASP.NET Web Forms ViewModel User Control (Table based layout)
  /// </summary>
  public partial class ViewModelUserControlASPNET : CompositeDataBoundControl
  {
    /// <summary>
    /// Created once in OnInit, added as a child control with ID "ContentTable" and exposed
    /// read-only through ContentTable.
    /// </summary>
    private Table _viewModelContentTable;
    /// <summary>
    /// Rebuilt on every data bind by EnsureVariables from the ViewModel's OCL variables;
    /// SetViewModelVarsInEDS copies it into each spawned data source and copies nothing while it is
    /// still null.
    /// </summary>
    private IModifiableVariableList _variables;
    /// <summary>
    /// Filled by the OnDataRetrieved callback during a data source Select in GetCurrentVMClass, and
    /// reset to null before each select so a select that delivers nothing yields no current object.
    /// </summary>
    private IEnumerable _retrievedDataMailBox;

    [Browsable(false)]
    public Table ContentTable => _viewModelContentTable;

    public bool ReadOnly { get; set; }

    protected override void Render(HtmlTextWriter writer)
    {
      base.Render(writer);
    }


    [Browsable(false)]
    public string RootId
    {
      get
      {
        // Null and empty ViewState values both come back as "", so callers never see null.
        var res = ViewState["RootId"] as string;
        if (String.IsNullOrEmpty(res))
          return "";
        else
          return res;
      }
      set
      {
        // With no RootVMClass yet, only the id is stored; otherwise the id is resolved at once, as
        // a typed null reference when it does not resolve, and becomes the root content before the
        // span fetch runs.
        ViewState["RootId"] = value;
        if (RootVMClass != null)
        {
          RootVMClass.Content = GetObjectFromId(value, RootVMClass.VMClassDescriptor.ViewModelClass.IClass) as IElement;
          RootVMClass.VMClassDescriptor.ViewModelClass.ViewModel.EnsureSpanFetch();
        }
      }
    }

    public VMClass RootVMClass { get; internal set; }

    /// <summary>
    /// Passing the root class's IClass means an empty or unknown RootId gives a typed null
    /// reference rather than null whenever an EcoSpace exists.
    /// </summary>
    public IEcoObject GetObject()
    {
      IClassifier iclass = null;
      if (ViewModel != null && ViewModel.RootViewModelClass != null)
        iclass = ViewModel.RootViewModelClass.IClass;

      return GetObjectFromId(RootId, iclass);
    }

    /// <summary>
    /// Each non-empty segment is resolved with no classifier, so "A;B;" yields two lookups and the
    /// trailing empty segment is skipped.
    /// </summary>
    private IObjectList GetObjectListFromIds(string semicolonsepidstr)
    {
      if (EcoSpaceManager == null || EcoSpaceManager.EcoSpace == null)
        return null;

      var objlist = EcoServiceHelper.GetVariableFactoryService(EcoSpaceManager.EcoSpace).CreateUntypedObjectList(false);
      foreach (var id in semicolonsepidstr.Split(';'))
      {
        if (id != "")
          objlist.Add(GetObjectFromId(id, null));
      }

      return objlist;
    }

    /// <summary>
    /// Writes each external id followed by ';', e.g. two objects give "A;B;", which is the format
    /// GetObjectListFromIds splits; a null list gives "".
    /// </summary>
    private object GetIdsFromObjectList(IObjectList iObjectList)
    {
      if (EcoSpaceManager == null || iObjectList == null)
        return "";

      string res = "";

      foreach (IObject o in iObjectList)
      {
        res += GetIdFromObject(o) + ";";
      }

      return res;
    }

    public string GetIdFromObject(IEcoObject rootelem)
    {
      if (EcoSpaceManager == null || rootelem == null)
        return null;

      return EcoServiceHelper.GetExternalIdService(EcoSpaceManager.EcoSpace).IdForObject(rootelem);
    }

    /// <summary>
    /// Outside design mode the EcoSpaceManager getter throws when no manager is found, so the null
    /// check here only returns null in the designer.
    /// </summary>
    public IEcoObject GetObjectFromId(string id, IClassifier iclass)
    {
      if (EcoSpaceManager == null)
        return null;

      IEcoObject res = null;

      if (String.IsNullOrEmpty(id))
        res = null;
      else
        res = EcoServiceHelper.GetExternalIdService(EcoSpaceManager.EcoSpace).ObjectForId(id);

      // An empty or unresolved id with an IClass classifier yields a typed null reference; with
      // any other classifier the result stays null.
      if (res == null && EcoSpaceManager.EcoSpace != null && iclass is IClass)
      {
        return EcoServiceHelper.GetVariableFactoryService(EcoSpaceManager.EcoSpace).CreateTypedNullReference(iclass as IClass);
      }
      return res;
    }

    /// <summary>
    /// The id is only assigned when it differs, since the RootId setter reloads the root content
    /// and runs a span fetch; null maps to "", which the setter turns into a typed null reference.
    /// </summary>
    public void SetObject(IEcoObject ieo)
    {
      if (ieo != null)
      {
        var id = EcoServiceHelper.GetExternalIdService(ieo).IdForObject(ieo);

        if (RootId != id)
        {
          RootId = id;
        }
      }
      else
        RootId = "";
    }

    // Id of the EcoSpaceManager control on the page
    [TypeConverter(typeof(EcoSpaceManagerIDConverter))]
    [IDReferenceProperty(typeof(EcoSpaceManager))]
    public string EcoSpaceManagerID
    {
      get
      {
        object id = ViewState["EcoSpaceManagerID"];
        if (id != null)
          return (string)id;

        return string.Empty;
      }
      set
      {
        ViewState["EcoSpaceManagerID"] = value;
        // Clearing the cached manager makes the next EcoSpaceManager access search the naming
        // containers again with the new id.
        _ecoSpaceManager = null;
      }
    }

    private EcoSpaceManager _ecoSpaceManager;

    [Browsable(false)]
    public EcoSpaceManager EcoSpaceManager
    {
      get
      {
        // A found manager is cached; a missing one throws HttpException at run time, while in the
        // designer it returns null and the search is repeated on every access.
        if (_ecoSpaceManager == null)
        {
          _ecoSpaceManager = FindEcoSpaceManager(EcoSpaceManagerID);
          if (_ecoSpaceManager == null)
          {
            if (!this.DesignMode)
              throw new HttpException("Could not find EcoSpaceManagerID " + EcoSpaceManagerID);
          }
        }
        return _ecoSpaceManager;
      }
    }

    /// <summary>
    /// Walks up from this control's naming container, calling FindControl at each level and
    /// stopping at the first hit. The Page is searched last. A null container returns null, and a
    /// hit that is not an EcoSpaceManager also ends the walk, giving null.
    /// </summary>
    private EcoSpaceManager FindEcoSpaceManager(string controlID)
    {
      var namingContainer = (Control)this;
      Control byId = null;

      while (byId == null && namingContainer != this.Page)
      {
        namingContainer = namingContainer.NamingContainer;
        if (namingContainer == null)
          return null;
        byId = namingContainer.FindControl(controlID);
      }

      return byId as EcoSpaceManager;
    }


    public string ViewModelName
    {
      get
      {
        object id = ViewState["ViewModelName"];
        if (id != null)
          return (string)id;

        return string.Empty;
      }
      set
      {
        // The cached ViewModel is only dropped when the name really changes, so assigning the same
        // name does not force a rebuild.
        if (value != (string)ViewState["ViewModelName"])
        {
          ViewState["ViewModelName"] = value;
          _viewModel = null;
        }
      }
    }


    private ViewModel _viewModel;

    [Browsable(false)]
    public ViewModel ViewModel
    {
      get
      {
        EnsureViewModel();
        return _viewModel;
      }
    }

    /// <summary>
    /// In the designer every access rebuilds the content; at run time the ViewModel is built once
    /// and then reused until ViewModelName changes.
    /// </summary>
    private void EnsureViewModel()
    {
      if (this.DesignMode)
      {
        if (!String.IsNullOrEmpty(ViewModelName) && EcoSpaceManager != null)
          CreateContent();
      }
      else
      {
        if (_viewModel == null && !String.IsNullOrEmpty(ViewModelName) && EcoSpaceManager != null)
          CreateContent();
      }
    }


    /// <summary>
    /// Design time looks the ViewModel up by EcoSpaceTypeName and the designer Site, run time by
    /// EcoSpaceType. Both populate this control through ViewModelImplementorAspNet2. When the
    /// lookup returns null, _viewModel keeps its previous value.
    /// </summary>
    private void CreateContent()
    {
      if (this.DesignMode)
      {
        string designedEcoSpacename = "";
        if (EcoSpaceManager != null)
          designedEcoSpacename = EcoSpaceManager.EcoSpaceTypeName;

        ViewModelRTCreator vmrtc = ViewModelDefinitionsInApplication.ViewModelInDesignTime(ViewModelName, designedEcoSpacename, Site);

        if (vmrtc != null)
        {
          _viewModel = new ViewModelImplementorAspNet2(this, vmrtc).PopulateUserControl(this, EcoSpaceManager);
        }
      }
      else
      {
        ViewModelRTCreator vmrtc = ViewModelDefinitionsInApplication.ViewModelFromName(ViewModelName, EcoSpaceManager.EcoSpaceType);

        if (vmrtc != null)
        {
          _viewModel = new ViewModelImplementorAspNet2(this, vmrtc).PopulateUserControl(this, EcoSpaceManager);
        }
      }

      // Periodic actions are shut down on every ViewModel this method produces.
      if (_viewModel != null)
        _viewModel.ShutdownPeriodicActions();

    }

    /// <summary>
    /// Relays the ViewModel's column UI events to this control's public events, with this control
    /// as sender.
    /// </summary>
    internal void HookViewModelEvents(ViewModel vm)
    {
      vm.OnColumnUIApplyStyle += vm_OnColumnUIApplyStyle;
      vm.OnColumnUIOverride += vm_OnColumnUIOverride;
    }

    private void vm_OnColumnUIOverride(object sender, OnColumnUIOverrideArgs e)
    {
      OnColumnUIOverride?.Invoke(this, e);
    }

    private void vm_OnColumnUIApplyStyle(object sender, OnColumnUIApplyStyleArgs e)
    {
      OnColumnUIApplyStyle?.Invoke(this, e);
    }

    public event EventHandler<OnColumnUIApplyStyleArgs> OnColumnUIApplyStyle;
    public event EventHandler<OnColumnUIOverrideArgs> OnColumnUIOverride;

    /// <summary>
    /// Writes posted control values into the current ViewModel objects, then saves. Actions and
    /// bindings that cannot push a value are skipped. Combos whose index equals the one in
    /// ViewState are skipped. Other controls are written only when listed in
    /// _actuallyTouchedControls.
    /// </summary>
    internal void Apply()
    {
      // keeps track of already retrieved ViewModelClasses
      var alreadyretrieved = new Dictionary<ViewModelClass, VMClass>();

      foreach (var bind in ViewModelBindings)
      {
        VMClass store;
        // GetCurrentVMClass may run a data source select per call, so each ViewModel class is
        // resolved only once per Apply.
        if (!alreadyretrieved.TryGetValue(bind.ViewModelColumn.ViewModelClass, out store))
        {
          store = GetCurrentVMClass(bind.ViewModelColumn.ViewModelClass);
          alreadyretrieved.Add(bind.ViewModelColumn.ViewModelClass, store);
        }

        if ((  store != null 
          && !bind.ViewModelColumn.IsAction 
          && bind.ValueFromControlToDSIsPossible()))
        {
              VMAbstractMember targVM = (store)[bind.ViewModelColumn.Name];
              {
          if (bind.ViewModelColumn.SpawnedArtifacts.ContainsKey("combobox") )
          {
            {
              {
                // The selected index recorded in ViewState at the last render tells whether the
                // user actually changed this combo.
                if ((int)ViewState[bind.WebControl.ID + "_SelectedIndex"] == (bind.WebControl as DropDownList).SelectedIndex)
                {
                  continue;
                }

              }
              {


                object val = bind.ValueFromControlToDS();

                // if columnforpicklist does not have a detailassoc we can't be sure that it is a simple value
                IClassifier assocderiv = null;
                // Without a detail association, assocderiv stays null and the posted value is
                // treated as an object id.
                if (bind.ViewModelColumn.ColumnForPickList.DetailAssociation != null)
                  assocderiv = bind.ViewModelColumn.ColumnForPickList.DetailAssociation.GetDerivedType(EcoSpaceManager.EcoSpace);

                if (assocderiv != null && assocderiv is IEnumerationType)
                {
                  foreach (object o in (assocderiv as IEnumerationType).Literals)
                  {
                    // Literals are matched by the string form of their EnumValue against the
                    // posted value. There is no break, so the last matching literal wins. The
                    // "$null$" marker is handled after the loop.
                    if ((o as EnumerationLiteral).EnumValue.ToString() == (string)val)
                    {
                      (targVM as VMNativeTypeAttribute).Value = (o as EnumerationLiteral).EnumValue;
                    }
                  }
                  if ((string)val == "$null$")
                    (targVM as VMNativeTypeAttribute).Value = null;
                }
                else
                {
                  // Only writable elements are updated; a read-only target keeps its value.
                  if ((targVM as VMNativeTypeAttribute).IElement != null && !(targVM as VMNativeTypeAttribute).IElement.ReadOnly)
                  {
                    // An unresolved id with an IClass classifier comes back as a typed null
                    // reference, not null, so the AllowNull check below only applies when the
                    // lookup itself returns null.
                    IElement idbassociated = GetObjectFromId(val as string, assocderiv) as IElement;
                    if ((idbassociated == null) && !(targVM as VMNativeTypeAttribute).AllowNull)
                    {
                      // a null reference cannot be assigned here
                    }
                    else (targVM as VMNativeTypeAttribute).Value = GetObjectFromId(val as string, assocderiv) as IElement;
                  }

                }
              }
            }
          }
          else if (targVM is VMNativeTypeAttribute && !(targVM as VMNativeTypeAttribute).IElement.ReadOnly
            && _actuallyTouchedControls.IndexOf(bind.WebControl) != -1)
          {
              (targVM as VMNativeTypeAttribute).Value = bind.ValueFromControlToDS();
          }

              }
        }
      }

      // A posted value is written once: a later Apply in the same request leaves what an action set.
      _actuallyTouchedControls.Clear();

      // Runs after all bindings are written, so one Apply saves at most once.
      UpdateDatabase();
    }

    /// <summary>
    /// Returns one EcoDataSource per column for fetching an association's rows. It is cached in
    /// _spawnedEDS only when the column has a detail association; without one, every call creates
    /// and adds a new data source. The root external id and the variables are refreshed on every
    /// call.
    /// </summary>
    internal EcoDataSource CreateEcoDataSourceFromVMClassForPropDescBinding(ViewModelColumn viewModelColumn)
    {
      EcoDataSource res;
      IElement currentElement;
      if (_spawnedEDS.ContainsKey(viewModelColumn))
        res = _spawnedEDS[viewModelColumn];
      else
      {
        res = new EcoDataSource();

        // Kept out of ViewState because the rows are fetched again on every request from the
        // current root id.
        res.EnableViewState = false;

        res.AddDefaultProperties = false;
        res.EcoSpaceManagerID = EcoSpaceManagerID;
        res.ManualUpdate = false;

        res.Expression = viewModelColumn.Expression;
        res.SortOnExternalIdWhenNoExplicitSort = true;

        // A case-insensitive "->orderby(" in the expression turns off the default sort on
        // ExternalId, so the expression's own order is kept.
        if (res.Expression.ToLower().Contains("->orderby("))
          res.SortOnExternalIdWhenNoExplicitSort = false;


        res.SupportSorting = true;

        res.RootExternalIdClass = viewModelColumn.OwningDisplayClass.IClass as IClass;
        Controls.Add(res);
        res.NullRowMode = viewModelColumn.NullRowMode;

        bool attributedatabinding = false;

        {
          if (viewModelColumn.DetailAssociation != null)
          {
            ClassifierType ct = viewModelColumn.DetailAssociation.GetDerivedType(EcoSpaceManager.EcoSpace).ClassifierType;
            // Enumeration and string-domain details hold plain values, not objects, so external
            // ids are switched off and the ExternalId column below is remapped to "self.AsString"
            // to serve as the row key.
            if (ct == ClassifierType.Enumeration || ct == ClassifierType.StringDomain)
            {
              res.SortOnExternalIdWhenNoExplicitSort = false;

              // no ExternalId wanted here
              res.AddExternalId = false;

              attributedatabinding = true;
            }


            foreach (ViewModelColumn vmc in viewModelColumn.DetailAssociation.Columns)
            {
              OclColumn oc = new OclColumn() { Name = vmc.Name, Expression = vmc.Expression };
              if (attributedatabinding && vmc.Name == "ExternalId")
                oc.Expression = "self.AsString";

              res.Columns.Add(oc);
            }

            _spawnedEDS.Add(viewModelColumn, res);
            // The ID has the form "EDS.<class>.<column>".
            res.ID = "EDS." + viewModelColumn.ViewModelClass.Name + "." + viewModelColumn.Name;
          }
        }
      }

      currentElement = Current(viewModelColumn.ViewModelClass);

      // The current element of the column's ViewModel class becomes the root of the fetch; with no
      // current element, GetIdFromObject gives null.
      res.RootExternalId = GetIdFromObject(currentElement as IEcoObject);

      SetViewModelVarsInEDS(res);

      return res;

    }

    public override void DataBind()
    {
      DataBind(false);
    }

    /// <summary>
    /// On a postback, the non-current variables saved in ViewState are restored before binding, so
    /// the grid and combo expressions see last request's values.
    /// </summary>
    public void DataBindGridsAndComboListsOnly()
    {
      if (Page.IsPostBack)
      {
        RestoreNonCurrentVariablesFromViewState();
      }

      DataBind(true);
    }

    /// <summary>
    /// Pushes ViewModel values to controls. The server-induced queue is cleared first, because
    /// binding combos can refill it. Variables are rebuilt from the current root, and each binding
    /// gets its enabled and visible flags from the VM_Status single association on the root.
    /// </summary>
    private void DataBind(bool gridsOrCombosonly)
    {
      _currencyIndexQueueServerInduced.Clear();


      if (ViewModel != null)
        EnsureVariables(ViewModel.RootViewModelClass);

      var alreadyretrieved = new Dictionary<ViewModelClass, VMClass>();

      foreach (var col in ViewModelBindings)
      {
        // bind only Datastore controls if we want to bind only grids & combos
        var iscombogridnav = false;

        if (col.ViewModelColumn.SpawnedArtifacts.ContainsKey("grid"))
          iscombogridnav = true;

        if (col.ViewModelColumn.SpawnedArtifacts.ContainsKey("combobox"))
          iscombogridnav = true;

        {
          // In grids-and-combos mode, every binding without a spawned "grid" or "combobox" is
          // skipped.
          if (!iscombogridnav & gridsOrCombosonly)
            continue;

          VMClass currentstore;
          if (!alreadyretrieved.TryGetValue(col.ViewModelColumn.ViewModelClass, out currentstore))
          {
            currentstore = GetCurrentVMClass(col.ViewModelColumn.ViewModelClass);
            alreadyretrieved.Add(col.ViewModelColumn.ViewModelClass, currentstore);
          }

          bool enabled;
          if (col.ViewModelColumn.IsAction)
          {
            // An action with an override expression is evaluated in OCL against the current object
            // with the ViewModel's variables, and the result is negated; without a current object
            // it stays enabled.
            if (!String.IsNullOrEmpty(col.ViewModelColumn.EnableExpressionOverrideFromAbstractAction))
            {
              enabled = true;
              if (currentstore != null && currentstore.Content != null)
                enabled = !SafeBool(Eco.Services.EcoServiceHelper.GetOclService(currentstore.Sp).Evaluate(currentstore.Content, col.ViewModelColumn.EnableExpressionOverrideFromAbstractAction, col.ViewModelColumn.ViewModel.GetIExternalVariableList()).AsObject);
            }
            else
              enabled = !SafeBool(((((RootVMClass["VM_Status"] as VMSingleAssociation).Value[col.ViewModelColumn.NameOfEnabledColumnInRootHandle()] as VMNativeTypeAttribute).Value)));
          }
          else
            enabled = SafeBool(((((RootVMClass["VM_Status"] as VMSingleAssociation).Value[col.ViewModelColumn.NameOfReadOnlyColumnInRootHandle()] as VMNativeTypeAttribute).Value)));

          bool visible = SafeBool(((((RootVMClass["VM_Status"] as VMSingleAssociation).Value[col.ViewModelColumn.NameOfVisibleColumnInRootHandle()] as VMNativeTypeAttribute).Value)));

          col.ValueFromDSToControl(this, currentstore, enabled, visible);
        }
      }
    }

    /// <summary>
    /// Null counts as false; any other value is unboxed as bool, so a non-bool value throws
    /// InvalidCastException.
    /// </summary>
    private bool SafeBool(object p)
    {
      if (p == null)
        return false;

      if ((bool)p)
        return true;
      else
        return false;
    }

    /// <summary>
    /// Finds the VMClass that is current for a ViewModel class by recursion through its RootColumn.
    /// The root class and seeker classes map to RootVMClass. A single association gives its value.
    /// For a many association, the stored grid or combo index is applied to freshly fetched rows,
    /// and the resulting ExternalId is looked up among the association's VMClasses.
    /// </summary>
    internal VMClass GetCurrentVMClass(ViewModelClass viewModelClass)
    {
      if (viewModelClass == ViewModel.RootViewModelClass || viewModelClass.UsedForSeekerColumns)
        return RootVMClass;
      else if (viewModelClass.RootColumn != null)
      {
        var parent = GetCurrentVMClass(viewModelClass.RootColumn.OwningDisplayClass);

        if (parent == null)
          return null;

        var parentmem = parent[viewModelClass.RootColumn.Name];

        if (parentmem is VMManyAssociation)
        {
          int index = 0;
          EcoDataSource eds = null;

          string sortexp = "";

          if (viewModelClass.RootColumn.SpawnedArtifacts.ContainsKey("grid"))
          {
            // the many association has a grid, we want to know its index
            GridView gv = viewModelClass.RootColumn.SpawnedArtifacts["grid"] as GridView;

            // The stored grid index is absolute over all pages, e.g. row 3 on page index 2 with
            // PageSize 10 is stored as 23, and 23 then indexes the full fetched result.
            index = GetSelectedIndexOnGridView(gv);
            var pageindex = GetPageIndexOnGridView(gv);

            // The grid is moved to the page stored in ViewState as a side effect of resolving
            // currency.
            gv.PageIndex = pageindex;

            // Rows are fetched again using the grid's stored sort expression, so the index refers
            // to the same order the user saw.
            eds = CreateEcoDataSourceFromVMClassForPropDescBinding(viewModelClass.RootColumn);

            // take the sorting of the gridview and pass it to the EDS for the fetch
            GetGridViewSortState(gv, out sortexp);
          }
          else if (viewModelClass.RootColumn.ColumnUsedForPickList && viewModelClass.RootColumn.PickListForColumn != null
            && viewModelClass.RootColumn.PickListForColumn.SpawnedArtifacts.ContainsKey("combobox"))
          {
            var cb = (viewModelClass.RootColumn.PickListForColumn.SpawnedArtifacts["combobox"] as DropDownList);

            index = GetSelectedIndexOnCombo(cb);

            eds = CreateEcoDataSourceFromVMClassForPropDescBinding(viewModelClass.RootColumn);
          }

          _retrievedDataMailBox = null;


          if (eds != null)
          {
            // The result is read right after Select returns. If OnDataRetrieved has not run by
            // then, the mailbox stays null and there is no current object.
            eds.GetView("").Select(new DataSourceSelectArguments { SortExpression = sortexp }, OnDataRetrieved);
          }
          // With no ViewState entry the index is -1, so nothing counts as selected.
          if (_retrievedDataMailBox == null || index < 0)
            return null;
          else
          {
            var id = GetExternalIdFromResultData(index, _retrievedDataMailBox);
            return GetVMClassWithIdFromVMManyAssociation(parentmem as VMManyAssociation, id);
          }
        }
        else if (parentmem is VMSingleAssociation)
        {
          return (parentmem as VMSingleAssociation).Value;
        }

        return null;
      }
      else
        return null;
    }

    private VMClass GetVMClassWithIdFromVMManyAssociation(VMManyAssociation vMManyAssociation, string id)
    {
      // "$null$" is the marker GetExternalIdFromResultData returns when no row or id is found at
      // the index.
      if (id == "$null$" || String.IsNullOrEmpty(id))
        return null;

      // Members are scanned linearly and matched on the external id of their content; a member
      // whose content is not an IEcoObject never matches.
      var ids = EcoServiceHelper.GetExternalIdService(EcoSpaceManager.EcoSpace);

      foreach (VMClass vmc in vMManyAssociation)
      {
        if ((vmc.Content is IEcoObject)
          && ids.IdForObject(vmc.Content as IEcoObject) == id)
          return vmc;
      }

      return null;
    }

    public void UpdateDatabase()
    {
      // Without an EcoSpace type or type name there is nothing to save into.
      if (EcoSpaceManager.EcoSpaceType == null && String.IsNullOrEmpty(EcoSpaceManager.EcoSpaceTypeName))
        return;

      // save any changes to the datastore
      if (EcoServiceHelper.GetDirtyListService(EcoSpaceManager.EcoSpace).HasDirtyObjects())
        EcoSpaceManager.UpdateDatabase();
    }

    /// <summary>
    /// The content table is created only once per instance. The ViewModel is then ensured, so it
    /// exists before view state and postback handling.
    /// </summary>
    protected override void OnInit(EventArgs e)
    {
      base.OnInit(e);

      if (!_childsCreated)
      {
        _viewModelContentTable = new Table();
        _viewModelContentTable.EnableViewState = true;
        _viewModelContentTable.ID = "ContentTable";

        Controls.Add(_viewModelContentTable);

        _childsCreated = true;
      }

      EnsureViewModel();
    }

    protected override void LoadViewState(object savedState)
    {
      base.LoadViewState(savedState);
    }


    protected override void OnLoad(EventArgs e)
    {
      base.OnLoad(e);
    }

    /// <summary>
    /// Returns 1 without creating children, because the content table is built in OnInit rather
    /// than from the data source.
    /// </summary>
    protected override int CreateChildControls(IEnumerable dataSource, bool dataBinding)
    {

      return 1;
    }

    /// <summary>
    /// Each ViewModel variable is added by name to the data source view's OCL variables, so the
    /// column expression can refer to it.
    /// </summary>
    internal void SetViewModelVarsInEDS(EcoDataSource eds)
    {
      var target = ((eds.GetView("") as EcoDataSourceView).OclVariables as IModifiableVariableList);

      if (_variables != null)
      {
        foreach (IExternalVariable iev in _variables)
        {
          target.Add(iev.Name, iev.Element);
        }
      }
    }

    /// <summary>
    /// Builds a fresh variable list on each call. A handle whose element is null but whose static
    /// type is an IClass gets a typed null reference, so OCL still sees a typed value.
    /// </summary>
    private void EnsureVariables(ViewModelClass vmc)
    {
      var roote = GetObject();

      _variables = EcoServiceHelper.GetVariableFactoryService(vmc.ViewModel.EcoSpace).CreateVariableList();
      foreach (OclVariable ov in vmc.ViewModel.OclVariables(false).OclVariableCollection)
      {
        IElement e = null;

        if (ov.ElementHandle != null)
        {
          e = ov.ElementHandle.Element;

          if (e == null && ov.ElementHandle.StaticUmlType is IClass)
            e = EcoServiceHelper.GetVariableFactoryService(EcoSpaceManager.EcoSpace).CreateTypedNullReference(ov.ElementHandle.StaticUmlType as IClass);
        }
        _variables.Add(ov.VariableName, e);
      }
    }
    /// <summary>
    /// Counts rows until the index is reached and returns that row's ExternalId property. For
    /// example, index 2 reads the third row. A row without the property, or an index past the end,
    /// ends in "$null$".
    /// </summary>
    private string GetExternalIdFromResultData(int index, IEnumerable iEnumerable)
    {
      int i = 0;
      foreach (ICustomTypeDescriptor ico in iEnumerable)
      {
        if (index == i)
        {
          if (ico.GetProperties()["ExternalId"] != null)
            return ico.GetProperties()["ExternalId"].GetValue(ico) as string;
        }
        i++;
      }

      return "$null$";
    }

    /// <summary>
    /// Receives the rows from the data source Select started in GetCurrentVMClass.
    /// </summary>
    protected void OnDataRetrieved(IEnumerable data)
    {
      _retrievedDataMailBox = data;

      if (data is IList)
      {
        bool nullnottaken = true;
        foreach (IElementProvider el in data)
        {
          if (el.Element != null && el.Element.AsObject != null)
          {
            if (nullnottaken)
            {
              nullnottaken = false;
            }
          }
        }
      }
    }

    protected override object SaveViewState()
    {
      return base.SaveViewState();
    }

    /// <summary>
    /// The order is required. Posted values are applied first. Queued user selections go to
    /// ViewState before currency is recomputed, so GetCurrentVMClass reads the new indices.
    /// Deferred actions run on up-to-date current variables, and controls are bound last.
    /// </summary>
    protected override void OnPreRender(EventArgs e)
    {
      if (Page.IsPostBack)
      {
        Apply();
      }


      StoreCurrentVarsInViewState();

      SetCurrentVars();

      DoDeferedActions();

      DataBind();

      // Combo indices set by the server during binding are stored now, so the next request
      // compares posted indices against what was actually rendered.
      StoreCurrentVarsInViewStateServerInduced();

      // A second pass is needed when binding changed a selection, e.g. a server-set combo index
      // that changes the current object of a dependent class.
      if (SetCurrentVars())
      {
        DataBind();
      }

      SaveNonCurrentVariablesToViewState();

      base.OnPreRender(e);
    }

    /// <summary>
    /// Persists every non-"vCurrent_" variable under "var_&lt;name&gt;". Object lists become
    /// "id;id;", ECO objects become external ids and other elements their AsObject. The list check
    /// comes before the IEcoObject check. A null value writes nothing, so an older ViewState entry
    /// stays.
    /// </summary>
    private void SaveNonCurrentVariablesToViewState()
    {
      if (ViewModel == null)
        return;
      foreach (OclVariable ov in ViewModel.OclVariables(false).OclVariableCollection)
      {
        if (ov.VariableName.StartsWith("vCurrent_"))
          continue;

        var o = ViewModel.GetOclVariableValueFromName(ov.VariableName);

        if (o is IElementProvider)
          o = (o as IElementProvider).Element;

        if (o is IObjectList)
          o = GetIdsFromObjectList(o as IObjectList);

        if (o is IEcoObject)
          o = GetIdFromObject(o as IEcoObject);

        if (o is IElement)
          o = (o as IElement).AsObject;

        if (o != null)
          ViewState["var_" + ov.VariableName] = o;
      }
    }

    /// <summary>
    /// Raised once per PreRender, after current variables are set and before the first DataBind.
    /// </summary>
    public event EventHandler<EventArgs> OnDeferedActions;

    private void DoDeferedActions()
    {
      OnDeferedActions?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Copies the server-induced indices into ViewState, overwriting any value for the same key.
    /// </summary>
    private void StoreCurrentVarsInViewStateServerInduced()
    {
      foreach (var k in _currencyIndexQueueServerInduced)
        ViewState[k.Key] = k.Value;
    }

    /// <summary>
    /// Copies the user-driven indices into ViewState, where the GetSelectedIndex and GetPageIndex
    /// methods read them.
    /// </summary>
    private void StoreCurrentVarsInViewState()
    {
      
      foreach (var k in _currencyIndexQueue)
        ViewState[k.Key] = k.Value;
    }

    /// <summary>
    /// For every ViewModel class, compares its current variable with the element of its current
    /// VMClass. IElements are unwrapped to AsObject on both sides, and DynamicEnumString values are
    /// unwrapped before assignment. On any reference difference the variable is set and true is
    /// returned.
    /// </summary>
    public bool SetCurrentVars()
    {
      var haschange = false;
      if (ViewModel != null && RootVMClass != null)
      {
        foreach (var vmc in ViewModel.AllViewModelClasses.Values)
        {
          object vmscurrent = null;

          var vmclass = GetCurrentVMClass(vmc);
          if (vmclass != null)
            vmscurrent = vmclass.Element;
          else
            vmscurrent = null;

          if (vmscurrent is IElement && (vmscurrent as IElement).AsObject is DynamicEnumString)
          {
            vmscurrent = (vmscurrent as IElement).AsObject;
          }

          object currvar = ViewModel.GetOclVariableValueFromName(vmc.NameOfCurrentVariable_Ocl());
          if (currvar is IElement && (currvar as IElement).AsObject is DynamicEnumString)
          {
            currvar = (currvar as IElement).AsObject;
          }

          object fromv = currvar;
          if (fromv is IElement)
            fromv = (fromv as IElement).AsObject;

          object tov = vmscurrent;
          if (tov is IElement)
            tov = (tov as IElement).AsObject;


          if (!ReferenceEquals(fromv, tov))
          {
            haschange = true;
            ViewModel.SetOclVariableValueFromName(vmc.NameOfCurrentVariable_Ocl(), vmscurrent);
          }
        }
      }

      return haschange;
    }
    /// <summary>
    /// Returns null in the designer or without an EcoSpace. For a class with a RootColumn it uses
    /// GetCurrentVMClass and turns any exception into null; otherwise it returns the root object as
    /// an IObject.
    /// </summary>
    public IElement Current(ViewModelClass vc)
    {
      if (!( !DesignMode && EcoSpaceManager != null ) || EcoSpaceManager.EcoSpace == null)
        return null;


      else if (vc.RootColumn != null)
      {
        try
        {
          if (EcoSpaceManager != null && EcoSpaceManager.EcoSpace != null)
          {
            VMClass vmc = GetCurrentVMClass(vc);
            if (vmc != null)
              return vmc.Element;
            else
              return null;
          }
          else
            return null;

        }
        catch
        {
          return null;
        }
      }
      else
      {
        IEcoObject ieo = GetObject();

        if (ieo != null)
          return ieo.AsIObject();
        else
          return null;
      }

    }

    /// <summary>
    /// Both grid command buttons are shown unless turned off.
    /// </summary>
    private bool _gridsHasEditButton = true;
    public bool GridsHasEditButton
    {
      get { return _gridsHasEditButton; }
      set { _gridsHasEditButton = value; }
    }

    private bool _gridsHasSelectButton = true;
    public bool GridsHasSelectButton
    {
      get { return _gridsHasSelectButton; }
      set { _gridsHasSelectButton = value; }
    }

    public GridLines GridsGridLines { get; set; }
    public bool GridsAllowPaging { get; set; }
    public string GridsCssClass { get; set; }
    public string GridsPagerStyleCssClass { get; set; }
    public string GridsAlternatingRowStyleCssClass { get; set; }
    public string GridsSelectedRowStyleCssClass { get; set; }

    /// <summary>
    /// Sort expression and direction are stored together under the grid's ID, so the restore below
    /// casts the direction only when an expression was stored.
    /// </summary>
    internal void RememberGridViewSortState(GridView gridView)
    {
      ViewState[gridView.ID + "_sortexpression"] = gridView.SortExpression;
      ViewState[gridView.ID + "_sortdirection"] = gridView.SortDirection;
    }

    internal void RestoreGridViewSortState(GridView gridView)
    {
      if (ViewState[gridView.ID + "_sortexpression"] != null)
      {
        gridView.Sort((string)ViewState[gridView.ID + "_sortexpression"], ( SortDirection ) ViewState[gridView.ID + "_sortdirection"]);
      }
    }


    /// <summary>
    /// Builds the sort string for a data source select, e.g. "Name" with Descending gives "Name
    /// desc"; it is empty unless both values are stored.
    /// </summary>
    public void GetGridViewSortState(GridView gridView, out string SortExpression)
    {
      var sor = ViewState[gridView.ID + "_sortexpression"];
      var dir = ViewState[gridView.ID + "_sortdirection"];

      if (sor != null && dir != null)
      {
        SortExpression = sor as string;

        if ((SortDirection)dir == SortDirection.Ascending)
          SortExpression += " asc";
        else
          SortExpression += " desc";

      }
      else
      {
        SortExpression = "";
      }
    }
    // Default ResourceLocations
    [Editor(typeof(ImageUrlEditor), typeof(UITypeEditor))]
    public String GridEditImageSelect { get; set; }
    [Editor(typeof(ImageUrlEditor), typeof(UITypeEditor))]
    public String GridEditImageEdit { get; set; }
    [Editor(typeof(ImageUrlEditor), typeof(UITypeEditor))]
    public String GridEditImageCancel { get; set; }
    [Editor(typeof(ImageUrlEditor), typeof(UITypeEditor))]
    public String GridEditImageUpdate { get; set; }

    /// <summary>
    /// A non-null edit button means the grid row is in normal mode, and only the select and edit
    /// buttons are configured. Otherwise only the update and cancel buttons are. An empty image
    /// property falls back to an embedded web resource.
    /// </summary>
    internal void UpdateCommandCol(ImageButton bedit, ImageButton bselect, ImageButton bupdate, ImageButton bcancel)
    {
      if (bedit != null)
      {
        bedit.Visible = this.GridsHasEditButton;
        bselect.Visible = this.GridsHasSelectButton;

        if (String.IsNullOrEmpty(GridEditImageSelect))
          bselect.ImageUrl = Page.ClientScript.GetWebResourceUrl(this.GetType(), "Eco.Web.Resources.ViewModelForAspNet.pick.gif");
        else
          bselect.ImageUrl = GridEditImageSelect;

        if (String.IsNullOrEmpty(GridEditImageEdit))
          bedit.ImageUrl = Page.ClientScript.GetWebResourceUrl(this.GetType(), "Eco.Web.Resources.ViewModelForAspNet.edit.gif");
        else
          bedit.ImageUrl = GridEditImageEdit;

      }
      else
      {
        if (String.IsNullOrEmpty(GridEditImageCancel))
          bcancel.ImageUrl = Page.ClientScript.GetWebResourceUrl(this.GetType(), "Eco.Web.Resources.ViewModelForAspNet.delete.gif");
        else
          bcancel.ImageUrl = GridEditImageCancel;

        if (String.IsNullOrEmpty(GridEditImageUpdate))
          bupdate.ImageUrl = Page.ClientScript.GetWebResourceUrl(this.GetType(), "Eco.Web.Resources.ViewModelForAspNet.pick.gif");
        else
          bupdate.ImageUrl = GridEditImageUpdate;
      }
    }

    private bool _PostbackOnComboboxChange;

    public bool PostbackOnComboboxChange
    {
      get { return _PostbackOnComboboxChange; }
      set { _PostbackOnComboboxChange = value; }
    }

    /// <summary>
    /// Only when PostbackOnComboboxChange is set does a combo post back on change and queue its new
    /// index.
    /// </summary>
    internal void ConsiderChangePostback(ViewModelColumn vcol, System.Web.UI.WebControls.DropDownList cb)
    {
      if (PostbackOnComboboxChange)
      {

        cb.SelectedIndexChanged += cb_SelectedIndexChanged;

        cb.AutoPostBack = true;
      }
    }

    void cb_SelectedIndexChanged(object sender, EventArgs e)
    {
      var cb = sender as DropDownList;

      // an unchanged index needs no update
      if ((int)ViewState[cb.ID + "_SelectedIndex"] == cb.SelectedIndex)
        return;

      QueueSetSelectedIndexOnCombo(cb);
    }

    //UC presentations look and feel
    public bool GridSizeFixedWithScrollbar { get; set; }

    /// <summary>
    /// Defaults to 30.
    /// </summary>
    private int _commandoColumnWidth = 30;
    public int CommandoColumnWidth
    {
      get { return _commandoColumnWidth; }
      set { _commandoColumnWidth = value; }
    }

    /// <summary>
    /// Raised from QueueSetSelectedIndexOnGridView when a grid row is selected.
    /// </summary>
    public event EventHandler<OnGridViewSelectionArgs2> OnGridViewSelection;

    /// <summary>
    /// The page changes on the grid at once, but the stored page index used for currency only
    /// updates when PreRender flushes the queue.
    /// </summary>
    internal void QueueSetPageIndexOnGridView(GridView gv, int newpageindex)
    {
      gv.PageIndex = newpageindex;
      _currencyIndexQueue.Add(gv.ID + "_PageIndex", newpageindex);
    }
    internal void QueueSetSelectedIndexOnCombo(DropDownList dropDownList)
    {
      _currencyIndexQueue.Add(dropDownList.ID + "_SelectedIndex", dropDownList.SelectedIndex);
    }
    /// <summary>
    /// Kept apart from the user queue because DataBind clears it at its start and PreRender stores
    /// it after binding.
    /// </summary>
    internal void QueueSetSelectedIndexOnComboServerInduced(DropDownList dropDownList)
    {
      _currencyIndexQueueServerInduced.Add(dropDownList.ID + "_SelectedIndex", dropDownList.SelectedIndex);
    }

    /// <summary>
    /// Cache of spawned data sources keyed by column, filled by
    /// CreateEcoDataSourceFromVMClassForPropDescBinding.
    /// </summary>
    private Dictionary<ViewModelColumn, EcoDataSource> _spawnedEDS = new Dictionary<ViewModelColumn, EcoDataSource>();
    
    internal void QueueSetSelectedIndexOnGridView(GridView gv)
    {
      var originalIndex = gv.SelectedIndex;

      // The absolute index uses the page stored in ViewState, not gv.PageIndex; e.g. row 4 on
      // stored page 1 with PageSize 10 queues 14.
      _currencyIndexQueue.Add(gv.ID + "_SelectedIndex", gv.SelectedIndex + this.GetPageIndexOnGridView(gv) * gv.PageSize );

      if (OnGridViewSelection != null)
      {
        object selected = null;

        // The DataKeys lookup uses the page-relative row; a row outside DataKeys leaves Selected
        // null.
        if (originalIndex < gv.DataKeys.Count)
          selected = gv.DataKeys[originalIndex].Value;

        // Segment [2] of the id is the class name. This depends on GridFor's
        // "Grid.<root class>.<class>" style of naming.
        var vmcn = gv.ID.Split(new char[] { '.' })[2];

        var vmc = ViewModel.AllViewModelClasses[vmcn];

        OnGridViewSelection(this, new OnGridViewSelectionArgs2 { GridView = gv, ViewModelClass = vmc, Selected = selected  });
      }
    }

    /// <summary>
    /// Defaults to the first page when nothing is stored.
    /// </summary>
    internal int GetPageIndexOnGridView(GridView gv)
    {
      var o = ViewState[gv.ID + "_PageIndex"];
      if (o is int)
      {
        return (int)o;
      }
      else
        return 0;
    }

    /// <summary>
    /// -1 means no stored selection, which GetCurrentVMClass treats as no current object.
    /// </summary>
    internal int GetSelectedIndexOnGridView(GridView gv)
    {
      var o = ViewState[gv.ID + "_SelectedIndex"];
      if (o is int)
      {
        return (int)o;
      }
      else
        return -1;
    }

    internal int GetSelectedIndexOnCombo(DropDownList drop)
    {
      var o = ViewState[drop.ID + "_SelectedIndex"];
      if (o is int)
      {
        return (int)o;
      }
      else
        return -1;
    }







    /// <summary>
    /// Apply and DataBind walk this list in order, so its order is the order of writes and binds.
    /// </summary>
    internal List<ViewModelBinding2> ViewModelBindings = new List<ViewModelBinding2>();

    /// <summary>
    /// Apply writes non-combo values only for controls in this list and clears it afterwards.
    /// </summary>
    internal List<object> _actuallyTouchedControls = new List<object>();
    private Dictionary<string, int> _currencyIndexQueueServerInduced = new Dictionary<string, int>();


    // handling of child controls
    bool _childsCreated = false;

    Dictionary<ViewModelClass, IEnumerable> _data = new Dictionary<ViewModelClass, IEnumerable>();

    List<Control> _DataBindNeedsFound = new List<Control>();
    /// <summary>
    /// User-driven index changes keyed "&lt;control ID&gt;_SelectedIndex" or "_PageIndex", copied
    /// to ViewState early in PreRender.
    /// </summary>
    private Dictionary<string, int> _currencyIndexQueue = new Dictionary<string, int>();
  }
}
