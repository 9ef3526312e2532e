/*
 * Adapts a parameterless callback into an event handler bound to one control, so the control takes
 * in its posted state before the callback runs.
 */
namespace SomeNameSpace
{
    //BEGIN PAGE MANUAL includes

    //END PAGE MANUAL includes
    public class ViewModelUserControlASPNETActionExecuteContext//[VMbaseManual] 
    {
        private System.Action _onExecute;
        private ViewModelUserControlASPNET _targetcontrol;
        public ViewModelUserControlASPNETActionExecuteContext(ViewModelUserControlASPNET targetcontrol,System.Action onExecute)
        {
            _onExecute= onExecute;
            _targetcontrol = targetcontrol;
        }

        public void Execute(object sender, System.EventArgs e){
            _targetcontrol.Apply(); // the action works on the values posted with it
            _targetcontrol.SetCurrentVars();
            // The callback runs last, so it sees the applied values and the current vars.
            _onExecute();
        }
    }
}
