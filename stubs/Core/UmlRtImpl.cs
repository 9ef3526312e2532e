// Stand-in for the modelling framework's runtime model implementation (not available here).
// A type system is built either by reflection over the model's C# classes (classes deriving from
// EcoModelObject: properties of a model-class type are single links, IEcoList<T>/IList<T> of a
// model class are multi links, everything else is an attribute), or by hand (AddClass,
// AddAttribute, AddAssociationEnd) for models read from a model file, whose objects are
// DynamicModelObject instances holding their values by feature name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Eco.ObjectRepresentation;

namespace Eco.UmlRt.Impl
{
    public class TaggedValues : ITaggedValues
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string ValueForTag(string tag)
        {
            string v;
            return tag != null && values.TryGetValue(tag, out v) ? v : null;
        }

        public string ValueForTag(string tag, string defaultValue) { return ValueForTag(tag) ?? defaultValue; }

        public void Set(string tag, string value) { values[tag] = value; }

        public IEnumerator GetEnumerator() { return values.GetEnumerator(); }
    }

    public abstract class ModelElementBase : IModelElement
    {
        protected ModelElementBase(string name) { Name = name; }

        public string Name { get; protected set; }
        public virtual string ModeledName => Name;
        public ITaggedValues TaggedValues { get; } = new TaggedValues();
        public override string ToString() { return Name; }
    }

    /// <summary>A state of a state machine; generated model code declares its state constants with it.</summary>
    public class ModelState : ModelElementBase, IState
    {
        public ModelState(string name) : base(name) { }
    }

    /// <summary>A data type (attribute type) or other non-class classifier.</summary>
    public class DataTypeClassifier : ModelElementBase, IClassifier, IEnumerationType
    {
        public DataTypeClassifier(string name, Type objectType, ClassifierType classifierType, IEcoTypeSystem typeSystem)
            : base(name)
        {
            ObjectType = objectType;
            ClassifierType = classifierType;
            EcoTypeSystem = typeSystem;
            Type u = objectType == null ? null : Nullable.GetUnderlyingType(objectType) ?? objectType;
            var literals = new List<EnumerationLiteral>();
            if (u != null && u.IsEnum)
                foreach (object v in Enum.GetValues(u)) literals.Add(new EnumerationLiteral(v.ToString(), v));
            Literals = literals;
        }

        public ClassifierType ClassifierType { get; }
        public Type ObjectType { get; }
        public IEcoTypeSystem EcoTypeSystem { get; }
        public IList Literals { get; }
        public IEnumerable<IFeature> Features => Enumerable.Empty<IFeature>();

        public bool ConformsTo(IClassifier other)
        {
            if (other == null) return false;
            if (ReferenceEquals(other, this)) return true;
            return ObjectType != null && other.ObjectType != null && other.ObjectType.IsAssignableFrom(ObjectType);
        }
    }

    public class CollectionTypeImpl : ModelElementBase, ICollectionType
    {
        public CollectionTypeImpl(IClassifier elementType, IEcoTypeSystem typeSystem)
            : base("Collection(" + (elementType == null ? "" : elementType.Name) + ")")
        {
            ElementType = elementType;
            EcoTypeSystem = typeSystem;
        }

        public IClassifier ElementType { get; }
        public ClassifierType ClassifierType => ClassifierType.Collection;
        public Type ObjectType => typeof(IList);
        public IEcoTypeSystem EcoTypeSystem { get; }
        public IEnumerable<IFeature> Features => Enumerable.Empty<IFeature>();

        public bool ConformsTo(IClassifier other)
        {
            ICollectionType c = other as ICollectionType;
            return c != null && (c.ElementType == null || ElementType == null || ElementType.ConformsTo(c.ElementType));
        }
    }

    public class FeatureCollection : IStructuralFeatureCollection
    {
        private readonly List<IStructuralFeature> items;

        public FeatureCollection(IEnumerable<IStructuralFeature> items) { this.items = items.ToList(); }

        public int Count => items.Count;
        public IStructuralFeature this[int index] => index >= 0 && index < items.Count ? items[index] : null;
        public IStructuralFeature this[string name] => GetItemByName(name);

        public IStructuralFeature GetItemByName(string name)
        {
            return items.FirstOrDefault(f => f.Name == name)
                ?? items.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerator<IStructuralFeature> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
    }

    public class ClassCollection : IClassCollection
    {
        private readonly List<IClass> items;

        public ClassCollection(List<IClass> items) { this.items = items; }

        public int Count => items.Count;
        public IClass this[int index] => index >= 0 && index < items.Count ? items[index] : null;
        public IClass this[string name] => GetItemByName(name);

        public IClass GetItemByName(string name)
        {
            return items.FirstOrDefault(c => c.Name == name)
                ?? items.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerator<IClass> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
    }

    public class ModelClass : ModelElementBase, IClass
    {
        internal readonly List<ModelStructuralFeature> OwnFeatures = new List<ModelStructuralFeature>();
        internal readonly List<ModelClass> SubClassList = new List<ModelClass>();
        private FeatureCollection allFeatures;

        public ModelClass(string name, ModelClass superClass, Type objectType, EcoTypeSystem typeSystem, int index)
            : base(name)
        {
            SuperClass = superClass;
            ObjectType = objectType;
            TypeSystem = typeSystem;
            InternalIndex = index;
            superClass?.SubClassList.Add(this);
        }

        public EcoTypeSystem TypeSystem { get; }
        public ClassifierType ClassifierType => ClassifierType.Class;
        public Type ObjectType { get; internal set; }
        public IEcoTypeSystem EcoTypeSystem => TypeSystem;
        IClass IClass.SuperClass => SuperClass;
        public ModelClass SuperClass { get; }
        public bool IsAbstract { get; set; }
        public int InternalIndex { get; }
        public IAssociation Association { get; set; }
        public IList<IClass> SubTypes => SubClassList.Cast<IClass>().ToList();
        public bool IsImplicit => false;
        public bool Persistent { get; set; } = true;
        public bool IsAssociationClass => Association != null;
        public IEnumerable<IFeature> Features => AllStructuralFeatures.Cast<IFeature>();
        /// <summary>True when the objects of this class are DynamicModelObject instances.</summary>
        public bool IsDynamic => ObjectType == null || ObjectType == typeof(DynamicModelObject);

        public IStructuralFeatureCollection StructuralFeatures => new FeatureCollection(OwnFeatures);

        public IStructuralFeatureCollection AllStructuralFeatures
        {
            get
            {
                if (allFeatures == null)
                {
                    var list = new List<IStructuralFeature>();
                    var chain = new List<ModelClass>();
                    for (ModelClass c = this; c != null; c = c.SuperClass) chain.Insert(0, c);
                    foreach (var c in chain) list.AddRange(c.OwnFeatures);
                    allFeatures = new FeatureCollection(list);
                }
                return allFeatures;
            }
        }

        internal void ResetFeatures()
        {
            allFeatures = null;
            foreach (var s in SubClassList) s.ResetFeatures();
        }

        public bool ConformsTo(IClassifier other)
        {
            for (IClass c = this; c != null; c = c.SuperClass)
                if (ReferenceEquals(c, other)) return true;
            return false;
        }

        public ModelAttribute AddAttribute(string name, Type valueType)
        {
            var a = new ModelAttribute(name, this, TypeSystem.DataTypeFor(valueType), null);
            OwnFeatures.Add(a);
            ResetFeatures();
            return a;
        }

        public ModelAssociationEnd AddAssociationEnd(string name, ModelClass otherEndClass, bool isSingle)
        {
            var e = new ModelAssociationEnd(name, this, otherEndClass, isSingle, null);
            OwnFeatures.Add(e);
            ResetFeatures();
            return e;
        }
    }

    /// <summary>
    /// Base of attributes and association ends. Values are read and written through the C#
    /// property when there is one, otherwise through the slots of a DynamicModelObject.
    /// </summary>
    public abstract class ModelStructuralFeature : ModelElementBase, IStructuralFeature
    {
        protected ModelStructuralFeature(string name, ModelClass owner, PropertyInfo property) : base(name)
        {
            OwnerClass = owner;
            Property = property;
            Persistent = true;
        }

        public ModelClass OwnerClass { get; }
        public IClassifier Owner => OwnerClass;
        public PropertyInfo Property { get; }
        public abstract IClassifier Type { get; }
        public IClassifier Type_ => Type;
        public bool IsDerived { get; set; }
        public bool Persistent { get; set; }

        public int FeatureIndex
        {
            get
            {
                var all = OwnerClass.AllStructuralFeatures;
                for (int i = 0; i < all.Count; i++)
                    if (ReferenceEquals(all[i], this)) return i;
                return -1;
            }
        }

        public virtual object GetValue(object obj)
        {
            if (obj == null) return null;
            if (Property != null && Property.DeclaringType.IsInstanceOfType(obj))
                return Property.CanRead ? Property.GetValue(obj, null) : null;
            DynamicModelObject d = obj as DynamicModelObject;
            return d?.GetSlot(Name);
        }

        public virtual void SetValue(object obj, object value)
        {
            if (obj == null) return;
            if (Property != null && Property.DeclaringType.IsInstanceOfType(obj))
            {
                if (Property.CanWrite)
                    Property.SetValue(obj, ConvertTo(value, Property.PropertyType), null);
                else
                    BackingField(Property)?.SetValue(obj, ConvertTo(value, Property.PropertyType));
                return;
            }
            DynamicModelObject d = obj as DynamicModelObject;
            d?.SetSlot(Name, value);
        }

        /// <summary>The compiler's field behind a get-only auto-property, or null (a computed property).</summary>
        internal static FieldInfo BackingField(PropertyInfo p)
        {
            return p.DeclaringType.GetField("<" + p.Name + ">k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
        }

        /// <summary>Derived: no setter and no auto-property field behind it.</summary>
        internal static bool IsComputed(PropertyInfo p)
        {
            return !p.CanWrite && BackingField(p) == null;
        }

        internal static object ConvertTo(object value, Type target)
        {
            if (value == null)
                return target.IsValueType && Nullable.GetUnderlyingType(target) == null ? Activator.CreateInstance(target) : null;
            if (target.IsInstanceOfType(value)) return value;
            Type t = Nullable.GetUnderlyingType(target) ?? target;
            if (t.IsEnum) return value is string s ? Enum.Parse(t, s) : Enum.ToObject(t, value);
            if (value is IConvertible) return Convert.ChangeType(value, t);
            return value;
        }
    }

    public class ModelAttribute : ModelStructuralFeature, IAttribute
    {
        private readonly IClassifier type;

        public ModelAttribute(string name, ModelClass owner, IClassifier type, PropertyInfo property)
            : base(name, owner, property)
        {
            this.type = type;
        }

        public override IClassifier Type => type;
        public SaveAction SaveAction { get; set; }
        public bool IsStateAttribute { get; set; }
        public bool IsDelayedFetch { get; set; }
        public bool AllowNull { get; set; } = true;

        // An object of a model file's class reads an unset value type that may not be null as its
        // default (0, false, DateTime.MinValue) and stores values as the attribute's type.
        public override object GetValue(object obj)
        {
            object v = base.GetValue(obj);
            return v == null && obj is DynamicModelObject && type.ObjectType != null ? ConvertTo(null, type.ObjectType) : v;
        }

        public override void SetValue(object obj, object value)
        {
            base.SetValue(obj, obj is DynamicModelObject && type.ObjectType != null ? ConvertTo(value, type.ObjectType) : value);
        }
    }

    public class Multiplicity : IMultiplicity
    {
        public Multiplicity(int lower, int upper) { Lower = lower; Upper = upper; }

        public int Lower { get; }
        /// <summary>-1 means unbounded.</summary>
        public int Upper { get; }
        public bool IsSingle => Upper == 1;
    }

    public class ModelAssociationEnd : ModelStructuralFeature, IAssociationEnd
    {
        private IClassifier collectionType;

        public ModelAssociationEnd(string name, ModelClass owner, ModelClass otherEndClass, bool isSingle, PropertyInfo property)
            : base(name, owner, property)
        {
            OtherEnd = otherEndClass;
            Multiplicity = new Multiplicity(0, isSingle ? 1 : -1);
            IsStoredInObject = isSingle;
            IsNavigable = true;
        }

        public ModelClass OtherEnd { get; }
        public IClass OtherEndClass => OtherEnd;
        public IMultiplicity Multiplicity { get; }
        public bool IsStoredInObject { get; set; }
        public bool IsNavigable { get; set; }
        public AssociationEndKind AssociationEndKind { get; set; }
        public IAssociationEnd OppositeEnd { get; set; }
        public IAssociation Association { get; set; }

        public override IClassifier Type
        {
            get
            {
                if (Multiplicity.IsSingle) return OtherEnd;
                return collectionType ?? (collectionType = new CollectionTypeImpl(OtherEnd, OwnerClass.TypeSystem));
            }
        }

        public override object GetValue(object obj)
        {
            object v = base.GetValue(obj);
            if (v == null && !Multiplicity.IsSingle && obj is DynamicModelObject d)
            {
                v = new EcoList<EcoModelObject>();
                d.SetSlot(Name, v);
            }
            return v;
        }

        // A model file's object set on a single end leaves its old owner's many end and joins the new one's.
        public override void SetValue(object obj, object value)
        {
            object old = GetValue(obj);
            base.SetValue(obj, value);
            if (!(obj is DynamicModelObject) || !Multiplicity.IsSingle || !(OppositeEnd is ModelAssociationEnd opposite)
                || opposite.Multiplicity.IsSingle || ReferenceEquals(old, value)) return;
            (opposite.GetValue(old) as IList)?.Remove(obj);
            if (opposite.GetValue(value) is IList list && !list.Contains(obj)) list.Add(obj);
        }
    }

    public class ModelAssociation : ModelElementBase, IAssociation
    {
        public ModelAssociation(string name, IAssociationEnd end1, IAssociationEnd end2, IClass linkClass) : base(name)
        {
            AssociationEnds = new List<IAssociationEnd> { end1, end2 };
            Class = linkClass;
        }

        public IAssociationEnd this[int index] => index >= 0 && index < AssociationEnds.Count ? AssociationEnds[index] : null;
        public IList<IAssociationEnd> AssociationEnds { get; }
        public IClass Class { get; }
    }

    /// <summary>The type system of one model.</summary>
    public class EcoTypeSystem : IEcoTypeSystem
    {
        private readonly List<IClass> classes = new List<IClass>();
        private readonly Dictionary<Type, IClassifier> dataTypes = new Dictionary<Type, IClassifier>();
        private readonly Dictionary<IClassifier, ICollectionType> collectionTypes = new Dictionary<IClassifier, ICollectionType>();

        public EcoTypeSystem()
        {
            AllClasses = new ClassCollection(classes);
        }

        /// <summary>Builds the type system from the model's C# classes.</summary>
        public static EcoTypeSystem FromTypes(IEnumerable<Type> modelTypes)
        {
            var ts = new EcoTypeSystem();
            var types = modelTypes.Where(t => typeof(EcoModelObject).IsAssignableFrom(t) && t != typeof(EcoModelObject) && t != typeof(DynamicModelObject))
                .Distinct().ToList();
            foreach (var t in types) ts.EnsureClass(t, types);
            foreach (ModelClass c in ts.classes.ToList()) ts.ReflectFeatures(c);
            return ts;
        }

        public IClassCollection AllClasses { get; }

        public ModelClass AddClass(string name, ModelClass superClass)
        {
            var c = new ModelClass(name, superClass, typeof(DynamicModelObject), this, classes.Count);
            classes.Add(c);
            return c;
        }

        public IClassifier GetClassifierByName(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            IClassifier c = AllClasses.GetItemByName(name);
            if (c != null) return c;
            c = dataTypes.Values.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
            if (c != null) return c;
            Type t = Type.GetType("System." + name, false, true);
            return t != null ? DataTypeFor(t) : null;
        }

        public IClassifier GetClassifierByType(Type type)
        {
            if (type == null) return null;
            for (Type t = type; t != null; t = t.BaseType)
            {
                var c = classes.FirstOrDefault(x => x.ObjectType == t && t != typeof(DynamicModelObject));
                if (c != null) return c;
            }
            if (typeof(EcoModelObject).IsAssignableFrom(type)) return null;
            return DataTypeFor(type);
        }

        public ICollectionType GetCollectionType(IClassifier elementType)
        {
            ICollectionType c;
            if (elementType == null) return new CollectionTypeImpl(null, this);
            if (!collectionTypes.TryGetValue(elementType, out c))
                collectionTypes[elementType] = c = new CollectionTypeImpl(elementType, this);
            return c;
        }

        /// <summary>The class of a model object (its C# class, or the class of a dynamic object).</summary>
        public ModelClass ClassOf(object obj)
        {
            if (obj is DynamicModelObject d) return d.ModelClass;
            return obj == null ? null : GetClassifierByType(obj.GetType()) as ModelClass;
        }

        public IClassifier DataTypeFor(Type type)
        {
            if (type == null) type = typeof(object);
            IClassifier c;
            if (!dataTypes.TryGetValue(type, out c))
            {
                Type u = Nullable.GetUnderlyingType(type) ?? type;
                ClassifierType kind = u.IsEnum ? ClassifierType.Enumeration
                    : (u.IsPrimitive || u == typeof(string) || u == typeof(decimal) || u == typeof(DateTime)) ? ClassifierType.Primitive
                    : ClassifierType.DataType;
                dataTypes[type] = c = new DataTypeClassifier(u.Name, type, kind, this);
            }
            return c;
        }

        public int CheckSum
        {
            get
            {
                using (var md5 = MD5.Create())
                {
                    byte[] h = md5.ComputeHash(Encoding.UTF8.GetBytes(GetCheckSumData()));
                    return BitConverter.ToInt32(h, 0);
                }
            }
        }

        /// <summary>The text the checksum is computed from: classes and their features.</summary>
        public string GetCheckSumData()
        {
            var sb = new StringBuilder();
            foreach (IClass c in classes)
            {
                sb.Append(c.Name);
                if (c.SuperClass != null) sb.Append(':').Append(c.SuperClass.Name);
                sb.Append('{');
                foreach (IStructuralFeature f in c.StructuralFeatures)
                    sb.Append(f.Name).Append(':').Append(f.Type == null ? "" : f.Type.Name).Append(';');
                sb.Append('}');
            }
            return sb.ToString();
        }

        private ModelClass EnsureClass(Type t, List<Type> types)
        {
            var existing = classes.OfType<ModelClass>().FirstOrDefault(c => c.ObjectType == t);
            if (existing != null) return existing;
            ModelClass super = null;
            if (t.BaseType != null && types.Contains(t.BaseType)) super = EnsureClass(t.BaseType, types);
            var mc = new ModelClass(t.Name, super, t, this, classes.Count) { IsAbstract = t.IsAbstract };
            classes.Add(mc);
            return mc;
        }

        private void ReflectFeatures(ModelClass c)
        {
            foreach (PropertyInfo p in c.ObjectType.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                if (p.GetIndexParameters().Length > 0 || !p.CanRead) continue;
                if (typeof(Eco.Services.IEcoServiceProvider).IsAssignableFrom(p.PropertyType)) continue;
                Type pt = p.PropertyType;
                ModelClass single = GetClassifierByType(pt) as ModelClass;
                if (single != null)
                {
                    c.OwnFeatures.Add(new ModelAssociationEnd(p.Name, c, single, true, p) { IsDerived = ModelStructuralFeature.IsComputed(p) });
                    continue;
                }
                Type elem = ListElementType(pt);
                ModelClass multi = elem == null ? null : GetClassifierByType(elem) as ModelClass;
                if (multi != null)
                {
                    c.OwnFeatures.Add(new ModelAssociationEnd(p.Name, c, multi, false, p) { IsDerived = ModelStructuralFeature.IsComputed(p) });
                    continue;
                }
                bool computed = ModelStructuralFeature.IsComputed(p);
                c.OwnFeatures.Add(new ModelAttribute(p.Name, c, DataTypeFor(pt), p) { IsDerived = computed, Persistent = !computed });
            }
            c.ResetFeatures();
        }

        private static Type ListElementType(Type t)
        {
            if (t == typeof(string)) return null;
            foreach (Type i in new[] { t }.Concat(t.GetInterfaces()))
                if (i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IList<>))
                    return i.GetGenericArguments()[0];
            return null;
        }
    }
}
