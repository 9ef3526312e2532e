// Stand-in for the modelling framework's action runtime (not available here): the global, class
// and context actions of a model (read from the &lt;Action&gt; elements of the ViewModel definitions,
// see ViewModelDefinitions.cs) and the helper that finishes a modal action.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Eco.ObjectRepresentation;
using Eco.Services;
using Eco.UmlRt;
using Eco.ViewModel.Runtime;

namespace Eco.Actions.Runtime
{
    public enum ExecuteFrameworkRuntimeActionRT
    {
        None,
        PostbackDontDefer,
        Save,
        Cancel,
        Close
    }

    public abstract class AbstractActionRuntime
    {
        protected AbstractActionRuntime(XElement e)
        {
            string name = e.Attr("Name") ?? "";
            Id = e.Attr("Id") ?? name;
            Name = name;
            Presentation = e.Attr("Presentation") ?? name;
            EnableExpression = e.Attr("EnableExpression") ?? "";
            ExecuteExpression = e.Attr("Expression") ?? "";
            BringUpViewModel_Name = e.Attr("ViewModel") ?? "";
            ViewModelRootObjectExpression = e.Attr("RootExpression") ?? "";
            bool modal;
            ViewModelIsModal = bool.TryParse(e.Attr("Modal") ?? "", out modal) && modal;
            SubMenuGroup = e.Attr("Menu") ?? "";
            SubMenuGroupSortKey = e.Attr("SortKey") ?? "";
            DividerGroupTag = e.Attr("DividerGroup") ?? "";
            DividerGroupTagSortKey = e.Attr("DividerSortKey") ?? "";
            ExecuteFrameworkRuntimeActionRT fa;
            if (Enum.TryParse(e.Attr("FrameworkAction") ?? "", out fa)) ExecuteFrameworkRuntimeAction = fa;
            ClassName = e.Attr("Class") ?? "";
        }

        public string Id { get; }
        public string Name { get; }
        public string Presentation { get; }
        public string EnableExpression { get; }
        public string ExecuteExpression { get; }
        public string BringUpViewModel_Name { get; }
        public string ViewModelRootObjectExpression { get; }
        public bool ViewModelIsModal { get; }
        public string SubMenuGroup { get; }
        public string SubMenuGroupSortKey { get; }
        public string DividerGroupTag { get; }
        public string DividerGroupTagSortKey { get; }
        public ExecuteFrameworkRuntimeActionRT ExecuteFrameworkRuntimeAction { get; }
        /// <summary>The class the action is for (class and context actions).</summary>
        public string ClassName { get; }

        public override string ToString() { return Presentation; }
    }

    /// <summary>An action on the menu, without context.</summary>
    public class GlobalActionRuntime : AbstractActionRuntime
    {
        public GlobalActionRuntime(XElement e) : base(e) { }
    }

    /// <summary>An action on a class (its target is a null reference of the class).</summary>
    public class ClassActionRuntime : AbstractActionRuntime
    {
        public ClassActionRuntime(XElement e) : base(e) { }

        public IClass ClassToPerformActionOnIClass(IEcoTypeSystem typeSystem)
        {
            return typeSystem?.GetClassifierByName(ClassName) as IClass;
        }
    }

    /// <summary>An action on an object of a class, offered where such an object is shown.</summary>
    public class ContextActionRuntime : AbstractActionRuntime
    {
        public ContextActionRuntime(XElement e) : base(e) { }
    }

    /// <summary>The actions of one EcoSpace type.</summary>
    public class ActionsRuntime
    {
        public ActionsRuntime(IEnumerable<XElement> definitions)
        {
            GlobalActions = new List<AbstractActionRuntime>();
            AllActionsByIdentity = new Dictionary<string, AbstractActionRuntime>();
            foreach (var e in definitions)
            {
                AbstractActionRuntime a;
                switch (e.Attr("Kind") ?? "Global")
                {
                    case "Class": a = new ClassActionRuntime(e); break;
                    case "Context": a = new ContextActionRuntime(e); break;
                    default: a = new GlobalActionRuntime(e); break;
                }
                AllActionsByIdentity[a.Id] = a;
                if (!(a is ContextActionRuntime))
                    GlobalActions.Add(a);
            }
        }

        /// <summary>The actions of the main menu (global and class actions).</summary>
        public List<AbstractActionRuntime> GlobalActions { get; }
        public Dictionary<string, AbstractActionRuntime> AllActionsByIdentity { get; }

        /// <summary>The context actions whose class the ViewModel class's class conforms to.</summary>
        public List<AbstractActionRuntime> GetActionsBasedOnViewModelClass(ViewModelClass viewModelClass, IEcoObject context)
        {
            var res = new List<AbstractActionRuntime>();
            var cls = viewModelClass?.IClass;
            if (cls == null) return res;
            foreach (var a in AllActionsByIdentity.Values.OfType<ContextActionRuntime>())
            {
                var target = cls.EcoTypeSystem?.GetClassifierByName(a.ClassName);
                if (target != null && cls.ConformsTo(target))
                    res.Add(a);
            }
            return res;
        }
    }

    public static class ActionModalityHelper
    {
        /// <summary>
        /// After OK in a modal ViewModel of an action: runs the action's root expression (if any)
        /// on the root object of the calling ViewModel with the modal ViewModel's variables, and
        /// copies the modal variables the calling ViewModel also has.
        /// </summary>
        public static void CheckAndPerformActionAfterOk(IEcoServiceProvider serviceProvider, IExternalVariableList modalVariables,
            IEcoObject callerRoot, AbstractActionRuntime action, IExternalVariableList callerVariables)
        {
            if (action == null) return;
            if (modalVariables != null && callerVariables is IModifiableVariableList target)
            {
                foreach (IExternalVariable v in modalVariables)
                    if (target[v.Name] != null && !v.Name.StartsWith("vCurrent_"))
                        target[v.Name].Element = v.Element;
            }
            if (!string.IsNullOrEmpty(action.ViewModelRootObjectExpression))
                serviceProvider?.GetActionLanguageService()?.Execute(callerRoot?.AsIObject(), action.ViewModelRootObjectExpression, modalVariables);
        }
    }
}
