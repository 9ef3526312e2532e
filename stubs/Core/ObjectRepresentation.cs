// Stand-in for the modelling framework's object representation (not available here):
// elements, objects, properties, object lists, variables and the plain base class of model classes.
// Model classes are plain C# classes deriving from EcoModelObject; attributes are ordinary
// properties, multi links are IEcoList<T>. The stand-in reads and writes members by reflection
// (see Eco.UmlRt.Impl); objects of models read from a model file are DynamicModelObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Eco.Services;
using Eco.UmlRt;

namespace Eco.ObjectRepresentation
{
    public interface IEcoObject
    {
        IObject AsIObject();
    }

    /// <summary>A value, object, list or property as seen through the framework.</summary>
    public interface IElement : IEcoServiceProvider
    {
        object AsObject { get; set; }
        /// <summary>Same as AsObject.</summary>
        object Value { get; }
        IClassifier UmlType { get; }
        bool ReadOnly { get; }
        bool Mutable { get; }
        IEcoServiceProvider ServiceProvider { get; }
        T GetValue<T>();
        IList<T> GetAsIList<T>();
        IObjectList GetAsCollection();
        void Assign(IElement source);
    }

    public interface IElementProvider
    {
        IElement Element { get; }
    }

    public interface IObjectContainer
    {
        IClass UmlClass { get; }
        IObjectInstance ObjectInstance { get; }
    }

    public interface IProperty : IElement
    {
        IStructuralFeature StructuralFeature { get; }
        IObject Owner { get; }
    }

    /// <summary>A single link or typed reference; as an IObject it stands for the object it points at.</summary>
    public interface IObjectReference : IObject
    {
    }

    public interface IProperties : IEnumerable<IProperty>
    {
        IProperty this[IStructuralFeature feature] { get; }
        IProperty this[string name] { get; }
        IProperty this[int index] { get; }
    }

    public interface IFeatured
    {
        IProperties Properties { get; }
    }

    public interface IObjectStateMachine
    {
        bool IsInState(IState state);
        bool IsInState(string stateName);
    }

    public interface IObject : IElement, IEcoObject, IObjectContainer, IFeatured
    {
        bool Deleted { get; }
        bool IsNullInstance { get; }
        string DefaultStringRepresentation { get; }
        IObjectStateMachine StateMachine { get; }
        void Delete();
    }

    public interface IObjectInstance : IObject
    {
    }

    public interface IElementCollection : IElement, IList
    {
        ICollectionType UmlCollectionType { get; }
    }

    public interface IObjectList : IElementCollection, IEnumerable<IObject>
    {
        IClass UmlClass { get; }
        new IObject this[int index] { get; }
        int Add(IObject obj);
        /// <summary>Makes sure every object of the list is loaded (all are, in memory).</summary>
        void EnsureObjects();
    }

    public interface IEcoList<T> : IList<T>
    {
    }

    /// <summary>List for multi links of model classes.</summary>
    public class EcoList<T> : List<T>, IEcoList<T>
    {
        public EcoList() { }
        public EcoList(IEnumerable<T> items) : base(items) { }

        /// <summary>A sorted copy, ordered by the given comparison.</summary>
        public EcoList<T> OrderBy(Comparison<T> comparison)
        {
            var r = new EcoList<T>(this);
            r.Sort(comparison);
            return r;
        }
    }

    public interface IExternalVariable
    {
        string Name { get; }
        IElement Element { get; set; }
        IClassifier StaticUmlType { get; }
    }

    public interface IExternalVariableList : IEnumerable
    {
        int Count { get; }
        IExternalVariable this[string name] { get; }
        IExternalVariable this[int index] { get; }
        IElement FindElement(string name);
    }

    public interface IModifiableVariableList : IExternalVariableList
    {
        IExternalVariable Add(string name, IElement element);
        IExternalVariable AddConstant(string name, object value);
        void Remove(string name);
        void Clear();
    }

    public interface IObjectRepresentationProvider
    {
        IObjectInstance IObjectForLocator(Eco.Cache.Locator locator);
        Eco.Cache.Locator LocatorForIObject(IObject obj);
    }

    /// <summary>
    /// Plain base class of model classes. The constructor registers the new object in the
    /// object space of the given provider.
    /// </summary>
    public abstract class EcoModelObject : IEcoObject
    {
        private ObjectAdapter adapter;

        protected EcoModelObject(IEcoServiceProvider serviceProvider)
        {
            ServiceProvider = serviceProvider;
            Eco.Handles.EcoSpace.From(serviceProvider)?.ObjectSpace.Register(this);
        }

        protected EcoModelObject() { }

        public IEcoServiceProvider ServiceProvider { get; internal set; }

        public IObject AsIObject() { return adapter ?? (adapter = new ObjectAdapter(this)); }

        internal bool IsDeleted { get; set; }

        public override string ToString()
        {
            return AsIObject().UmlClass?.Name ?? GetType().Name;
        }
    }

    /// <summary>Object of a class read from a model file: values are held by feature name.</summary>
    public class DynamicModelObject : EcoModelObject
    {
        private readonly Dictionary<string, object> slots = new Dictionary<string, object>();

        public DynamicModelObject(IEcoServiceProvider serviceProvider, Eco.UmlRt.Impl.ModelClass modelClass)
            : base()
        {
            ModelClass = modelClass;
            ServiceProvider = serviceProvider;
            Eco.Handles.EcoSpace.From(serviceProvider)?.ObjectSpace.Register(this);
        }

        public Eco.UmlRt.Impl.ModelClass ModelClass { get; }

        public object GetSlot(string name)
        {
            object v;
            return slots.TryGetValue(name, out v) ? v : null;
        }

        public void SetSlot(string name, object value) { slots[name] = value; }
    }
}
