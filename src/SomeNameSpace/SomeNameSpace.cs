using System;
using Eco.ViewModel.Runtime;
using System.Web.UI.WebControls;
using System.Web.UI;

namespace SomeNameSpace
{
    ///Always propagate these event and take actions
    public class OnBeforeInternalDataBindArgs2 : EventArgs
    {
        ///Some operations might need validation, in which case you should set this flag to true.
        public Boolean PerformValidation = false;

        ///Apply strategy if the screens ApplicationType == AutoSaveApplyStrategy
        public Boolean PerformApply = false;

        ///Perform save strategy if the screens ApplicationType == AutoSaveApplyStrategy
        public Boolean PerformSaveToDatabase = false;

        ///Perform databind after your action
        public Boolean PerformDataBind = false;
    }

    ///Event to implment dependency on selection in GridView
    ///Use this to implement logic around selection in GridView
    public class OnGridViewSelectionArgs2 : EventArgs
    {
        ///Clicked GridView
        public GridView GridView;
        ///Selected object
        public object Selected;
        ///ViewModelClass corresponding to GridView
        public ViewModelClass ViewModelClass;
    }
}
