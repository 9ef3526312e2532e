using System.Linq;
using Eco.ObjectRepresentation;
using Eco.UmlRt;
using Eco.ViewModel.Runtime;

namespace SomeNameSpace
{
    // Second half of ViewModelUserControlASPNET (SomeNameSpace/ViewModelUserControlASPNET.cs):
    // reading back the variables that SaveNonCurrentVariablesToViewState stored.
    public partial class ViewModelUserControlASPNET
    {
        /// <summary>
        /// The reverse of SaveNonCurrentVariablesToViewState. Each variable other than vCurrent_
        /// gets the value stored under "var_" + its name: an object variable gets the object of the
        /// stored id, a list variable the objects of the stored ";" id string, any other variable
        /// the stored value itself. Variables with nothing stored keep their value.
        /// </summary>
        private void RestoreNonCurrentVariablesFromViewState()
        {
            if (ViewModel == null)
                return;
            foreach (OclVariable ov in ViewModel.OclVariables(false).OclVariableCollection)
            {
                if (ov.VariableName.StartsWith("vCurrent_"))
                    continue;

                var stored = ViewState["var_" + ov.VariableName];
                // A variable shown in a drop-down has the pick posted with this request, so the
                // page's own code reads the picked object while it loads (Apply sets it again).
                var pick = ViewModelBindings.FirstOrDefault(b => b.ViewModelColumn.SpawnedArtifacts.ContainsKey("combobox") && b.ViewModelColumn.Expression.Trim() == ov.VariableName);
                if (pick != null && Page.Request.Form[pick.WebControl.UniqueID] != null)
                    stored = Page.Request.Form[pick.WebControl.UniqueID];
                if (stored == null)
                    continue;

                object value = stored;
                if (stored is string && ov.ElementHandle != null)
                {
                    var ids = stored as string;
                    if (ov.ElementHandle.StaticUmlType is IClass)
                        value = GetObjectFromId(ids, ov.ElementHandle.StaticUmlType);
                    else if (ov.ElementHandle.Element is IObjectList)
                        value = GetObjectListFromIds(ids);
                }

                ViewModel.SetOclVariableValueFromName(ov.VariableName, value);
            }
        }
    }
}
