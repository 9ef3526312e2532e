// Stand-in for the modelling framework's ViewModel runtime (not available here): a ViewModel made
// from a definition (see ViewModelDefinitions.cs for the XML), its classes and columns, its
// variables and the events the UI code hooks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.Services;
using Eco.UmlRt;

namespace Eco.ViewModel.Runtime
{
    public enum NullRowMode
    {
        NoNullRow,
        NullRowAlways,
        NullRowWhenNotRequired
    }

    /// <summary>A value of an enumeration known only by name (models without C# enums).</summary>
    public class DynamicEnumString
    {
        public DynamicEnumString(string value) { Value = value; }

        public string Value { get; }
        public override string ToString() { return Value ?? ""; }
        public override bool Equals(object obj) { return obj is DynamicEnumString d && d.Value == Value; }
        public override int GetHashCode() { return (Value ?? "").GetHashCode(); }
    }

    public class OnColumnUIApplyStyleArgs : EventArgs
    {
        public OnColumnUIApplyStyleArgs(ViewModelColumn column, object control)
        {
            ViewModelColumn = column;
            Control = control;
        }

        public ViewModelColumn ViewModelColumn { get; }
        public object Control { get; }
    }

    public class OnColumnUIOverrideArgs : EventArgs
    {
        public OnColumnUIOverrideArgs(ViewModelColumn column) { ViewModelColumn = column; }

        public ViewModelColumn ViewModelColumn { get; }
        /// <summary>Set to false when the handler made the UI of the column itself.</summary>
        public bool ContinueWithDefault { get; set; } = true;
    }

    public class OnViewModelActionExecuteEventArgs : EventArgs
    {
        public OnViewModelActionExecuteEventArgs(ViewModelColumn column, IElement actionTarget)
        {
            ViewModelColumn = column;
            ActionTarget = actionTarget;
        }

        public ViewModelColumn ViewModelColumn { get; }
        public IElement ActionTarget { get; }
        /// <summary>Set to false when the handler did the work of the action itself.</summary>
        public bool ContinueWithStandardImplementation { get; set; } = true;
    }

    /// <summary>The element side of a ViewModel variable.</summary>
    public class OclVariableElementHandle
    {
        private readonly ViewModel owner;
        private readonly string name;

        internal OclVariableElementHandle(ViewModel owner, string name, IClassifier staticType)
        {
            this.owner = owner;
            this.name = name;
            StaticUmlType = staticType;
        }

        public IElement Element => owner.GetVariableElement(name);
        public IClassifier StaticUmlType { get; }
    }

    public class OclVariable
    {
        internal OclVariable(string name, OclVariableElementHandle handle)
        {
            VariableName = name;
            ElementHandle = handle;
        }

        public string VariableName { get; }
        public OclVariableElementHandle ElementHandle { get; }
    }

    public class OclVariables
    {
        internal OclVariables(IEnumerable<OclVariable> items) { OclVariableCollection = items.ToList(); }

        public List<OclVariable> OclVariableCollection { get; }
    }

    /// <summary>Callbacks a UI gets while a ViewModel is laid out (see ViewModelHelper).</summary>
    public interface IViewUICreator
    {
        bool ReadOnly { get; }
        void PrepareDisplayGrid(ViewModel vm);
        void SimpleUIFor(ViewModelColumn vcol);
        void Combobox(ViewModelColumn vcol);
        void GridFor(ViewModelClass vclass);
        void Action(ViewModelColumn vcol, Action onExecute);
        void InPlacePopup(ViewModelColumn vcol);
        void FinalizeUI(ViewModel vm);
    }

    /// <summary>Registered in an EcoSpace by a UI that can bring up views and reports for actions.</summary>
    public interface IViewFactoryService
    {
        void BringUpView(Eco.Actions.Runtime.AbstractActionRuntime actionThatTriggered, ViewModelColumn ViewModelContext, IElement actiontarget, IObjectList dirtiesFromRootExpression);
        void BringUpReport(Eco.Actions.Runtime.AbstractActionRuntime actionThatTriggered, ViewModelColumn ViewModelContext, IElement actiontarget, IObjectList dirtiesFromRootExpression);
    }

    /// <summary>A runtime ViewModel: its classes, columns and variables.</summary>
    public class ViewModel
    {
        private readonly IModifiableVariableList variables;
        private readonly Dictionary<string, IClassifier> variableTypes = new Dictionary<string, IClassifier>(StringComparer.OrdinalIgnoreCase);
        private bool addExternalIdColumn;

        public ViewModel(ViewModelRTCreator creator, EcoSpace ecoSpace, IEcoServiceProvider serviceProvider)
        {
            Creator = creator;
            Name = creator.Name;
            ServiceProvider = serviceProvider ?? ecoSpace;
            EcoSpace = ecoSpace ?? EcoSpace.From(serviceProvider);
            AllViewModelClasses = new Dictionary<string, ViewModelClass>(StringComparer.OrdinalIgnoreCase);
            variables = (IModifiableVariableList)ServiceProvider?.GetVariableFactoryService()?.CreateVariableList() ?? new VariableList();

            XElement def = creator.Definition;
            RowHeight = ReadInt(def, "RowHeight", 25);
            ColWidth = ReadInt(def, "ColWidth", 100);
            SeekExpression = def.Attr("SeekExpression") ?? "";

            foreach (var v in def.Kids("Variable"))
                DeclareVariable(v.Attr("Name"), v.Attr("Type"), v.Attr("Value"));

            RootViewModelClass = BuildClass(def, Name, creator.RootClassName, null);
            foreach (var c in AllViewModelClasses.Values.ToList())
                DeclareVariable(c.NameOfCurrentVariable_Ocl(), c.IClass?.Name, null);

            var laidOut = RootViewModelClass.Columns.Where(c => c.XPos >= 0).ToList();
            ColCount = ReadInt(def, "ColCount", laidOut.Count == 0 ? 1 : laidOut.Max(c => c.XPos + Math.Max(1, c.ColSpan)));
            RowCount = ReadInt(def, "RowCount", laidOut.Count == 0 ? 1 : laidOut.Max(c => c.YPos + Math.Max(1, c.RowSpan)));
        }

        public string Name { get; }
        public ViewModelRTCreator Creator { get; }
        public EcoSpace EcoSpace { get; }
        public IEcoServiceProvider ServiceProvider { get; }
        public ViewModelClass RootViewModelClass { get; }
        public Dictionary<string, ViewModelClass> AllViewModelClasses { get; }
        /// <summary>The root VMClass made with this ViewModel (set by ViewModelHelper).</summary>
        public VMClass RootVMClass { get; internal set; }
        public int RowHeight { get; set; }
        public int ColWidth { get; set; }
        public int ColCount { get; set; }
        public int RowCount { get; set; }
        public string SeekExpression { get; }

        /// <summary>When set, every class gets an ExternalId column (last), used as key by list UIs.</summary>
        public bool AddExternalIdColumn
        {
            get { return addExternalIdColumn; }
            set
            {
                if (value && !addExternalIdColumn)
                {
                    foreach (var c in AllViewModelClasses.Values)
                        if (c.RootColumn != null && c.Columns.All(x => x.Name != "ExternalId"))
                            c.Columns.Add(new ViewModelColumn(c, "ExternalId", "self.externalId") { XPos = -1, YPos = -1 });
                }
                addExternalIdColumn = value;
            }
        }

        public event EventHandler<OnColumnUIApplyStyleArgs> OnColumnUIApplyStyle;
        public event EventHandler<OnColumnUIOverrideArgs> OnColumnUIOverride;
        public event EventHandler<OnViewModelActionExecuteEventArgs> OnViewModelActionExecute;

        internal bool RaiseColumnUIOverride(ViewModelColumn col)
        {
            var h = OnColumnUIOverride;
            if (h == null) return true;
            var args = new OnColumnUIOverrideArgs(col);
            h(this, args);
            return args.ContinueWithDefault;
        }

        internal void RaiseColumnUIApplyStyle(ViewModelColumn col)
        {
            object ctrl;
            col.SpawnedArtifacts.TryGetValue("control", out ctrl);
            OnColumnUIApplyStyle?.Invoke(this, new OnColumnUIApplyStyleArgs(col, ctrl));
        }

        /// <summary>Runs an action column: the handlers first, then (unless they took over) its expression.</summary>
        public void ExecuteAction(ViewModelColumn col)
        {
            if (col == null) return;
            IElement target = CurrentOf(col.ViewModelClass);
            var args = new OnViewModelActionExecuteEventArgs(col, target);
            OnViewModelActionExecute?.Invoke(this, args);
            if (!args.ContinueWithStandardImplementation) return;
            if (col.IsSeekAction())
            {
                int total = 0;
                var changed = new List<object>();
                List<ViewModelClass> result;
                SearchLogic.ExecuteSearch(ServiceProvider, this, target, ref total, ref changed, out result, 100);
            }
            else if (!string.IsNullOrEmpty(col.Expression))
                ServiceProvider.GetActionLanguageService()?.Execute(target, col.Expression, variables);
            // An action that names a ViewModel brings it up, through the UI's view factory, on the object of
            // its root expression (saved first, so that it has its id) or else on its target.
            var bringUp = col.BringUpAction;
            if (bringUp != null)
            {
                IElement viewRoot = target;
                if (!string.IsNullOrEmpty(bringUp.ViewModelRootObjectExpression))
                {
                    viewRoot = ServiceProvider.GetActionLanguageService()?.Execute(target, bringUp.ViewModelRootObjectExpression, variables);
                    EcoSpace.From(ServiceProvider)?.UpdateDatabase();
                }
                ServiceProvider.GetEcoService<IViewFactoryService>()?.BringUpView(bringUp, col, viewRoot, null);
            }
        }

        /// <summary>The current element of a class: from the UI when it tells, else the root's.</summary>
        internal IElement CurrentOf(ViewModelClass c)
        {
            if (c == null) return null;
            if (c.FunctionToFindCurrent != null)
            {
                var e = c.FunctionToFindCurrent(c);
                if (e != null) return e;
            }
            if (c == RootViewModelClass && RootVMClass != null) return RootVMClass.Content;
            return GetVariableElement(c.NameOfCurrentVariable_Ocl());
        }

        /// <summary>
        /// This stub's method does nothing. In the framework, it fetches the data the ViewModel's
        /// expressions need, in batches, before use.
        /// </summary>
        public void EnsureSpanFetch() { }

        /// <summary>
        /// This stub's method does nothing, because this stub starts no periodic actions. In the
        /// framework, it stops the timers that run the ViewModel's periodic actions.
        /// </summary>
        public void ShutdownPeriodicActions() { }

        public IExternalVariableList GetIExternalVariableList() { return variables; }

        public OclVariables OclVariables(bool includeCurrentVariables)
        {
            var list = new List<OclVariable>();
            foreach (IExternalVariable v in variables)
            {
                IClassifier t;
                variableTypes.TryGetValue(v.Name, out t);
                list.Add(new OclVariable(v.Name, new OclVariableElementHandle(this, v.Name, t ?? v.Element?.UmlType)));
            }
            return new OclVariables(list);
        }

        /// <summary>
        /// The element held by the variable (null when there is none). Typed dynamic: callers use the
        /// result both as an IElement and as a plain value holder.
        /// </summary>
        public dynamic GetOclVariableValueFromName(string name)
        {
            return GetVariableElement(name);
        }

        internal IElement GetVariableElement(string name)
        {
            return variables.FindElement(name);
        }

        public void SetOclVariableValueFromName(string name, object value)
        {
            if (string.IsNullOrEmpty(name)) return;
            IElement el = value as IElement;
            if (el == null && value is IEcoObject eo) el = eo.AsIObject();
            if (el == null)
            {
                IClassifier t;
                variableTypes.TryGetValue(name, out t);
                if (value == null && t is IClass cls)
                    el = ServiceProvider?.GetVariableFactoryService()?.CreateTypedNullReference(cls);
                else
                    el = ServiceProvider?.GetVariableFactoryService()?.CreateConstant(value) ?? ElementBase.ElementFor(value, ServiceProvider);
            }
            var existing = variables[name];
            if (existing != null)
                existing.Element = el;
            else
                variables.Add(name, el);
        }

        /// <summary>
        /// Reads one line of a variable declaration list, "vName:Type" or "vName:Type=value";
        /// lines starting with "//" are comments.
        /// </summary>
        public static void InterpretStringAsVariableDeclaration(IEcoTypeSystem typeSystem, string line, List<string> comments, IModifiableVariableList vars)
        {
            if (string.IsNullOrWhiteSpace(line)) return;
            line = line.Trim();
            if (line.StartsWith("//"))
            {
                comments?.Add(line.Substring(2).Trim());
                return;
            }
            var m = Regex.Match(line, @"^(\w+)\s*:\s*([\w\.<>]+)\s*(?:=\s*(.*?))?\s*;?$");
            if (!m.Success)
            {
                comments?.Add("Not understood: " + line);
                return;
            }
            string name = m.Groups[1].Value;
            IClassifier type = typeSystem?.GetClassifierByName(m.Groups[2].Value);
            object value = null;
            if (m.Groups[3].Success && m.Groups[3].Value != "")
                value = ParseConstant(m.Groups[3].Value, type);
            if (value == null && type is IClass)
                vars.Add(name, new NullReferenceElement(type as IClass, null));
            else
                vars.Add(name, new ValueElement(value, null, type));
        }

        internal static object ParseConstant(string text, IClassifier type)
        {
            text = text.Trim();
            if (text.Length >= 2 && text[0] == '\'' && text[text.Length - 1] == '\'')
                text = text.Substring(1, text.Length - 2);
            Type t = type?.ObjectType;
            if (t == null) return text;
            t = Nullable.GetUnderlyingType(t) ?? t;
            try
            {
                if (t == typeof(string)) return text;
                if (t.IsEnum) return Enum.Parse(t, text, true);
                if (t == typeof(DateTime)) return DateTime.Parse(text, CultureInfo.InvariantCulture);
                if (typeof(IConvertible).IsAssignableFrom(t)) return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
            }
            catch (Exception) { }
            return text;
        }

        private void DeclareVariable(string name, string typeName, string value)
        {
            if (string.IsNullOrEmpty(name) || variables[name] != null) return;
            IClassifier t = ResolveTypeName(typeName);
            variableTypes[name] = t;
            object v = value == null ? null : ParseConstant(value, t);
            SetOclVariableValueFromName(name, v);
        }

        /// <summary>A type by name; "Collection(X)", "Sequence(X)", "Set(X)" and "Bag(X)" give the list type of X.</summary>
        private IClassifier ResolveTypeName(string typeName)
        {
            if (string.IsNullOrEmpty(typeName)) return null;
            var ts = EcoSpace?.TypeSystem;
            if (ts == null) return null;
            var m = Regex.Match(typeName.Trim(), @"^(?:Collection|Sequence|Set|Bag|OrderedSet)\((.+)\)$", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                var element = ts.GetClassifierByName(m.Groups[1].Value.Trim());
                return element == null ? null : ts.GetCollectionType(element);
            }
            return ts.GetClassifierByName(typeName.Trim());
        }

        private ViewModelClass BuildClass(XElement def, string name, string className, ViewModelColumn rootColumn)
        {
            string unique = name;
            for (int i = 2; AllViewModelClasses.ContainsKey(unique); i++) unique = name + "_" + i;
            IClassifier cls = string.IsNullOrEmpty(className) ? null : EcoSpace?.TypeSystem?.GetClassifierByName(className);
            var vmc = new ViewModelClass(this, unique, cls, rootColumn);
            AllViewModelClasses[unique] = vmc;

            int autoY = 0;
            foreach (var ce in def.Kids("Column"))
            {
                var col = new ViewModelColumn(vmc, ce, rootColumn == null ? autoY : -1);
                autoY = Math.Max(autoY, col.YPos + Math.Max(1, col.RowSpan));
                vmc.Columns.Add(col);

                if (ce.Kids("Column").Any() || ce.Attr("Class") != null)
                {
                    string detailClass = ce.Attr("Class");
                    if (string.IsNullOrEmpty(detailClass))
                        detailClass = ElementTypeName(vmc, col.Expression);
                    col.DetailAssociation = BuildClass(ce, col.Name, detailClass, col);
                }

                string pick = ce.Attr("PickList");
                if (!string.IsNullOrEmpty(pick))
                {
                    var pickCol = new ViewModelColumn(vmc, col.Name + "_PickList", pick)
                    {
                        XPos = -1,
                        YPos = -1,
                        ColumnUsedForPickList = true,
                        PickListForColumn = col,
                        NullRowMode = NullRowMode.NullRowAlways
                    };
                    vmc.Columns.Add(pickCol);
                    var pickDef = new XElement("Class",
                        new XElement("Column", new XAttribute("Name", "Presentation"),
                            new XAttribute("Expression", ce.Attr("PickListPresentation") ?? "self.asString"),
                            new XAttribute("X", 0), new XAttribute("Y", 0)));
                    pickCol.DetailAssociation = BuildClass(pickDef, pickCol.Name, ElementTypeName(vmc, pick), pickCol);
                    col.ColumnForPickList = pickCol;
                }
            }
            return vmc;
        }

        /// <summary>The class name of what an expression gives (its element type for lists).</summary>
        private string ElementTypeName(ViewModelClass context, string expression)
        {
            var m = Regex.Match(expression ?? "", @"^\s*self\.(\w+)\s*$");
            if (m.Success && context?.IClass is IClass owner && owner.AllStructuralFeatures.GetItemByName(m.Groups[1].Value) is IAssociationEnd end)
                return end.OtherEndClass?.Name;
            try
            {
                IClassifier t = ExpressionType(context, expression);
                if (t is ICollectionType ct) t = ct.ElementType;
                return t?.Name;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The type of an expression: for a navigation path (self.a.b or vVariable.a.b) from the
        /// model's features, else from the OCL service (null when neither knows).
        /// </summary>
        internal IClassifier ExpressionType(ViewModelClass context, string expression)
        {
            if (string.IsNullOrEmpty(expression)) return null;
            var path = PathType(context, expression);
            if (path != null) return path;
            var ocl = ServiceProvider?.GetOclService();
            if (ocl == null) return null;
            IClassifier t = context?.IClass != null
                ? ocl.ExpressionType(context.IClass, expression, false, variables)
                : ocl.ExpressionType(expression, false);
            // a nil or plain object result says nothing about the type
            if (t == null || t.ObjectType == typeof(object) || t.Name == "<nil>") return null;
            return t;
        }

        private IClassifier PathType(ViewModelClass context, string expression)
        {
            var m = Regex.Match(expression.Trim(), @"^(\w+)((?:\.\w+)*)$");
            if (!m.Success) return null;
            IClassifier current;
            string head = m.Groups[1].Value;
            if (head == "self")
                current = context?.IClass;
            else
            {
                IClassifier vt;
                if (!variableTypes.TryGetValue(head, out vt)) return null;
                current = vt;
            }
            if (current == null) return null;
            bool multi = false;
            foreach (var step in m.Groups[2].Value.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var cls = current as IClass;
                var f = cls?.AllStructuralFeatures.GetItemByName(step);
                if (f == null) return null;
                if (f is IAssociationEnd end)
                {
                    if (!end.Multiplicity.IsSingle) multi = true;
                    current = end.OtherEndClass;
                }
                else
                    current = f.Type;
                if (current == null) return null;
            }
            if (multi)
                return EcoSpace?.TypeSystem?.GetCollectionType(current) ?? current;
            return current;
        }

        internal static int ReadInt(XElement e, string attribute, int defaultValue)
        {
            int v;
            string s = e?.Attr(attribute);
            return s != null && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : defaultValue;
        }
    }
}
