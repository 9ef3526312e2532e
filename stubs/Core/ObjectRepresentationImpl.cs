// Stand-in for the modelling framework's object representation (not available here): the
// element implementations over the in-memory object space (object faces, properties read and
// written through the type system, plain values, object lists, null references, variables).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Eco.Services;
using Eco.UmlRt;
using Eco.UmlRt.Impl;

namespace Eco.ObjectRepresentation
{
    /// <summary>Common part of the element implementations.</summary>
    public abstract class ElementBase : IElement
    {
        protected ElementBase(IEcoServiceProvider serviceProvider) { ServiceProvider = serviceProvider; }

        public virtual IEcoServiceProvider ServiceProvider { get; protected set; }
        public abstract object AsObject { get; set; }
        public object Value => AsObject;
        public virtual IClassifier UmlType
        {
            get
            {
                Type t = AsObject?.GetType() ?? typeof(object);
                return TypeSystemOf(ServiceProvider)?.GetClassifierByType(t)
                    ?? new DataTypeClassifier(t.Name, t, ClassifierType.DataType, null);
            }
        }
        public virtual bool ReadOnly => false;
        public virtual bool Mutable => !ReadOnly;

        public T GetEcoService<T>() where T : class { return ServiceProvider?.GetEcoService<T>(); }
        public object GetEcoService(Type serviceType) { return ServiceProvider?.GetEcoService(serviceType); }

        public virtual T GetValue<T>()
        {
            object v = AsObject;
            if (v is T t) return t;
            if (v == null) return default(T);
            try { return (T)ModelStructuralFeature_Convert(v, typeof(T)); }
            catch (Exception) { return default(T); }
        }

        public virtual IList<T> GetAsIList<T>()
        {
            object v = AsObject;
            if (v == null) return new List<T>();
            if (v is IEnumerable e && !(v is string))
                return e.Cast<object>().Select(Unwrap).OfType<T>().ToList();
            return v is T t ? new List<T> { t } : new List<T>();
        }

        public virtual IObjectList GetAsCollection()
        {
            var l = new ObjectListElement(ServiceProvider, (UmlType as ICollectionType)?.ElementType as IClass);
            object v = AsObject;
            if (v is IEnumerable e && !(v is string))
            {
                foreach (object o in e) l.AddObject(o);
            }
            else if (v != null) l.AddObject(v);
            return l;
        }

        public virtual void Assign(IElement source) { AsObject = source?.AsObject; }

        public override string ToString() { return AsObject?.ToString() ?? ""; }

        internal static object Unwrap(object o)
        {
            return o is IElement el ? el.AsObject : o;
        }

        internal static IEcoTypeSystem TypeSystemOf(IEcoServiceProvider sp)
        {
            return sp?.GetEcoService<ITypeSystemService>()?.TypeSystem;
        }

        private static object ModelStructuralFeature_Convert(object v, Type t)
        {
            Type u = Nullable.GetUnderlyingType(t) ?? t;
            if (u.IsEnum) return v is string s ? Enum.Parse(u, s) : Enum.ToObject(u, v);
            return Convert.ChangeType(v, u);
        }

        /// <summary>Wraps a value as an element: model objects become their object face.</summary>
        public static IElement ElementFor(object value, IEcoServiceProvider sp)
        {
            if (value is IElement el) return el;
            if (value is EcoModelObject mo) return mo.AsIObject();
            if (value is IEnumerable e && !(value is string) && !(value is byte[]))
            {
                var l = new ObjectListElement(sp, null);
                foreach (object o in e) l.AddObject(o);
                return l;
            }
            return new ValueElement(value, sp, null);
        }
    }

    /// <summary>A plain value (an OCL result, a variable value).</summary>
    public class ValueElement : ElementBase
    {
        private object value;
        private readonly IClassifier umlType;

        public ValueElement(object value, IEcoServiceProvider serviceProvider, IClassifier umlType)
            : base(serviceProvider)
        {
            this.value = value;
            this.umlType = umlType;
        }

        public override object AsObject { get => value; set => this.value = Unwrap(value); }
        public override IClassifier UmlType => umlType ?? base.UmlType;
    }

    /// <summary>
    /// A reference to at most one object; as an IObject it stands for that object (a null
    /// instance when it points at none).
    /// </summary>
    public abstract class ReferenceElementBase : ElementBase, IObjectReference
    {
        protected ReferenceElementBase(IEcoServiceProvider serviceProvider) : base(serviceProvider) { }

        protected abstract IClass StaticClass { get; }
        private IObject Target => (Unwrap(AsObject) as EcoModelObject)?.AsIObject();

        public override IClassifier UmlType => StaticClass;
        public IClass UmlClass => Target?.UmlClass ?? StaticClass;
        public IObjectInstance ObjectInstance => Target as IObjectInstance;
        public IObject AsIObject() { return Target ?? this; }
        public bool Deleted => Target != null && Target.Deleted;
        public bool IsNullInstance => Target == null;
        public string DefaultStringRepresentation => Target?.DefaultStringRepresentation ?? "";
        public IObjectStateMachine StateMachine => Target?.StateMachine;
        public IProperties Properties => Target?.Properties;
        public void Delete() { Target?.Delete(); }
    }

    /// <summary>A typed reference variable (points at no object until assigned).</summary>
    public class NullReferenceElement : ReferenceElementBase
    {
        private EcoModelObject target;
        private readonly IClass umlClass;

        public NullReferenceElement(IClass umlClass, IEcoServiceProvider serviceProvider) : base(serviceProvider)
        {
            this.umlClass = umlClass;
        }

        protected override IClass StaticClass => umlClass;

        public override object AsObject
        {
            get => target;
            set => target = Unwrap(value) as EcoModelObject;
        }
    }

    /// <summary>The IObject face of a model object.</summary>
    public class ObjectAdapter : ElementBase, IObjectInstance, IObjectStateMachine
    {
        private readonly EcoModelObject owner;

        internal ObjectAdapter(EcoModelObject owner) : base(null) { this.owner = owner; }

        public override IEcoServiceProvider ServiceProvider => owner.ServiceProvider;
        public override object AsObject { get => owner; set { } }
        public override bool ReadOnly => true;
        public bool Deleted => owner.IsDeleted;
        public bool IsNullInstance => false;
        public IObjectInstance ObjectInstance => this;
        public IObject AsIObject() { return this; }
        public IObjectStateMachine StateMachine => this;
        public IProperties Properties => new PropertiesOf(this);
        public override IClassifier UmlType => UmlClass;

        public IClass UmlClass
        {
            get
            {
                if (owner is DynamicModelObject d) return d.ModelClass;
                var ts = TypeSystemOf(owner.ServiceProvider) as EcoTypeSystem;
                IClass c = ts?.ClassOf(owner);
                return c ?? FallbackTypeSystem(owner.GetType()).ClassOf(owner);
            }
        }

        public string DefaultStringRepresentation
        {
            get
            {
                IClass c = UmlClass;
                IStructuralFeature f = c?.AllStructuralFeatures.FirstOrDefault(x => x is IAttribute && x.Type?.ObjectType == typeof(string));
                object v = f is ModelStructuralFeature mf ? mf.GetValue(owner) : null;
                string id = Eco.Handles.EcoSpace.From(owner.ServiceProvider)?.ObjectSpace.ExternalIdOf(owner);
                return v != null ? v.ToString() : (c?.Name ?? owner.GetType().Name) + (id == null ? "" : " " + id);
            }
        }

        public void Delete()
        {
            var space = Eco.Handles.EcoSpace.From(owner.ServiceProvider);
            if (space != null) space.ObjectSpace.Delete(owner);
            else owner.IsDeleted = true;
        }

        public override T GetValue<T>() { return owner is T t ? t : default(T); }

        public bool IsInState(IState state) { return state != null && IsInState(state.Name); }

        public bool IsInState(string stateName)
        {
            IClass c = UmlClass;
            IStructuralFeature f = c?.AllStructuralFeatures.FirstOrDefault(x => x is IAttribute a && a.IsStateAttribute)
                ?? c?.AllStructuralFeatures["State"];
            object v = (f as ModelStructuralFeature)?.GetValue(owner);
            return v != null && string.Equals(v.ToString(), stateName, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj) { return obj is ObjectAdapter a && ReferenceEquals(a.owner, owner); }
        public override int GetHashCode() { return owner.GetHashCode(); }
        public override string ToString() { return DefaultStringRepresentation; }

        private static readonly Dictionary<Type, EcoTypeSystem> fallback = new Dictionary<Type, EcoTypeSystem>();

        private static EcoTypeSystem FallbackTypeSystem(Type t)
        {
            lock (fallback)
            {
                EcoTypeSystem ts;
                if (!fallback.TryGetValue(t, out ts))
                    fallback[t] = ts = EcoTypeSystem.FromTypes(t.Assembly.GetTypes());
                return ts;
            }
        }
    }

    public class PropertiesOf : IProperties
    {
        private readonly ObjectAdapter obj;

        internal PropertiesOf(ObjectAdapter obj) { this.obj = obj; }

        public IProperty this[IStructuralFeature feature] => PropertyElement.For(obj, feature);
        public IProperty this[string name] => this[obj.UmlClass?.AllStructuralFeatures[name]];
        public IProperty this[int index] => this[obj.UmlClass?.AllStructuralFeatures[index]];

        public IEnumerator<IProperty> GetEnumerator()
        {
            var c = obj.UmlClass;
            if (c == null) return Enumerable.Empty<IProperty>().GetEnumerator();
            return c.AllStructuralFeatures.Select(f => PropertyElement.For(obj, f)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>A single link of one object.</summary>
    public class ReferencePropertyElement : ReferenceElementBase, IProperty
    {
        private readonly PropertyElement inner;

        internal ReferencePropertyElement(PropertyElement inner) : base(inner.ServiceProvider) { this.inner = inner; }

        protected override IClass StaticClass => (inner.StructuralFeature as IAssociationEnd)?.OtherEndClass;
        public IStructuralFeature StructuralFeature => inner.StructuralFeature;
        public IObject Owner => inner.Owner;
        public override bool ReadOnly => inner.ReadOnly;
        // a running model's object is handed as its object face (both IObject and IEcoObject)
        public override object AsObject { get => inner.AsObject is DynamicModelObject d ? d.AsIObject() : inner.AsObject; set => inner.AsObject = value; }
    }

    /// <summary>One member of one object (attribute or multi link).</summary>
    public class PropertyElement : ElementBase, IProperty
    {
        private readonly ObjectAdapter obj;

        internal static IProperty For(ObjectAdapter obj, IStructuralFeature feature)
        {
            if (feature == null) return null;
            var p = new PropertyElement(obj, feature);
            if (feature is IAssociationEnd ae && ae.Multiplicity.IsSingle) return new ReferencePropertyElement(p);
            return p;
        }

        internal PropertyElement(ObjectAdapter obj, IStructuralFeature feature) : base(obj.ServiceProvider)
        {
            this.obj = obj;
            StructuralFeature = feature;
        }

        public IStructuralFeature StructuralFeature { get; }
        public IObject Owner => obj;
        public override IClassifier UmlType => StructuralFeature.Type;
        public override bool ReadOnly => StructuralFeature.IsDerived;
        public IClass UmlClass => (StructuralFeature as IAssociationEnd)?.OtherEndClass;

        public override object AsObject
        {
            get => (StructuralFeature as ModelStructuralFeature)?.GetValue(obj.AsObject);
            set
            {
                var f = StructuralFeature as ModelStructuralFeature;
                if (f == null) return;
                object v = Unwrap(value);
                if (StructuralFeature is IAssociationEnd ae && !ae.Multiplicity.IsSingle)
                {
                    IList target = f.GetValue(obj.AsObject) as IList;
                    if (target != null)
                    {
                        target.Clear();
                        if (v is IEnumerable e) foreach (object o in e) target.Add(Unwrap(o));
                    }
                }
                else
                    f.SetValue(obj.AsObject, v);
                Eco.Handles.EcoSpace.From(obj.ServiceProvider)?.ObjectSpace.MarkDirty(obj.AsObject as EcoModelObject);
            }
        }

        public override IObjectList GetAsCollection()
        {
            var l = new ObjectListElement(ServiceProvider, UmlClass);
            object v = AsObject;
            if (v is IEnumerable e && !(v is string)) foreach (object o in e) l.AddObject(o);
            else if (v != null) l.AddObject(v);
            return l;
        }
    }

    /// <summary>A list of objects (an OCL collection result, an extent, a multi link).</summary>
    public class ObjectListElement : ElementBase, IObjectList
    {
        private readonly List<object> items = new List<object>();

        public ObjectListElement(IEcoServiceProvider serviceProvider, IClass umlClass) : base(serviceProvider)
        {
            UmlClass = umlClass;
        }

        public IClass UmlClass { get; }
        public override IClassifier UmlType => UmlCollectionType;
        public ICollectionType UmlCollectionType => TypeSystemOf(ServiceProvider)?.GetCollectionType(UmlClass) ?? new CollectionTypeImpl(UmlClass, null);
        /// <summary>
        /// EnsureObjects does nothing in this stub, because the list only ever holds what was added
        /// to it in memory. In the framework, it fetches the list's objects from persistence in one
        /// go.
        /// </summary>
        public void EnsureObjects() { }
        IEnumerator<IObject> IEnumerable<IObject>.GetEnumerator() { return items.OfType<IObject>().GetEnumerator(); }

        public override object AsObject
        {
            get => items.Select(Unwrap).ToList();
            set
            {
                items.Clear();
                if (Unwrap(value) is IEnumerable e) foreach (object o in e) AddObject(o);
            }
        }

        /// <summary>Adds a model object (as its object face) or a plain value.</summary>
        public void AddObject(object o)
        {
            o = Unwrap(o);
            items.Add(o is EcoModelObject m ? (object)m.AsIObject() : o);
        }

        public IObject this[int index] => items[index] as IObject;
        object IList.this[int index] { get => items[index]; set => items[index] = value is EcoModelObject m ? m.AsIObject() : value; }
        public int Add(IObject obj) { AddObject(obj); return items.Count - 1; }
        public int Add(object value) { AddObject(value); return items.Count - 1; }
        public bool Contains(object value) { return items.Contains(Wrap(value)); }
        public void Clear() { items.Clear(); }
        public int IndexOf(object value) { return items.IndexOf(Wrap(value)); }
        public void Insert(int index, object value) { items.Insert(index, Wrap(value)); }
        public void Remove(object value) { items.Remove(Wrap(value)); }
        public void RemoveAt(int index) { items.RemoveAt(index); }
        public bool IsReadOnly => false;
        public bool IsFixedSize => false;
        // a deleted object leaves the lists that hold it (AccessFromServer deletes from the end until one is left)
        public int Count { get { items.RemoveAll(o => Unwrap(o) is EcoModelObject m && m.IsDeleted); return items.Count; } }
        public object SyncRoot => items;
        public bool IsSynchronized => false;
        public void CopyTo(Array array, int index) { ((ICollection)items).CopyTo(array, index); }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }

        private static object Wrap(object o)
        {
            o = Unwrap(o);
            return o is EcoModelObject m ? (object)m.AsIObject() : o;
        }
    }

    public class ExternalVariable : IExternalVariable
    {
        public ExternalVariable(string name, IElement element) { Name = name; Element = element; }

        public string Name { get; }
        public IElement Element { get; set; }
        public IClassifier StaticUmlType => Element?.UmlType;
    }

    public class VariableList : IModifiableVariableList
    {
        private readonly List<IExternalVariable> items = new List<IExternalVariable>();

        public int Count => items.Count;
        public IExternalVariable this[string name] => items.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
        public IExternalVariable this[int index] => items[index];
        public IElement FindElement(string name) { return this[name]?.Element; }

        public IExternalVariable Add(string name, IElement element)
        {
            Remove(name);
            var v = new ExternalVariable(name, element);
            items.Add(v);
            return v;
        }

        public IExternalVariable AddConstant(string name, object value)
        {
            return Add(name, ElementBase.ElementFor(value, null));
        }

        public void Remove(string name) { items.RemoveAll(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase)); }
        public void Clear() { items.Clear(); }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }
}
