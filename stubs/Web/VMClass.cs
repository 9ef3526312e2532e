// Stand-in for the modelling framework's ViewModel runtime (not available here): the VMClass tree
// (one VMClass per element, one member per column, evaluated with the EcoSpace's OCL service),
// the helper that creates it and lays a UI out through IViewUICreator.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.Services;
using Eco.UmlRt;

namespace Eco.ViewModel.Runtime
{
    public class VMClassDescriptor
    {
        internal VMClassDescriptor(ViewModelClass viewModelClass) { ViewModelClass = viewModelClass; }

        public ViewModelClass ViewModelClass { get; }
        public string Name => ViewModelClass.Name;
    }

    /// <summary>One element seen through a ViewModel class: its members are the class's columns.</summary>
    public class VMClass
    {
        public const string StatusMemberName = "VM_Status";

        private readonly Dictionary<string, VMAbstractMember> members = new Dictionary<string, VMAbstractMember>(StringComparer.OrdinalIgnoreCase);

        public VMClass(ViewModelClass viewModelClass, IElement content, IEcoServiceProvider serviceProvider)
        {
            VMClassDescriptor = new VMClassDescriptor(viewModelClass);
            Content = content;
            Sp = serviceProvider ?? viewModelClass?.ViewModel.ServiceProvider;
            if (viewModelClass != null)
                foreach (var col in viewModelClass.Columns)
                    if (!col.IsAction)
                        members[col.Name] = CreateMember(col);
        }

        public VMClassDescriptor VMClassDescriptor { get; }
        public ViewModelClass ViewModelClass => VMClassDescriptor.ViewModelClass;
        public IEcoServiceProvider Sp { get; }
        public IElement Content { get; set; }
        public IElement Element => Content;

        /// <summary>The members by column name (actions have none).</summary>
        public Dictionary<string, VMAbstractMember> AsDictionary => members;

        public virtual VMAbstractMember this[string name]
        {
            get
            {
                if (string.Equals(name, StatusMemberName, StringComparison.OrdinalIgnoreCase))
                    return new VMSingleAssociation(this, null, StatusMemberName) { StatusOf = ViewModelClass?.ViewModel };
                VMAbstractMember m;
                members.TryGetValue(name ?? "", out m);
                return m;
            }
        }

        public void EnsureMembersAreUpToDate(out int diffColumns)
        {
            diffColumns = 0;
            if (ViewModelClass == null) return;
            foreach (var col in ViewModelClass.Columns)
            {
                if (col.IsAction || members.ContainsKey(col.Name)) continue;
                members[col.Name] = CreateMember(col);
                diffColumns++;
            }
        }

        private VMAbstractMember CreateMember(ViewModelColumn col)
        {
            if (col.DetailAssociation == null)
                return new VMNativeTypeAttribute(this, col, col.Name);
            if (IsMulti(col))
                return new VMManyAssociation(this, col, col.Name);
            return new VMSingleAssociation(this, col, col.Name);
        }

        private static bool IsMulti(ViewModelColumn col)
        {
            if (col.ColumnUsedForPickList) return true;
            var t = col.ExpressionResultType;
            if (t is ICollectionType || t?.ClassifierType == ClassifierType.Collection) return true;
            if (t is IClass) return false;
            return GuessIsCollection(col.ViewModelClass.IClass as IClass, col.Expression);
        }

        /// <summary>
        /// Whether an expression gives a list, read from its text when its type is not known: a
        /// path of links from self with a multi link in it, or a collection operation that is not
        /// ended by ->first/->last/->size and the like.
        /// </summary>
        internal static bool GuessIsCollection(IClass context, string expression)
        {
            string e = (expression ?? "").Trim();
            var path = System.Text.RegularExpressions.Regex.Match(e, @"^self((?:\.\w+)+)$");
            if (path.Success && context != null)
            {
                IClass c = context;
                bool multi = false;
                foreach (var step in path.Groups[1].Value.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var end = c?.AllStructuralFeatures.GetItemByName(step) as IAssociationEnd;
                    if (end == null) return multi;
                    if (!end.Multiplicity.IsSingle) multi = true;
                    c = end.OtherEndClass;
                }
                return multi;
            }
            string lower = e.ToLowerInvariant();
            int lastArrow = lower.LastIndexOf("->", StringComparison.Ordinal);
            if (lastArrow >= 0)
            {
                string op = lower.Substring(lastArrow + 2);
                foreach (var single in new[] { "first", "last", "size", "count", "isempty", "notempty", "sum", "includes", "excludes", "at(", "exists", "forall" })
                    if (op.StartsWith(single, StringComparison.Ordinal)) return false;
                return true;
            }
            return lower.EndsWith(".allinstances", StringComparison.Ordinal);
        }

        /// <summary>Evaluates a column's expression on this element.</summary>
        internal IElement Evaluate(ViewModelColumn col)
        {
            if (col == null || string.IsNullOrEmpty(col.Expression)) return null;
            var vm = col.ViewModel;
            if (col.IsVariableReference())
                return vm.GetVariableElement(col.Expression.Trim());
            bool usesSelf = System.Text.RegularExpressions.Regex.IsMatch(col.Expression, @"\bself\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (usesSelf && (Content == null || Content.AsObject == null))
                return null;
            var ocl = Sp?.GetOclService();
            if (ocl == null) return null;
            return ocl.Evaluate(Content, col.Expression, vm.GetIExternalVariableList());
        }

        public override string ToString() { return VMClassDescriptor.Name + ": " + Content; }
    }

    public abstract class VMAbstractMember
    {
        protected VMAbstractMember(VMClass owner, ViewModelColumn column, string name)
        {
            Owner = owner;
            Column = column;
            Name = name;
        }

        public string Name { get; }
        public VMClass Owner { get; }
        public ViewModelColumn Column { get; }
    }

    /// <summary>A value column.</summary>
    public class VMNativeTypeAttribute : VMAbstractMember
    {
        private readonly bool isConstant;
        private object constant;
        private Func<object> compute;

        public VMNativeTypeAttribute(VMClass owner, ViewModelColumn column, string name) : base(owner, column, name) { }

        /// <summary>A value not bound to a column, computed on first read.</summary>
        internal VMNativeTypeAttribute(string name, Func<object> computeValue) : base(null, null, name)
        {
            isConstant = true;
            compute = computeValue;
        }

        /// <summary>
        /// The element of the value: the object's property for a "self.Member" column, else the
        /// evaluated expression (an empty value element when there is nothing to evaluate).
        /// </summary>
        public IElement IElement
        {
            get
            {
                if (isConstant) return null;
                var prop = Property();
                if (prop != null) return prop;
                return Owner.Evaluate(Column) ?? new ValueElement(null, Owner.Sp, Column.ExpressionResultType);
            }
        }

        /// <summary>The member of an object for "self.Member" or "vVariable.Member" columns (writable in place).</summary>
        private IProperty Property()
        {
            if (Column == null) return null;
            var m = System.Text.RegularExpressions.Regex.Match(Column.Expression ?? "", @"^\s*(\w+)\.(\w+)\s*$");
            if (!m.Success) return null;
            IElement holder = m.Groups[1].Value == "self" ? Owner.Content : Column.ViewModel.GetVariableElement(m.Groups[1].Value);
            var obj = holder as IObject ?? (holder?.AsObject as IEcoObject)?.AsIObject();
            if (obj == null || obj.AsObject == null || obj.UmlClass == null) return null;
            var f = obj.UmlClass.AllStructuralFeatures.GetItemByName(m.Groups[2].Value);
            return f == null ? null : obj.Properties[f];
        }

        public object Value
        {
            get
            {
                if (isConstant)
                {
                    if (compute != null)
                    {
                        constant = compute();
                        compute = null;
                    }
                    return constant;
                }
                if (Column.IsStatic && string.IsNullOrEmpty(Column.Expression)) return Column.PresentationString;
                var v = IElement?.AsObject;
                return v is IElement el ? el.AsObject : v;
            }
            set
            {
                if (isConstant)
                {
                    constant = value;
                    compute = null;
                    return;
                }
                if (Column.IsVariableReference())
                {
                    Column.ViewModel.SetOclVariableValueFromName(Column.Expression.Trim(), value);
                    return;
                }
                var el = IElement;
                if (el == null || el.ReadOnly) return;
                object v = value is IElement ve ? ve.AsObject : value;
                if (v is IObject io) v = io.AsObject;
                el.AsObject = v;
            }
        }

        public bool AllowNull
        {
            get
            {
                var a = Column?.ModelInfo as IAttribute;
                return a == null || a.AllowNull;
            }
        }
    }

    /// <summary>A single-link column: its value is the VMClass of the linked element.</summary>
    public class VMSingleAssociation : VMAbstractMember
    {
        public VMSingleAssociation(VMClass owner, ViewModelColumn column, string name) : base(owner, column, name) { }

        /// <summary>Set for the VM_Status member: the ViewModel whose read-only/visible/enabled values it gives.</summary>
        internal ViewModel StatusOf { get; set; }

        public VMClass Value
        {
            get
            {
                if (StatusOf != null) return StatusClass(StatusOf);
                var el = Owner.Evaluate(Column);
                if (el == null || el.AsObject == null) return null;
                if (el is IElementCollection coll)
                {
                    if (coll.Count == 0) return null;
                    el = ElementBase.ElementFor(coll[0], Owner.Sp);
                }
                return new VMClass(Column.DetailAssociation, el, Owner.Sp);
            }
        }

        /// <summary>The VM_Status values: for every column, its _ReadOnly, _Visible and _Enabled state.</summary>
        private VMClass StatusClass(ViewModel vm)
        {
            var status = new VMClass(null, null, Owner.Sp);
            foreach (var c in vm.AllViewModelClasses.Values)
            {
                var cls = c;
                var current = new Lazy<IElement>(() => vm.CurrentOf(cls));
                foreach (var col in c.Columns)
                {
                    var x = col;
                    status.AsDictionary[x.NameOfReadOnlyColumnInRootHandle()] = new VMNativeTypeAttribute(x.NameOfReadOnlyColumnInRootHandle(), () => StatusValue(vm, current, x.ReadOnlyExpression, false));
                    status.AsDictionary[x.NameOfVisibleColumnInRootHandle()] = new VMNativeTypeAttribute(x.NameOfVisibleColumnInRootHandle(), () => StatusValue(vm, current, x.VisibleExpression, true));
                    status.AsDictionary[x.NameOfEnabledColumnInRootHandle()] = new VMNativeTypeAttribute(x.NameOfEnabledColumnInRootHandle(), () => StatusValue(vm, current, x.ExpressionForEnable, true));
                }
            }
            return status;
        }

        private bool StatusValue(ViewModel vm, Lazy<IElement> current, string expression, bool defaultValue)
        {
            if (string.IsNullOrEmpty(expression)) return defaultValue;
            if (expression.Trim().Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
            if (expression.Trim().Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            try
            {
                object v = Owner.Sp?.GetOclService()?.Evaluate(current.Value, expression, vm.GetIExternalVariableList())?.AsObject;
                return v is bool b ? b : defaultValue;
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }
    }

    /// <summary>A multi-link (or list) column: one VMClass per element of the list.</summary>
    public class VMManyAssociation : VMAbstractMember, IEnumerable<VMClass>
    {
        public VMManyAssociation(VMClass owner, ViewModelColumn column, string name) : base(owner, column, name) { }

        public IList<VMClass> Items
        {
            get
            {
                var res = new List<VMClass>();
                var el = Owner.Evaluate(Column);
                if (el == null || el.AsObject == null) return res;
                IEnumerable items = el as IEnumerable ?? (el.AsObject is IEnumerable e && !(el.AsObject is string) ? e : new[] { el.AsObject });
                foreach (object o in items)
                    res.Add(new VMClass(Column.DetailAssociation, ElementBase.ElementFor(o, Owner.Sp), Owner.Sp));
                return res;
            }
        }

        public int Count => Items.Count;

        public IEnumerator<VMClass> GetEnumerator() { return Items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public static class ViewModelHelper
    {
        /// <summary>Creates the named ViewModel for an element (or no element); null when the EcoSpace has no such ViewModel.</summary>
        public static VMClass CreateFromViewModel(string viewModelName, IEcoServiceProvider serviceProvider, IEcoObject root = null, bool ensureSpanFetch = false)
        {
            var creator = ViewModelDefinitionsInApplication.ViewModelFromName(viewModelName, serviceProvider);
            if (creator == null) return null;
            var es = EcoSpace.From(serviceProvider);
            return CreateFromViewModel(es?.GetType(), es, root?.AsIObject(), creator, null, null, null, false, serviceProvider, ensureSpanFetch);
        }

        /// <summary>
        /// Creates a ViewModel from its definition: tells onCreated about it, lays it out through the
        /// UI creator (when given) and returns the VMClass of the root element.
        /// </summary>
        public static VMClass CreateFromViewModel(Type ecoSpaceType, EcoSpace ecoSpace, IElement root, ViewModelRTCreator creator,
            IExternalVariableList variables, IViewUICreator uiCreator, Action<ViewModel> onCreated, bool designTime,
            IEcoServiceProvider serviceProvider, bool ensureSpanFetch)
        {
            if (creator == null) return null;
            var sp = serviceProvider ?? ecoSpace;
            var vm = new ViewModel(creator, ecoSpace, sp);
            if (variables != null)
                foreach (IExternalVariable v in variables)
                    vm.SetOclVariableValueFromName(v.Name, v.Element);

            if (root == null && vm.RootViewModelClass.IClass is IClass cls)
                root = sp?.GetVariableFactoryService()?.CreateTypedNullReference(cls);
            var rootVMClass = new VMClass(vm.RootViewModelClass, root, sp);
            vm.RootVMClass = rootVMClass;
            if (root != null)
                vm.SetOclVariableValueFromName(vm.RootViewModelClass.NameOfCurrentVariable_Ocl(), root);

            onCreated?.Invoke(vm);
            if (uiCreator != null)
                LayOut(vm, uiCreator);
            if (ensureSpanFetch)
                vm.EnsureSpanFetch();
            return rootVMClass;
        }

        private static void LayOut(ViewModel vm, IViewUICreator ui)
        {
            ui.PrepareDisplayGrid(vm);
            foreach (var col in vm.RootViewModelClass.Columns)
            {
                if (col.XPos < 0 || col.YPos < 0 || col.ColumnUsedForPickList) continue;
                if (!vm.RaiseColumnUIOverride(col)) continue;
                if (col.IsAction)
                {
                    var c = col;
                    ui.Action(col, () => vm.ExecuteAction(c));
                }
                else if (col.ColumnForPickList != null)
                    ui.Combobox(col);
                else if (col.DetailAssociation != null)
                {
                    var many = vm.RootVMClass?[col.Name] is VMManyAssociation;
                    if (many)
                        ui.GridFor(col.DetailAssociation);
                    else
                        ui.InPlacePopup(col);
                }
                else
                    ui.SimpleUIFor(col);
                vm.RaiseColumnUIApplyStyle(col);
            }
            ui.FinalizeUI(vm);
        }
    }
}
