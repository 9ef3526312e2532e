// Stand-in for the modelling framework's ASP.NET web controls (not available here): the
// EcoSpaceManager a page holds (it hands the page's EcoSpace to the other controls) and the
// EcoDataSource (an OCL expression evaluated on a root object, one row per element, one property
// per column) that grids and drop-down lists bind to.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.Services;
using Eco.UmlRt;
using Eco.ViewModel.Runtime;

namespace Eco.Web.UI.WebControls
{
    /// <summary>
    /// Imitates the modelling framework's web controls. EcoSpaceManager supplies a page's EcoSpace
    /// from the page's GetEcoSpace handler, from the pool, or as a new instance of the type it
    /// finds by name. It hands a pooled space back on unload, on dispose, or when the request ends.
    /// EcoDataSource evaluates its OCL expression on the root object found by external id and turns
    /// each element into an EcoDataSourceRow, whose column values grids read through property
    /// descriptors. Updates and deletes find the object again through the row's ExternalId key.
    /// </summary>
    public delegate EcoSpace GetEcoSpaceDelegate(Eco.Web.EcoSpaceStrategyHandler strategyHandler);

    /// <summary>Holds the EcoSpace of a page: from the page's GetEcoSpace handler, the pool or a new instance.</summary>
    [NonVisualControl]
    public class EcoSpaceManager : Control
    {
        private Type ecoSpaceType;
        private EcoSpace ecoSpace;
        private bool fromPool;

        public bool UsePool { get; set; } = true;
        public string EcoSpaceTypeName { get; set; }

        public event GetEcoSpaceDelegate GetEcoSpace;

        /// <summary>Names the EcoSpace type directly, so it is not looked up by EcoSpaceTypeName.</summary>
        public void SetEcoSpaceTypeToAvoidLookupByNameInRuntime(Type type)
        {
            ecoSpaceType = type;
        }

        public Type EcoSpaceType
        {
            get
            {
                if (ecoSpaceType == null && !string.IsNullOrEmpty(EcoSpaceTypeName))
                    ecoSpaceType = FindType(EcoSpaceTypeName);
                return ecoSpaceType;
            }
        }

        public EcoSpace EcoSpace
        {
            get
            {
                if (ecoSpace == null)
                {
                    var h = GetEcoSpace;
                    if (h != null)
                        ecoSpace = h(new Eco.Web.EcoSpaceStrategyHandler(this, EcoSpaceType));
                    else if (EcoSpaceType != null)
                    {
                        if (UsePool)
                        {
                            ecoSpace = Eco.Web.PoolHandler.GetPool().GetEcoSpace(EcoSpaceType);
                            fromPool = ecoSpace != null;
                            if (fromPool && Page == null)
                                ReturnAtEndOfRequest();
                        }
                        else
                            ecoSpace = Activator.CreateInstance(EcoSpaceType) as EcoSpace;
                    }
                }
                return ecoSpace;
            }
        }

        public void UpdateDatabase()
        {
            EcoSpace?.UpdateDatabase();
        }

        /// <summary>A manager outside a page (made by a handler) gives its pooled space back when the request ends.</summary>
        private void ReturnAtEndOfRequest()
        {
            var ctx = System.Web.HttpContext.Current;
            if (ctx == null) return;
            var es = ecoSpace;
            try
            {
                // a method of its own: where the host lacks the call, it fails as it is compiled, which is caught here
                void ReturnWhenCompleted() => ctx.AddOnRequestCompleted(_ =>
                {
                    if (fromPool && ReferenceEquals(ecoSpace, es))
                    {
                        Eco.Web.PoolHandler.GetPool().ReturnEcoSpace(es);
                        ecoSpace = null;
                        fromPool = false;
                    }
                });
                ReturnWhenCompleted();
            }
            catch (Exception)
            {
                // not offered by this host: the space stays with the pool override's borrower
            }
        }

        protected override void OnUnload(EventArgs e)
        {
            base.OnUnload(e);
            ReturnToPool();
        }

        /// <summary>Gives the pooled space back, as the unload of a page does (a handler disposes the manager it made).</summary>
        public override void Dispose()
        {
            ReturnToPool();
            base.Dispose();
        }

        private void ReturnToPool()
        {
            if (fromPool && ecoSpace != null)
                Eco.Web.PoolHandler.GetPool().ReturnEcoSpace(ecoSpace);
            ecoSpace = null;
            fromPool = false;
        }

        /// <summary>The EcoSpace type of that name (short or full) in the loaded assemblies.</summary>
        internal static Type FindType(string name)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (System.Reflection.ReflectionTypeLoadException x) { types = x.Types.Where(t => t != null).ToArray(); }
                catch (Exception) { continue; }
                foreach (var t in types)
                    if (typeof(EcoSpace).IsAssignableFrom(t) && (t.Name == name || t.FullName == name))
                        return t;
            }
            return Eco.Support.TypeSupport.ResolveEcoSpaceType(name);
        }

        /// <summary>Finds the manager of that id through the naming containers of a control, up to the page.</summary>
        internal static EcoSpaceManager Find(Control from, string id)
        {
            if (from == null || string.IsNullOrEmpty(id)) return null;
            for (Control c = from; c != null; c = c.NamingContainer)
            {
                var found = c.FindControl(id) as EcoSpaceManager;
                if (found != null) return found;
                if (c is Page) break;
            }
            return from.Page?.FindControl(id) as EcoSpaceManager;
        }
    }

    /// <summary>Lists the EcoSpaceManager controls of a page in the designer.</summary>
    public class EcoSpaceManagerIDConverter : ControlIDConverter
    {
        protected override bool FilterControl(Control control)
        {
            return control is EcoSpaceManager;
        }
    }

    public class OclColumn
    {
        public string Name { get; set; }
        public string Expression { get; set; }
    }

    /// <summary>Gives the data source control a public GetView (its base has only a protected one).</summary>
    public abstract class EcoDataSourceControlBase : DataSourceControl
    {
        protected abstract EcoDataSourceView GetEcoDataSourceView();

        protected override DataSourceView GetView(string viewName)
        {
            return GetEcoDataSourceView();
        }

        protected override ICollection GetViewNames()
        {
            return new[] { "DefaultView" };
        }
    }

    [NonVisualControl]
    public class EcoDataSource : EcoDataSourceControlBase
    {
        private EcoDataSourceView view;

        public string EcoSpaceManagerID { get; set; }
        public string Expression { get; set; } = "";
        public bool AddDefaultProperties { get; set; } = true;
        public bool AddExternalId { get; set; } = true;
        public bool ManualUpdate { get; set; }
        public bool SortOnExternalIdWhenNoExplicitSort { get; set; }
        public bool SupportSorting { get; set; } = true;
        public NullRowMode NullRowMode { get; set; } = NullRowMode.NoNullRow;
        /// <summary>The external id of the root object the expression is evaluated on.</summary>
        public string RootExternalId { get; set; }
        /// <summary>The class of the root (for a typed null root when there is no id).</summary>
        public IClass RootExternalIdClass { get; set; }
        public List<OclColumn> Columns { get; } = new List<OclColumn>();
        /// <summary>The element of the last selection (an IElementProvider).</summary>
        public object TypedList => GetView("").LastResult;

        public new EcoDataSourceView GetView(string viewName)
        {
            return view ?? (view = new EcoDataSourceView(this, "DefaultView"));
        }

        protected override EcoDataSourceView GetEcoDataSourceView()
        {
            return GetView("");
        }

        internal EcoSpace FindEcoSpace()
        {
            return EcoSpaceManager.Find(this, EcoSpaceManagerID)?.EcoSpace;
        }
    }

    public class EcoDataSourceView : DataSourceView
    {
        private sealed class ResultHolder : IElementProvider
        {
            public ResultHolder(IElement element) { Element = element; }
            public IElement Element { get; }
        }

        private readonly EcoDataSource owner;

        public EcoDataSourceView(EcoDataSource owner, string viewName) : base(owner, viewName)
        {
            this.owner = owner;
            OclVariables = new VariableList();
        }

        public IModifiableVariableList OclVariables { get; }
        internal IElementProvider LastResult { get; private set; } = new ResultHolder(null);

        public override bool CanSort => owner.SupportSorting;
        public override bool CanUpdate => !owner.ManualUpdate;
        public override bool CanDelete => !owner.ManualUpdate;

        protected override IEnumerable ExecuteSelect(DataSourceSelectArguments arguments)
        {
            var rows = new List<EcoDataSourceRow>();
            EcoSpace es = owner.FindEcoSpace();
            if (es == null) return rows;

            IElement root = null;
            if (!string.IsNullOrEmpty(owner.RootExternalId))
                root = es.GetExternalIdService()?.ObjectForId(owner.RootExternalId);
            if (root == null && owner.RootExternalIdClass != null)
                root = es.GetVariableFactoryService()?.CreateTypedNullReference(owner.RootExternalIdClass);

            IElement result = null;
            bool usesSelf = System.Text.RegularExpressions.Regex.IsMatch(owner.Expression ?? "", @"\bself\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!string.IsNullOrEmpty(owner.Expression) && !(usesSelf && (root == null || root.AsObject == null)))
                result = es.GetOclService()?.Evaluate(root, owner.Expression, OclVariables);
            LastResult = new ResultHolder(result);

            if (owner.NullRowMode == NullRowMode.NullRowAlways)
                rows.Add(new EcoDataSourceRow(null, owner.Columns.Select(c => c.Name), owner.AddExternalId));

            if (result != null && result.AsObject != null)
            {
                IEnumerable items = result as IEnumerable ?? (result.AsObject is IEnumerable e && !(result.AsObject is string) ? e : new[] { result.AsObject });
                foreach (object o in items)
                {
                    IElement el = ElementBase.ElementFor(o, es);
                    var row = new EcoDataSourceRow(el, null, false);
                    foreach (var c in owner.Columns)
                        row.Values[c.Name] = ColumnValue(es, el, c);
                    if (owner.AddExternalId && !row.Values.ContainsKey("ExternalId"))
                        row.Values["ExternalId"] = IdOf(es, el);
                    rows.Add(row);
                }
            }

            string sort = arguments?.SortExpression;
            if (!string.IsNullOrEmpty(sort))
            {
                var parts = sort.Trim().Split(' ');
                string col = parts[0];
                bool desc = parts.Length > 1 && parts[1].Equals("desc", StringComparison.OrdinalIgnoreCase);
                var nullRows = rows.Where(r => r.Element == null).ToList();
                var sorted = rows.Where(r => r.Element != null).OrderBy(r => r.Values.TryGetValue(col, out object v) ? v : null, new LooseComparer()).ToList();
                if (desc) sorted.Reverse();
                rows = nullRows.Concat(sorted).ToList();
                if (arguments != null) arguments.SortExpression = "";
            }
            return rows;
        }

        private object ColumnValue(EcoSpace es, IElement el, OclColumn c)
        {
            string expr = c.Expression ?? "";
            if (c.Name == "ExternalId" && !expr.Equals("self.AsString", StringComparison.OrdinalIgnoreCase))
                return IdOf(es, el);
            if (expr.Equals("self.AsString", StringComparison.OrdinalIgnoreCase) || expr.Equals("self.asString", StringComparison.Ordinal))
                return el?.AsObject is IEcoObject eo ? eo.AsIObject().DefaultStringRepresentation : el?.AsObject?.ToString();
            if (expr == "") return null;
            try
            {
                object v = es.GetOclService()?.Evaluate(el, expr, OclVariables)?.AsObject;
                if (v is IEcoObject o) return o.AsIObject().DefaultStringRepresentation;
                return v;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string IdOf(EcoSpace es, IElement el)
        {
            var eo = el as IEcoObject ?? el?.AsObject as IEcoObject;
            return eo == null ? el?.AsObject?.ToString() : es.GetExternalIdService()?.IdForObject(eo);
        }

        /// <summary>Writes the edited values of a grid row back: "self.Member" columns only.</summary>
        protected override int ExecuteUpdate(IDictionary keys, IDictionary values, IDictionary oldValues)
        {
            EcoSpace es = owner.FindEcoSpace();
            string id = keys?["ExternalId"] as string;
            IObject obj = string.IsNullOrEmpty(id) ? null : es?.GetExternalIdService()?.ObjectForId(id);
            if (obj == null || values == null) return 0;
            int n = 0;
            foreach (DictionaryEntry v in values)
            {
                var col = owner.Columns.FirstOrDefault(c => c.Name == (string)v.Key);
                var m = System.Text.RegularExpressions.Regex.Match(col?.Expression ?? "", @"^\s*self\.(\w+)\s*$");
                if (!m.Success) continue;
                var p = obj.Properties[m.Groups[1].Value];
                if (p == null || p.ReadOnly) continue;
                p.AsObject = v.Value;
                n++;
            }
            return n;
        }

        protected override int ExecuteDelete(IDictionary keys, IDictionary oldValues)
        {
            EcoSpace es = owner.FindEcoSpace();
            string id = keys?["ExternalId"] as string;
            IObject obj = string.IsNullOrEmpty(id) ? null : es?.GetExternalIdService()?.ObjectForId(id);
            if (obj == null) return 0;
            obj.Delete();
            return 1;
        }

        private sealed class LooseComparer : IComparer<object>
        {
            public int Compare(object x, object y)
            {
                if (x == null) return y == null ? 0 : -1;
                if (y == null) return 1;
                if (x.GetType() == y.GetType() && x is IComparable c) return c.CompareTo(y);
                return string.Compare(x.ToString(), y.ToString(), StringComparison.CurrentCulture);
            }
        }
    }

    /// <summary>One row of an EcoDataSource: the element and one property per column.</summary>
    public class EcoDataSourceRow : CustomTypeDescriptor, IElementProvider
    {
        private sealed class ValueDescriptor : PropertyDescriptor
        {
            public ValueDescriptor(string name) : base(name, null) { }

            public override Type ComponentType => typeof(EcoDataSourceRow);
            public override bool IsReadOnly => false;
            public override Type PropertyType => typeof(object);
            public override bool CanResetValue(object component) { return false; }
            public override void ResetValue(object component) { }
            public override bool ShouldSerializeValue(object component) { return false; }

            public override object GetValue(object component)
            {
                object v = null;
                (component as EcoDataSourceRow)?.Values.TryGetValue(Name, out v);
                return v;
            }

            public override void SetValue(object component, object value)
            {
                var r = component as EcoDataSourceRow;
                if (r != null) r.Values[Name] = value;
            }
        }

        public EcoDataSourceRow(IElement element, IEnumerable<string> emptyColumns, bool withExternalId)
        {
            Element = element;
            Values = new Dictionary<string, object>();
            if (emptyColumns != null)
                foreach (var c in emptyColumns) Values[c] = null;
            if (withExternalId && !Values.ContainsKey("ExternalId")) Values["ExternalId"] = "";
        }

        public IElement Element { get; }
        public Dictionary<string, object> Values { get; }

        public override PropertyDescriptorCollection GetProperties()
        {
            return new PropertyDescriptorCollection(Values.Keys.Select(k => (PropertyDescriptor)new ValueDescriptor(k)).ToArray());
        }

        public override PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            return GetProperties();
        }
    }
}
