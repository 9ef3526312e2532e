/*
 * Builds an ASP.NET Web Forms user interface for a view model inside a ViewModelUserControlASPNET.
 * The view model runtime calls back into this IViewUICreator for each column, and each call
 * creates a control: button, drop-down, calendar, checkbox, image, label, text box or grid.
 * AddAndPosition then places the control in a cell of the target control's ContentTable, a matrix
 * of cells that PrepareDisplayGrid builds. FinalizeUI afterwards hides cells covered by spans and
 * fills the empty ones. Every control is registered as a ViewModelBinding2 with getter and setter
 * delegates from the Set-Get region, through which values, read-only and visibility state flow
 * between view model and control, while grid and change events forward selection, paging, sort and
 * touched-control state to the target control.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Eco.EditorAssists;
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.ModelLayer;
using Eco.Web.UI.WebControls;
using Eco.ViewModel.Runtime;
using Eco.UmlRt;
using Eco.Services;
using AppCompleteGeneric;

namespace SomeNameSpace
{
    /// <summary>
    /// Implements the UI-creation callbacks for one target user control; all created controls,
    /// bindings and scripts are attached to that control.
    /// </summary>
    public class ViewModelImplementorAspNet2 :  IViewUICreator

    {
        /// <summary>
        /// Runtime creator handed to ViewModelHelper.CreateFromViewModel in the constructor.
        /// </summary>
        private ViewModelRTCreator _viewModelRTCreator;
        /// <summary>
        /// The user control that owns the content table, bindings, EcoSpaceManager and the queued
        /// selection/paging state that every method here writes into.
        /// </summary>
        private ViewModelUserControlASPNET _targetcontrol;

        /// <summary>
        /// Builds the root view model class for the target control, with this instance as the UI
        /// creator, as soon as the object is constructed.
        /// </summary>
        public ViewModelImplementorAspNet2(ViewModelUserControlASPNET targetControl, ViewModelRTCreator vmc)
        {
            _viewModelRTCreator = vmc;
            _targetcontrol = targetControl;
            // Passing HookViewModelEvents as a callback sets ViewModel. The first-request branch
            // below reads ViewModel, so it depends on that callback having run during this call.
            _targetcontrol.RootVMClass = ViewModelHelper.CreateFromViewModel(_targetcontrol.EcoSpaceManager.EcoSpaceType, _targetcontrol.EcoSpaceManager.EcoSpace, null, vmc, null, this, HookViewModelEvents, false, _targetcontrol.EcoSpaceManager.EcoSpace as IEcoServiceProvider, false);
            // On a postback RootId is assigned its own current value, which runs its setter again;
            // on the first request span fetch is requested, but only when an EcoSpace exists.
            if (_targetcontrol.Page.IsPostBack)
                _targetcontrol.RootId = _targetcontrol.RootId;
            else
                if (_targetcontrol.EcoSpaceManager.EcoSpace != null)
                {
                    ViewModel.EnsureSpanFetch();
                }
        }
        /// <summary>
        /// Set only through HookViewModelEvents; null until the view model callback has run.
        /// </summary>
        public ViewModel ViewModel { get; set; }

        /// <summary>
        /// Callback given to CreateFromViewModel. It turns AddExternalIdColumn on before storing
        /// the view model, and the drop-downs and grids built here key on a field named ExternalId.
        /// It then lets the target control hook its own events.
        /// </summary>
        internal void HookViewModelEvents(ViewModel vm)
        {
            vm.AddExternalIdColumn = true;
            ViewModel = vm;
            _targetcontrol.HookViewModelEvents(vm);
        }

        #region Interface members

        /// <summary>
        /// Ignores both arguments and returns the view model captured by HookViewModelEvents.
        /// </summary>
        public ViewModel PopulateUserControl(ViewModelUserControlASPNET ViewModelASPNET, EcoSpaceManager ecoSpaceManager)
        {
            return ViewModel;
        }

        public void InPlacePopup(ViewModelColumn vcol)
        {
        }

        /// <summary>
        /// Creates a button whose caption is the column's presentation string. The label cell is
        /// therefore skipped (addLabel false). The binding's setter drives Enabled/Visible, and the
        /// click runs onExecute through an execute context tied to the target control.
        /// </summary>
        public void Action(ViewModelColumn vcol, Action onExecute)
        {
            Button btn = new Button();
            btn.Text = vcol.PresentationString;
            _targetcontrol.ViewModelBindings.Add(new ViewModelBinding2(vcol, btn, GetActionEnable, SetActionEnable));
            btn.Click += new ViewModelUserControlASPNETActionExecuteContext(_targetcontrol, onExecute).Execute;
            AddAndPosition(vcol, btn, false);
        }

        /// <summary>
        /// Builds a drop-down for a pick-list column; items and the selected value are filled later
        /// by SetValueInDropDownList, not here.
        /// </summary>
        public void Combobox(ViewModelColumn vcol)
        {
            System.Web.UI.WebControls.DropDownList ddl = new DropDownList();
            // Only the initial state; SetValueInDropDownList later overwrites Enabled from the
            // binding's read-only flag.
            ddl.Enabled = !_targetcontrol.ReadOnly;
            var colFordetail = vcol.ColumnForPickList;

            ddl.DataValueField = "ExternalId";
            // Without a detail association with at least one column, DataTextField stays unset.
            // For enum and persistent enum classes, the value field becomes that first column as
            // well, so item values are the enum texts that SetValueInDropDownList compares against
            // value.ToString().
            if (colFordetail.DetailAssociation != null && colFordetail.DetailAssociation.Columns.Count > 0)
            {
                ddl.DataTextField = colFordetail.DetailAssociation.Columns[0].Name;
                if (colFordetail.DetailAssociation != null && (colFordetail.DetailAssociation.IClass.ClassifierType == ClassifierType.Enum || colFordetail.DetailAssociation.IClass.ClassifierType == ClassifierType.PersistentEnum))
                    ddl.DataValueField = colFordetail.DetailAssociation.Columns[0].Name;
            }
            _targetcontrol.ViewModelBindings.Add(new ViewModelBinding2(vcol, ddl, GetValueInDropDownList, SetValueInDropDownList));
            // The same drop-down is also stored under "control" by AddAndPosition, so it is
            // reachable under two keys.
            vcol.SpawnedArtifacts.Add("combobox", ddl);
            AddAndPosition(vcol, ddl);
            // Lets the target control decide whether a change in this drop-down posts back.
            _targetcontrol.ConsiderChangePostback(vcol, ddl);
        }

        /// <summary>
        /// Default placement, which also adds a caption label to the left.
        /// </summary>
        private void AddAndPosition(ViewModelColumn vcol, WebControl ctrl)
        {
            AddAndPosition(vcol, ctrl, true);
        }

        /// <summary>
        /// Puts ctrl into the cell at (XPos, YPos), spans that cell, and optionally adds a caption
        /// label further left in the same row.
        /// </summary>
        private void AddAndPosition(ViewModelColumn vcol, WebControl ctrl, bool addLabel)
        {
            // IDs combine control type, view model class and column, e.g. a DropDownList for
            // column Name in class Person gets "DropDownList.Person.Name".
            ctrl.ID = ctrl.GetType().Name + "." + vcol.ViewModelClass.Name + "." + vcol.Name;
            ctrl.CssClass = vcol.StyleRef;
            // With no style reference the control fills its cell. A drop-down is instead sized to
            // the row span in pixels, e.g. RowSpan 2 and RowHeight 20 give "40px".
            if (vcol.StyleRef == "")
            {
                ctrl.ControlStyle.Width = new Unit("100%");
                ctrl.ControlStyle.Height = new Unit("100%");
                if (ctrl is System.Web.UI.WebControls.DropDownList)
                    ctrl.ControlStyle.Height = new Unit((vcol.RowSpan * vcol.ViewModel.RowHeight).ToString() + "px");
            }
            // XPos and YPos must lie within the RowCount by ColCount cells created by
            // PrepareDisplayGrid, otherwise the indexer throws.
            TableCell tc = _targetcontrol.ContentTable.Rows[vcol.YPos].Cells[vcol.XPos];
            tc.Controls.Add(ctrl);
            tc.ColumnSpan = vcol.ColSpan;
            tc.RowSpan = vcol.RowSpan;
            vcol.SpawnedArtifacts.Add("control", ctrl);
            // The label goes PresentationStringColSpan cells left of the control, e.g. XPos 3 with
            // span 2 uses cell 1. With XPos 1 and span 2 the index would be -1, so no label is
            // made. Blank captions also get no label.
            if (addLabel && vcol.PresentationString.Trim() != "" && vcol.XPos - vcol.PresentationStringColSpan >= 0)
            {
                TableCell tcLabel = _targetcontrol.ContentTable.Rows[vcol.YPos].Cells[vcol.XPos - vcol.PresentationStringColSpan];
                Label Caption = new System.Web.UI.WebControls.Label();
                Caption.Text = vcol.PresentationString.Trim();
                Caption.CssClass = vcol.StyleRef;
                tcLabel.ColumnSpan = vcol.PresentationStringColSpan;
                tcLabel.EnableViewState = false;
                tcLabel.Controls.Add(Caption);
                if (vcol.StyleRef == "")
                    Caption.ControlStyle.Width = new Unit("100%");
                    
                // Registered as an artifact so other code can reach the caption by key.
                vcol.SpawnedArtifacts.Add("label", Caption);
            }

            // Every placement assigns the same lookup function to the owning display class, so the
            // last call wins.
            vcol.OwningDisplayClass.FunctionToFindCurrent = _targetcontrol.Current;
        }

        /// <summary>
        /// Runs after all controls are placed: hides cells covered by another cell's span and sizes
        /// each cell as a percentage of the grid.
        /// </summary>
        public void FinalizeUI(ViewModel vm)
        {
            //first run though and replace all cells in same row that are spawned from this or will appear first with filler
            bool[][] UsedCell = new bool[vm.ColCount][];

            for (int i = 0; i < UsedCell.Length; i++)
                UsedCell[i] = new bool[vm.RowCount];

            int x, y;
            y = 0;
            foreach (TableRow row in _targetcontrol.ContentTable.Rows)
            {
                x = 0;
                foreach (TableCell cell in row.Cells)
                {
                    // A spanned cell marks every position it covers, then clears its own origin.
                    // E.g. a cell at (1,0) with ColumnSpan 2 and RowSpan 2 marks
                    // (1,0),(2,0),(1,1),(2,1) and then unmarks (1,0). Spans reaching past the grid
                    // edge make the array index throw.
                    if (cell.ColumnSpan > 1 || cell.RowSpan > 1)
                    {
                        // An unset ColumnSpan is 0, so at least one column is counted. RowSpan is
                        // used as is; at 0 the inner loop does nothing and only the mark on the
                        // origin row applies.
                        int numHCells = Math.Max(cell.ColumnSpan, 1);
                        int numVCells = cell.RowSpan;
                        for (int i = numHCells; i > 0; i--)
                        {
                            UsedCell[x + i - 1][y] = true; //mark as placed at first
                            for (int j = numVCells; j > 0; j--)
                            {
                                UsedCell[x + i - 1][y - 1 + j] = true;  //mark as placed in rest
                            }
                        }
                        UsedCell[x][y] = false; //mark as not placed at first
                    }
                    x++;
                    if (vm.ColCount > 0 && vm.RowCount > 0)
                    {
                        // Example: ColCount 4 and ColumnSpan 0 give 25%, ColumnSpan 3 gives 75%;
                        // RowCount 6 and RowSpan 1 give round(16.67) = 17%.
                        int pctW = (int)Math.Round(100.0 * (Math.Max(1, cell.ColumnSpan)) / (vm.ColCount));
                        int pctH = (int)Math.Round(100.0 * (Math.Max(1, cell.RowSpan)) / (vm.RowCount));
                        cell.Width = new Unit(pctW.ToString() + "%");
                        cell.Height = new Unit(pctH.ToString() + "%");
                    }
                }
                y++;
            }
            // Covered cells are hidden rather than removed, so each row keeps one cell per column
            // and the [x][y] indexing used here and in AddAndPosition stays aligned.
            List<Tuple<int, TableRow>> toRemove = new List<Tuple<int, TableRow>>();
            y = 0;
            foreach (TableRow row in _targetcontrol.ContentTable.Rows)
            {
                for (int i = row.Cells.Count - 1; i >= 0; i--)
                {
                    // Uncovered cells with no control get a non-breaking-space label so the cell
                    // is never rendered empty.
                    if (UsedCell[i][y])
                    {
                        toRemove.Add(new Tuple<int, TableRow>(i, row));
                    }
                    else if (row.Cells[i].Controls.Count == 0)
                        row.Cells[i].Controls.Add(new Label { EnableViewState = false, Text = " \u00A0" }); //add filler
                }
                y++;
            }
            foreach (var i in toRemove)
                i.Item2.Cells[i.Item1].Visible = false;
        }

        /// <summary>
        /// Builds a GridView for a nested view model class. It is wrapped in one of three ways: a
        /// two-row table with caption and grid (or scroll div) when there is a presentation string;
        /// the scroll div alone when GridSizeFixedWithScrollbar is set; otherwise a one-row table.
        /// Rows are bound later by SetValueInGrid.
        /// </summary>
        public void GridFor(ViewModelClass vclass)
        {
            GridView gv = new GridView();
            gv.ID = "Grid." + vclass.RootColumn.ViewModelClass.Name + "." + vclass.Name; //must be unique due to datasource
            gv.GridLines = _targetcontrol.GridsGridLines;
            gv.AllowPaging = _targetcontrol.GridsAllowPaging;
            gv.CssClass = _targetcontrol.GridsCssClass;
            gv.PagerStyle.CssClass = _targetcontrol.GridsPagerStyleCssClass;
            gv.AlternatingRowStyle.CssClass = _targetcontrol.GridsAlternatingRowStyleCssClass;
            gv.SelectedRowStyle.CssClass = _targetcontrol.GridsSelectedRowStyleCssClass;
            gv.ControlStyle.Width = new Unit(100, UnitType.Percentage);
            // Used only as the scroll div height, e.g. RowHeight 20 and RowSpan 5 give 100px.
            Unit height = new Unit((vclass.ViewModel.RowHeight * vclass.RootColumn.RowSpan), UnitType.Pixel);

            gv.AutoGenerateColumns = false;
            // Row keys come from the ExternalId field enabled in HookViewModelEvents.
            gv.DataKeyNames = new String[] { "ExternalId" };
            gv.AllowSorting = true;
            // A style reference on the root column replaces the grid CSS class set from the target
            // control just above.
            if (vclass.RootColumn.StyleRef != "")
                gv.CssClass = vclass.RootColumn.StyleRef;
            vclass.RootColumn.SpawnedArtifacts.Add("grid", gv);
            // A label with overflow set acts as the scrolling container; its ID lets the startup
            // script find it on the client.
            Label scrolldiv = new Label();
            scrolldiv.ID = "GridScrolldiv_" + vclass.Name;
            scrolldiv.Text = "";
            scrolldiv.Style.Add("overflow-y", "auto");
            scrolldiv.Style.Add("overflow-x", "auto");
            scrolldiv.EnableViewState = true;
            scrolldiv.Height = height;

            if (vclass.RootColumn.PresentationString != "")
            {
                Table t = new Table();
                t.EnableViewState = true;
                t.Rows.Add(new TableRow());
                t.Rows.Add(new TableRow());
                t.Rows[0].Height = vclass.ViewModel.RowHeight;
                Label lbl = new Label();
                lbl.EnableViewState = false;
                lbl.Text = vclass.RootColumn.PresentationString;
                lbl.CssClass = vclass.RootColumn.StyleRef;

                t.Rows[0].Cells.Add(new TableCell());
                t.Rows[1].Cells.Add(new TableCell());
                t.Rows[0].Cells[0].Controls.Add(lbl);
                if (_targetcontrol.GridSizeFixedWithScrollbar)
                {
                    scrolldiv.Controls.Add(gv);
                    t.Rows[1].Cells[0].Controls.Add(scrolldiv);
                }
                else
                    t.Rows[1].Cells[0].Controls.Add(gv);

                // AddAndPosition has put the wrapper into a content cell, so its parent is that
                // TableCell, which is top-aligned.
                AddAndPosition(vclass.RootColumn, t, false);
                (t.Parent as TableCell).VerticalAlign = VerticalAlign.Top;
            }
            else
            {
                if (_targetcontrol.GridSizeFixedWithScrollbar)
                {
                    scrolldiv.Controls.Add(gv);
                    AddAndPosition(vclass.RootColumn, scrolldiv, false);
                    (scrolldiv.Parent as TableCell).VerticalAlign = VerticalAlign.Top;
                }
                else
                {
                    Table t = new Table();
                    t.EnableViewState = true;
                    t.Rows.Add(new TableRow());
                    t.Rows[0].Cells.Add(new TableCell());
                    t.Rows[0].Cells[0].Controls.Add(gv);
                    AddAndPosition(vclass.RootColumn, t, false);
                    (gv.Parent as TableCell).VerticalAlign = VerticalAlign.Top;
                }
            }
            // No getter is given, so grid contents are never read back through the binding; the
            // setter rebinds the data source.
            _targetcontrol.ViewModelBindings.Add(new ViewModelBinding2(vclass.RootColumn, gv, null, SetValueInGrid));
            if (_targetcontrol.GridSizeFixedWithScrollbar)
            {
                // ClientID is read only after the div is in the control tree. The registered
                // script saves the div's scrollTop when a partial postback begins and restores it
                // when it ends, using the ASP.NET AJAX PageRequestManager and $get. Names are
                // suffixed with the client ID so several grids do not clash.
                string scrolldivClientID = scrolldiv.ClientID;
                _targetcontrol.Page.ClientScript.RegisterStartupScript(_targetcontrol.GetType(),
                                                                scrolldivClientID + "_RestoreScrollPos",
                                                                      "var yPos_" + scrolldivClientID + "=0;\r\n" +
                                                                      "var prm = Sys.WebForms.PageRequestManager.getInstance();\r\n" +
                                                                      "if (prm!=null)\r\n" +
                                                                      "{\r\n" +
                                                                      "   prm.add_beginRequest(BeginRequestHandler_" + scrolldivClientID + ");\r\n" +
                                                                      "   prm.add_endRequest(EndRequestHandler_" + scrolldivClientID + ");\r\n" +
                                                                      "}\r\n" +
                                                                      "function BeginRequestHandler_" + scrolldivClientID + "(sender, args) {\r\n" +
                                                                      "    zzz=$get('" + scrolldivClientID + "');\r\n" +
                                                                      "    if (zzz!=null)\r\n" +
                                                                      "       yPos_" + scrolldivClientID + " = zzz.scrollTop;\r\n" +
                                                                      "}\r\n" +
                                                                      "function EndRequestHandler_" + scrolldivClientID + "(sender, args) {\r\n" +
                                                                      "    $get('" + scrolldivClientID + "').scrollTop = yPos_" + scrolldivClientID + ";\r\n" +
                                                                      "}\r\n", true);
                // Header CSS class for scrolling grids; a style reference below overrides it.
                gv.HeaderStyle.CssClass = "headerfreeze";
            }

            gv.Columns.Clear();
            gv.SelectedIndexChanged += gv_SelectedIndexChanged;
            gv.PageIndexChanging += gv_PageIndexChanging;
            gv.Sorted += gv_Sorted;
            gv.DataBinding += gv_DataBinding;
            gv.RowDataBound += gv_RowDataBound;
            gv.DataBound += gv_DataBound;
            gv.RowUpdated += gv_RowUpdated;
            gv.RowUpdating += gv_RowUpdating;
            gv.RowEditing += gv_RowEditing;
            gv.RowCancelingEdit += gv_RowCancelingEdit;
            gv.RowCommand += gv_RowCommand;

            // Derives per-part CSS classes from the root column's style, e.g. "Foo" gives
            // "FooRowStyle", "FooHeaderStyle" and so on.
            if (vclass.RootColumn.StyleRef != "")
            {
                gv.RowStyle.CssClass = vclass.RootColumn.StyleRef + "RowStyle";
                gv.HeaderStyle.CssClass = vclass.RootColumn.StyleRef + "HeaderStyle";
                gv.AlternatingRowStyle.CssClass = vclass.RootColumn.StyleRef + "AlternatingRowStyle";
                gv.SelectedRowStyle.CssClass = vclass.RootColumn.StyleRef + "SelectedRowStyle";
                gv.BorderStyle = BorderStyle.Solid;
            }
            gv.HeaderStyle.Height = new Unit(vclass.ViewModel.RowHeight, UnitType.Pixel);
            // Pixel width per grid column unit. Example: ColWidth 100 and ColCount 4 give 0.7*400
            // = 280, and ColSpan 2 makes that 140. The numerator never drops below 2; with ColSpan
            // 0 the width stays 1.
            double width = 1;
            if (vclass.RootColumn.ColSpan > 0)
                width = Math.Max(2.0, 0.70 * vclass.ViewModel.ColWidth * vclass.ViewModel.ColCount) / (vclass.RootColumn.ColSpan);

            int totWidth = 0;
            foreach (ViewModelColumn vcol in vclass.Columns)
            {
                // Only plain value columns become grid fields: pick-list helper columns, detail
                // associations, actions and columns with negative XPos are skipped.
                if (!(vcol.ColumnUsedForPickList) && vcol.DetailAssociation == null && !vcol.IsAction && vcol.XPos >= 0)   //No buttons
                {
                    BoundField bc = null;
                    // Boolean results, including nullable booleans, render as checkboxes; all
                    // other types render as bound text fields.
                    if (vcol.GetNonNullableResultType() == typeof(Boolean))
                    {
                        bc = new CheckBoxField();
                        bc.DataField = vcol.Name;
                        bc.HeaderText = vcol.PresentationString;
                        bc.SortExpression = vcol.Name;
                    }
                    else
                    {
                        bc = new BoundField();
                        bc.DataField = vcol.Name;
                        bc.HeaderText = vcol.PresentationString;
                        bc.SortExpression = vcol.Name;
                    }
                    gv.Columns.Add(bc);
                    var colindex = gv.Columns.Count - 1;
                    // A column stays editable only if its result is mutable, the control is not
                    // read-only, and its type is not an enum. Every other column is read-only.
                    bc.ReadOnly = !(!vcol.ExpressionResultIsImmutable && !ReadOnly) ||
                        (vcol.ExpressionResultType.ClassifierType == ClassifierType.Enum);
                    vcol.SpawnedArtifacts.Add("column", bc);
                    bc.ControlStyle.CssClass = vcol.StyleRef;
                    // Widths are truncated per column before summing, e.g. ColSpanWhenInGrid 1.5
                    // at 140 adds 210.
                    totWidth += (int)(vcol.ColSpanWhenInGrid * width);
                    bc.ItemStyle.Width = new Unit(vcol.ColSpanWhenInGrid * width, UnitType.Pixel);
                    bc.ControlStyle.Width = bc.ItemStyle.Width;
                    bc.HeaderStyle.Width = bc.ItemStyle.Width;

                    if (vcol.IsNumericType())
                    {
                        bc.ItemStyle.HorizontalAlign = HorizontalAlign.Right;
                    }


                }
            }
            // The command template column goes to index 0, the position SetValueInGrid checks when
            // hiding buttons for an empty list.
            TemplateField commandField = new TemplateField();
            commandField.ItemTemplate = new CommandFieldThatWorksNonEdit(_targetcontrol);
            commandField.EditItemTemplate = new CommandFieldThatWorksEdit(_targetcontrol);
            commandField.ItemStyle.Width = new Unit(_targetcontrol.CommandoColumnWidth, UnitType.Pixel);
            gv.Columns.Insert(0, commandField);
            totWidth += _targetcontrol.CommandoColumnWidth;

            gv.Width = totWidth;
        }

        void gv_RowCommand(object sender, GridViewCommandEventArgs e)
        {
        }

        /// <summary>
        /// Selects the row whose edit is cancelled and queues that selection. It then cancels the
        /// event and leaves edit mode by setting EditIndex to -1.
        /// </summary>
        void gv_RowCancelingEdit(object sender, GridViewCancelEditEventArgs e)
        {
            (sender as GridView).SelectedIndex = e.RowIndex;
            _targetcontrol.QueueSetSelectedIndexOnGridView(sender as GridView);
            e.Cancel = true;
            (sender as GridView).EditIndex = -1;
        }

        /// <summary>
        /// The row entering edit also becomes the selected row, and the selection is queued on the
        /// target control.
        /// </summary>
        void gv_RowEditing(object sender, GridViewEditEventArgs e)
        {
            (sender as GridView).SelectedIndex = e.NewEditIndex;
            _targetcontrol.QueueSetSelectedIndexOnGridView(sender as GridView);
        }

        /// <summary>
        /// SelectedIndex must be read from EditIndex before EditIndex is reset to -1; otherwise the
        /// selection would become -1. The update itself is allowed to proceed.
        /// </summary>
        void gv_RowUpdating(object sender, GridViewUpdateEventArgs e)
        {
            (sender as GridView).SelectedIndex = (sender as GridView).EditIndex;
            _targetcontrol.QueueSetSelectedIndexOnGridView(sender as GridView);
            (sender as GridView).EditIndex = -1;
            e.Cancel = false;
        }

        void gv_RowUpdated(object sender, GridViewUpdatedEventArgs e)
        {
        }
        void gv_DataBinding(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Only rows whose state is exactly Edit or Alternate|Edit are changed: text boxes get a
        /// fixed 100px width, and other cells stop wrapping.
        /// </summary>
        void gv_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            if (e.Row.RowState == DataControlRowState.Edit || e.Row.RowState == (DataControlRowState.Alternate | DataControlRowState.Edit))
            {
                foreach (TableCell c in e.Row.Cells)
                {
                    if (c.Controls.Count > 0 && c.Controls[0] is TextBox)
                        (c.Controls[0] as TextBox).Width = new Unit(100, UnitType.Pixel);
                    else
                        c.Wrap = false;
                }
            }
            SetCommandButtonVisibility(sender as GridView, e.Row);
        }

        private void SetCommandButtonVisibility(GridView gv, GridViewRow gridViewRow)
        {
        }

        void gv_DataBound(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Stores the sort so that SetValueInGrid can restore it before the next DataBind.
        /// </summary>
        void gv_Sorted(object sender, EventArgs e)
        {
            _targetcontrol.RememberGridViewSortState(sender as GridView);
        }

        /// <summary>
        /// The new page index is queued on the target control rather than set on the grid here.
        /// </summary>
        void gv_PageIndexChanging(object sender, GridViewPageEventArgs e)
        {
            _targetcontrol.QueueSetPageIndexOnGridView(sender as GridView, e.NewPageIndex);
        }

        void gv_SelectedIndexChanged(object sender, EventArgs e)
        {
            _targetcontrol.QueueSetSelectedIndexOnGridView(sender as GridView);
        }

        /// <summary>
        /// Clears the content table and creates RowCount rows of ColCount empty cells.
        /// AddAndPosition and FinalizeUI index into this matrix, so it has to exist before controls
        /// are placed.
        /// </summary>
        public void PrepareDisplayGrid(ViewModel vm)
        {
            _targetcontrol.ContentTable.Rows.Clear();
            for (int y = 0; y < vm.RowCount; y++)
            {
                TableRow tr = new TableRow();
                _targetcontrol.ContentTable.Rows.Add(tr);
                for (int x = 0; x < vm.ColCount; x++)
                    tr.Cells.Add(new TableCell());
            }
        }

        #region Set-Get

        /// <summary>
        /// Buttons report no value; the constant only satisfies the getter delegate.
        /// </summary>
        internal object GetActionEnable(ViewModelBinding2 viewModelBinding)
        {
            return true;
        }

        /// <summary>
        /// The value is ignored; only the read-only and visibility flags reach the button.
        /// </summary>
        internal bool SetActionEnable(ViewModelBinding2 viewModelBinding, object value, bool ro, bool vi)
        {
            var btn = viewModelBinding.WebControl as Button;
            btn.Enabled = !ro;
            btn.Visible = vi;
            return true;
        }

        /// <summary>
        /// Returns null when nothing is selected. An empty item value is returned as "$null$", the
        /// marker that SetValueInDropDownList treats as no selection.
        /// </summary>
        internal object GetValueInDropDownList(ViewModelBinding2 viewModelBinding)
        {
            var ddl = viewModelBinding.WebControl as DropDownList;
            if (ddl.SelectedIndex == -1)
                return null;
            var s = ddl.Items[ddl.SelectedIndex].Value;
            if (s == "")
                s = "$null$";
            return s;
        }

        /// <summary>
        /// Rebuilds the data source from the pick-list class and rebinds on every set, then selects
        /// the item whose value matches. The finally block queues the selection as server induced
        /// on every path, including a match found early or an exception.
        /// </summary>
        internal bool SetValueInDropDownList(ViewModelBinding2 viewModelBinding, object value, bool ro, bool vi)
        {
            var eds = _targetcontrol.CreateEcoDataSourceFromVMClassForPropDescBinding(viewModelBinding.ViewModelColumn.ColumnForPickList);
            var ddl = viewModelBinding.WebControl as DropDownList;
            ddl.DataSourceID = eds.ID;
            eds.NullRowMode = viewModelBinding.ViewModelColumn.NullRowMode;
            // A failing DataBind is swallowed, so enabled/visible state and selection still run
            // against whatever items the list holds.
            try
            {
                ddl.DataBind();
            }
            catch
            {
            }
            int n = 0;
            try
            {
                ddl.Enabled = !ro;
                ddl.Visible = vi;
                // Enums become their text and Eco objects their external id, so they can be
                // matched against item values. Example: items "A","B","C" with value "B" select
                // index 1. No match, null, non-strings and "$null$" all clear the selection to -1.
                if (value is DynamicEnumString || value is Enum) value = value.ToString();
                if (value is IEcoObject) value = _targetcontrol.GetIdFromObject(value as IEcoObject);

                if (value is string && (value as String).CompareTo("$null$") != 0)
                {
                    String searchFor = value as String;

                    foreach (ListItem li in ddl.Items)
                    {
                        if (li.Value == searchFor)
                        {
                            ddl.SelectedIndex = n;
                            return true;
                        }
                        n++;
                    }
                }
                ddl.SelectedIndex = -1;
                return true;
            }
            finally
            {
                _targetcontrol.QueueSetSelectedIndexOnComboServerInduced(ddl);
            }
        }

        /// <summary>
        /// Binds the grid to a freshly created data source for the column's class. Sort state is
        /// restored before DataBind so the bound rows come back in the remembered order.
        /// </summary>
        internal bool SetValueInGrid(ViewModelBinding2 viewModelBinding, object value, bool ro, bool vi)
        {

            EcoDataSource eds = _targetcontrol.CreateEcoDataSourceFromVMClassForPropDescBinding(viewModelBinding.ViewModelColumn);
            eds.NullRowMode = NullRowMode.NullRowAlways;

            GridView gv = viewModelBinding.WebControl as GridView;
            gv.DataSourceID = eds.ID;

            _targetcontrol.RestoreGridViewSortState(gv);

            gv.DataBind();

            IElement e = (eds.TypedList as IElementProvider).Element;
            // For an empty object list the command buttons are hidden. The template's _panel holds
            // only the panel from its most recent InstantiateIn, so that is the panel affected.
            if (e != null && e is IObjectList && (e as IObjectList).Count == 0) //should dissallow create
            {
                if (gv.Columns.Count > 0 && gv.Columns[0] is TemplateField && ((gv.Columns[0] as TemplateField).ItemTemplate is CommandFieldThatWorksNonEdit))
                {
                    ((gv.Columns[0] as TemplateField).ItemTemplate as CommandFieldThatWorksNonEdit).HideAllButtons();
                }
            }
            return true;
        }

        internal object GetValueFromTextBox(ViewModelBinding2 viewModelBinding)
        {
            return (viewModelBinding.WebControl as TextBox).Text;
        }

        /// <summary>
        /// Null shows as an empty string; the read-only flag maps to TextBox.ReadOnly, so the text
        /// stays selectable.
        /// </summary>
        internal bool SetValueInTextBox(ViewModelBinding2 viewModelBinding, object value, bool ro, bool vi)
        {
            if (value != null)
                (viewModelBinding.WebControl as TextBox).Text = value.ToString();
            else
                (viewModelBinding.WebControl as TextBox).Text = "";
            (viewModelBinding.WebControl as TextBox).ReadOnly = ro;
            (viewModelBinding.WebControl as TextBox).Visible = vi;
            return true;
        }

        /// <summary>
        /// A null value leaves the previous text; the read-only and visibility flags are ignored.
        /// </summary>
        internal bool SetValueInLabel(ViewModelBinding2 viewModelBinding, object value, bool ro, bool vi)
        {
            if (value != null)
                (viewModelBinding.WebControl as Label).Text = value.ToString();
            return true;
        }

        /// <summary>
        /// Points the image at an image handler URL built from the eco space type name, the
        /// external id of the class's current object and the member's modeled name, e.g.
        /// "~/GetImage.ashx?id=T-42-Photo". Without a current object a placeholder image is used,
        /// and without ModelInfo nothing changes.
        /// </summary>
        internal bool SetValueInImageUrl(ViewModelBinding2 viewModelBinding, object value, bool ro, bool vi)
        {
            if (viewModelBinding.ViewModelColumn.ModelInfo != null)
            {
                var name = viewModelBinding.ViewModelColumn.ViewModelClass.NameOfCurrentVariable_Ocl();
                var currentValue = viewModelBinding.ViewModelColumn.ViewModelClass.ViewModel.GetOclVariableValueFromName(name);
                if (currentValue != null && currentValue.AsObject != null)
                {
                    String id = EcoServiceHelper.GetExternalIdService(_targetcontrol.EcoSpaceManager.EcoSpace as IEcoServiceProvider).IdForObject(currentValue.AsObject as IEcoObject);
                    String pictureName = (viewModelBinding.ViewModelColumn.ModelInfo as IModelElement).ModeledName;
                    (viewModelBinding.WebControl as Image).ImageUrl = "~/GetImage.ashx?id=" + _targetcontrol.EcoSpaceManager.EcoSpaceTypeName + "-" + id + "-" + pictureName;
                }
                else
                    (viewModelBinding.WebControl as Image).ImageUrl = "ViewModelPictureNull.jpg"; //Must add, compiler will not find it as we access dynamically
            }

            return true;
        }

        internal object GetValueFromCheckbox(ViewModelBinding2 viewModelBinding)
        {
            return (viewModelBinding.WebControl as CheckBox).Checked;
        }

        /// <summary>
        /// Null keeps the previous check state; a non-null value must be a bool or the cast throws.
        /// </summary>
        internal bool SetValueInCheckbox(ViewModelBinding2 viewModelBinding, object value, bool ro, bool vi)
        {
            if (value != null)
                (viewModelBinding.WebControl as CheckBox).Checked = (bool)value;
            (viewModelBinding.WebControl as CheckBox).Enabled = !ro;
            (viewModelBinding.WebControl as CheckBox).Visible = vi;
            return true;
        }

        internal object GetValueFromCalendar(ViewModelBinding2 viewModelBinding)
        {
            return (viewModelBinding.WebControl as Calendar).SelectedDate;
        }

        /// <summary>
        /// Null keeps the previous date; a non-null value must be a DateTime or the cast throws.
        /// </summary>
        internal bool SetValueInCalendar(ViewModelBinding2 viewModelBinding, object value, bool ro, bool vi)
        {
            if (value != null)
                (viewModelBinding.WebControl as Calendar).SelectedDate = (DateTime)value;
            (viewModelBinding.WebControl as Calendar).Enabled = !ro;
            (viewModelBinding.WebControl as Calendar).Visible = vi;
            return true;
        }
        #endregion

        #region Ui For
        //Add the controls for a simple data type property or a static property
        public void SimpleUIFor(ViewModelColumn vcol)
        {

            // Picks the control by result type, checked in this order: DateTime gives a Calendar
            // and Boolean a CheckBox (both non-static only), a byte array tagged IdBlobIsURL an
            // Image, a static column a Label, and anything else a TextBox (multi-line when RowSpan
            // exceeds 1). Only the calendar, checkbox and text box record user changes.
            WebControl ctrl = null;
            var type = vcol.GetNonNullableResultType();
            if (type == typeof(DateTime) && !vcol.IsStatic)
            {
                var cld = new Calendar();
                ctrl = cld;
                cld.Enabled = !_targetcontrol.ReadOnly;

                cld.SelectionChanged += ViewModelImplementorAspNet2_ControlChangedValue;
                _targetcontrol.ViewModelBindings.Add(new ViewModelBinding2(vcol, ctrl, GetValueFromCalendar, SetValueInCalendar));
            }
            else
                if (type == typeof(Boolean) && !vcol.IsStatic)
                {
                    var ch = new CheckBox();
                    ctrl = ch;
                    ch.Enabled = !_targetcontrol.ReadOnly;
                    ch.Text = "";
                    ch.Height = 20; //make as big as the datepicker

                    ch.CheckedChanged += ViewModelImplementorAspNet2_ControlChangedValue;
                    _targetcontrol.ViewModelBindings.Add(new ViewModelBinding2(vcol, ctrl, GetValueFromCheckbox, SetValueInCheckbox));

                }
                else
                    if (type == typeof(Byte[]) && vcol.ModelInfo != null && EcoTaggedValues.BlobType.GetValue(((IModelElement)vcol.ModelInfo).TaggedValues) == EcoTaggedValues.BlobTypeEnum.IdBlobIsURL)
                    {
                        // Flags the column so its blob is not fetched; the image loads through the
                        // URL built in SetValueInImageUrl instead.
                        vcol.SpawnedArtifacts.Add("DoNotFetchData", true);
                        var img = new Image();
                        ctrl = img;
                        _targetcontrol.ViewModelBindings.Add(new ViewModelBinding2(vcol, ctrl, null, SetValueInImageUrl));
                    }
                    else
                        if (vcol.IsStatic) //Static property
                        {
                            var l = new Label();
                            ctrl = l;
                            _targetcontrol.ViewModelBindings.Add(new ViewModelBinding2(vcol, ctrl, null, SetValueInLabel));
                        }
                        else
                        {
                            var t = new TextBox();
                            ctrl = t;
                            t.ReadOnly = _targetcontrol.ReadOnly;

                            if (vcol.RowSpan > 1)
                                t.TextMode = TextBoxMode.MultiLine;

                            t.TextChanged += ViewModelImplementorAspNet2_ControlChangedValue;
                            _targetcontrol.ViewModelBindings.Add(new ViewModelBinding2(vcol, ctrl, GetValueFromTextBox, SetValueInTextBox));
                        }
            // Right alignment is added for numeric results whatever control was chosen.
            if (vcol.IsNumericType())
                ctrl.Attributes.CssStyle.Add("TEXT-ALIGN", "right");
            AddAndPosition(vcol, ctrl);
        }

        /// <summary>
        /// Adds the changed control to the target control's set of touched controls.
        /// </summary>
        void ViewModelImplementorAspNet2_ControlChangedValue(object sender, EventArgs e)
        {
            _targetcontrol._actuallyTouchedControls.Add(sender);
        }
        #endregion
        /// <summary>
        /// Read-only state is always taken live from the target control.
        /// </summary>
        public bool ReadOnly { get { return _targetcontrol.ReadOnly; } }
#endregion


        #region CommandFields
        /// <summary>
        /// Item template for the grid's command column: each row gets Edit and Select image buttons
        /// in a non-wrapping panel. Their command names are the GridView built-ins that raise
        /// RowEditing and SelectedIndexChanged.
        /// </summary>
        public class CommandFieldThatWorksNonEdit : ITemplate
        {
            private ViewModelUserControlASPNET _targetcontrol;
            /// <summary>
            /// Overwritten by each InstantiateIn, so it refers to the panel of the last row built
            /// with this template instance.
            /// </summary>
            private Panel _panel;

            public CommandFieldThatWorksNonEdit(ViewModelUserControlASPNET _targetcontrol)
            {
                this._targetcontrol = _targetcontrol;
            }

            public void InstantiateIn(System.Web.UI.Control container)
            {
                Panel p = new Panel();
                _panel = p;
                p.Wrap = false;
                ImageButton e = new ImageButton();
                ImageButton s = new ImageButton();

                e.CommandName = "Edit";
                s.CommandName = "Select";

                // The target control styles the edit and select buttons; the update and cancel
                // slots are passed as null.
                _targetcontrol.UpdateCommandCol(e, s, null, null);

                e.ID = "Edit";
                s.ID = "Select";

                p.Controls.Add(e);
                p.Controls.Add(s);
                p.Width = new Unit(_targetcontrol.CommandoColumnWidth, UnitType.Pixel);
                container.Controls.Add(p);
            }
            /// <summary>
            /// Does nothing if no row has been instantiated yet.
            /// </summary>
            internal void HideAllButtons()
            {
                if (_panel != null)
                    _panel.Visible = false;
            }
        }

        /// <summary>
        /// Edit-row template with Update and Cancel image buttons, whose built-in command names
        /// raise RowUpdating and RowCancelingEdit.
        /// </summary>
        public class CommandFieldThatWorksEdit : ITemplate
        {
            private ViewModelUserControlASPNET _targetcontrol;

            public CommandFieldThatWorksEdit(ViewModelUserControlASPNET _targetcontrol)
            {
                this._targetcontrol = _targetcontrol;
            }

            public void InstantiateIn(System.Web.UI.Control container)
            {
                Panel p = new Panel();
                p.Wrap = false;
                ImageButton Update = new ImageButton();
                ImageButton Cancel = new ImageButton();

                Update.ID = "Update";
                Cancel.ID = "Cancel";

                Update.CommandName = "Update";
                Cancel.CommandName = "Cancel";

                // Only the update and cancel buttons are passed for styling; the edit and select
                // slots are null.
                _targetcontrol.UpdateCommandCol(null, null, Update, Cancel);

                p.Width = new Unit(_targetcontrol.CommandoColumnWidth, UnitType.Pixel);
                p.Controls.Add(Update);
                p.Controls.Add(Cancel);

                container.Controls.Add(p);
            }
        }
        #endregion
    }
}
