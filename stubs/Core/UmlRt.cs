// Stand-in for the modelling framework's runtime model (type system) interfaces (not available
// here): classifiers, classes, attributes, association ends and the type system of an EcoSpace.
// The implementations live in UmlRtImpl.cs.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Eco.UmlRt
{
    public enum ClassifierType
    {
        Class,
        DataType,
        Primitive,
        Enumeration,
        Enum = Enumeration,
        PersistentEnum,
        StringDomain,
        Collection,
        Tuple,
        Type
    }

    public enum SaveAction
    {
        None,
        Freeze,
        DBAssign
    }

    public enum AssociationEndKind
    {
        Normal,
        ToLinkObject,
        LinkObjectToEnd,
        LinkObject = LinkObjectToEnd
    }

    public interface ITaggedValues : IEnumerable
    {
        string ValueForTag(string tag);
        string ValueForTag(string tag, string defaultValue);
    }

    public interface IModelElement
    {
        string Name { get; }
        string ModeledName { get; }
        ITaggedValues TaggedValues { get; }
    }

    public interface IClassifier : IModelElement
    {
        ClassifierType ClassifierType { get; }
        /// <summary>The C# type objects or values of this classifier have.</summary>
        Type ObjectType { get; }
        IEcoTypeSystem EcoTypeSystem { get; }
        /// <summary>Attributes and association ends (all of them, inherited first, for a class).</summary>
        IEnumerable<IFeature> Features { get; }
        bool ConformsTo(IClassifier other);
    }

    public interface IFeature : IModelElement
    {
        IClassifier Owner { get; }
    }

    public interface IStructuralFeatureCollection : IEnumerable<IStructuralFeature>
    {
        int Count { get; }
        IStructuralFeature this[int index] { get; }
        IStructuralFeature this[string name] { get; }
        IStructuralFeature GetItemByName(string name);
    }

    public interface IClassCollection : IEnumerable<IClass>
    {
        int Count { get; }
        IClass this[int index] { get; }
        IClass this[string name] { get; }
        IClass GetItemByName(string name);
    }

    public interface IClass : IClassifier
    {
        IClass SuperClass { get; }
        bool IsAbstract { get; }
        int InternalIndex { get; }
        IStructuralFeatureCollection AllStructuralFeatures { get; }
        IStructuralFeatureCollection StructuralFeatures { get; }
        /// <summary>The association this class is the link class of, or null.</summary>
        IAssociation Association { get; }
        /// <summary>The direct subclasses.</summary>
        IList<IClass> SubTypes { get; }
        /// <summary>True for classes the framework adds itself (none in this stand-in).</summary>
        bool IsImplicit { get; }
        bool Persistent { get; }
        bool IsAssociationClass { get; }
    }

    public interface IStructuralFeature : IFeature
    {
        IClassifier Type { get; }
        /// <summary>Same as Type.</summary>
        IClassifier Type_ { get; }
        bool IsDerived { get; }
        bool Persistent { get; }
        int FeatureIndex { get; }
    }

    public interface IAttribute : IStructuralFeature
    {
        SaveAction SaveAction { get; }
        bool IsStateAttribute { get; }
        bool IsDelayedFetch { get; }
        bool AllowNull { get; }
    }

    public interface IMultiplicity
    {
        int Lower { get; }
        int Upper { get; }
        bool IsSingle { get; }
    }

    public interface IAssociationEnd : IStructuralFeature
    {
        bool IsStoredInObject { get; }
        bool IsNavigable { get; }
        AssociationEndKind AssociationEndKind { get; }
        IMultiplicity Multiplicity { get; }
        IClass OtherEndClass { get; }
        IAssociationEnd OppositeEnd { get; }
        IAssociation Association { get; }
    }

    public interface IAssociation : IModelElement
    {
        IAssociationEnd this[int index] { get; }
        IList<IAssociationEnd> AssociationEnds { get; }
        IClass Class { get; }
    }

    public interface IEnumerationType : IClassifier
    {
        /// <summary>The literals, as EnumerationLiteral.</summary>
        IList Literals { get; }
    }

    public class EnumerationLiteral
    {
        public EnumerationLiteral(string name, object enumValue)
        {
            Name = name;
            EnumValue = enumValue;
        }

        public string Name { get; }
        public object EnumValue { get; }
        public override string ToString() { return Name; }
    }

    public interface ICollectionType : IClassifier
    {
        IClassifier ElementType { get; }
    }

    /// <summary>A state of a class's state machine.</summary>
    public interface IState : IModelElement
    {
    }

    public interface IEcoTypeSystem
    {
        IClassCollection AllClasses { get; }
        IClassifier GetClassifierByName(string name);
        IClassifier GetClassifierByType(Type type);
        ICollectionType GetCollectionType(IClassifier elementType);
        /// <summary>A hash of the model's classes and features.</summary>
        int CheckSum { get; }
    }
}
