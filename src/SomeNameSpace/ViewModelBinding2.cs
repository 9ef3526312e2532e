namespace SomeNameSpace
{
    //This class is about how to treat a specific control  on a webform, to be data bound to a viewmodel element
    public class ViewModelBinding2
    {


        //the metamodel item that is binding to this control 
        private Eco.ViewModel.Runtime.ViewModelColumn _viewModelColumn;
        public Eco.ViewModel.Runtime.ViewModelColumn ViewModelColumn
        {
            get
            {
                return _viewModelColumn;
            }
        }
        //the control itself
        public System.Web.UI.WebControls.WebControl WebControl { get; set; }
        // the last value that was moved from the view model into the control
        public object LastKnownValue { get; set; }

        internal System.Func<ViewModelBinding2, object> _getvaluefromcontrol;
        internal System.Func<ViewModelBinding2, object, bool, bool, bool> _setvalueincontrol;

        //class must be created with this owner constructor.
        internal ViewModelBinding2(Eco.ViewModel.Runtime.ViewModelColumn Vcol, System.Web.UI.WebControls.WebControl Wc, System.Func<ViewModelBinding2, object> getvaluefromcontrol, System.Func<ViewModelBinding2, object, bool, bool, bool> setvalueincontrol)
        {
            _viewModelColumn = Vcol;
            WebControl = Wc;
            _getvaluefromcontrol = getvaluefromcontrol;
            _setvalueincontrol = setvalueincontrol;
        }

        //supplying full name of VMClass.HandleColumn for display purposes in surface
        public string FullName
        {
            get
            {
                return this.ViewModelColumn.OwningDisplayClass.Name + "." + this.ViewModelColumn.Name;
            }
        }


        internal bool ValueFromControlToDSIsPossible()
        {
            if (_getvaluefromcontrol != null)
            {
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Returns null when no getter was supplied, so callers should check
        /// ValueFromControlToDSIsPossible first to tell that apart from a real null.
        /// </summary>
        internal object ValueFromControlToDS()
        {
            if (_getvaluefromcontrol != null)
            {
                return _getvaluefromcontrol(this);
            }
            else return null;
        }

        internal void ValueFromDSToControl(ViewModelUserControlASPNET sender, Eco.ViewModel.Runtime.VMClass rt, bool ro, bool vi)
        {
            // The code below will update the widget with a value from data store

            if (!this.ViewModelColumn.SpawnedArtifacts.ContainsKey("DoNotFetchData"))
            {

                try
                {


                    LastKnownValue = null;


                    // Actions carry no value and a null row has none, so LastKnownValue stays null
                    // in both cases and the control is still called with null.
                    if (!ViewModelColumn.IsAction && rt != null) LastKnownValue = rt[ViewModelColumn.Name];

                    // Native type attributes are unwrapped so the control receives the plain
                    // value, not the wrapper.
                    if (LastKnownValue is Eco.ViewModel.Runtime.VMNativeTypeAttribute) LastKnownValue = (LastKnownValue as Eco.ViewModel.Runtime.VMNativeTypeAttribute).Value;

                    // The owning user control being read-only overrides the column rule: either
                    // flag set makes the control read-only.
                    bool b = sender.ReadOnly || ro;

                    // Any exception from reading the row or from the setter is swallowed, so one
                    // failing column does not stop the rest of the form from binding.
                    this._setvalueincontrol(this, LastKnownValue, b, vi);

                }
                catch
                {
                }
            }
            else
            {
                // Columns marked DoNotFetchData never read the row, but the control is still
                // cleared with null and gets the read-only and visibility rules.
                bool b = sender.ReadOnly || ro;
                this._setvalueincontrol(this, null, b, vi);
            }
        }

        public void GetReadOnlyVisibleAndEnable(Eco.Handles.RenderedTuple readonlyandvisiblevalues, out bool ro, out bool vi)
        {
            // The code below reads ReadOnly and Visible for the widget from values in the handle

            ro = false;
            vi = true;
            // With no tuple the defaults hold: editable and visible.
            if (readonlyandvisiblevalues == null) return;
            {
                //check if the viewmodelcolumn has ReadOnly set, then get it from the colcolumn
                var prp = readonlyandvisiblevalues.Owner.TupleDescriptor.Find(ViewModelColumn.NameOfReadOnlyColumnInRootHandle(),false);
                // A missing ReadOnly column leaves ro false; a present one must hold a bool or the
                // cast throws.
                if (prp != null)
                    ro = (bool)prp.GetValue(readonlyandvisiblevalues);
            }
                {
                //check if the viewmodelcolumn has Visible set, then get it from the colcolumn
                var prp = readonlyandvisiblevalues.Owner.TupleDescriptor.Find(ViewModelColumn.NameOfVisibleColumnInRootHandle(),false);
                // A missing Visible column leaves vi true.
                if (prp != null)
                    vi = (bool)prp.GetValue(readonlyandvisiblevalues);
            }
        }
    }
}
