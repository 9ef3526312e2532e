// Stand-in for the modelling framework's object cache (not available here): locators (the
// handle of one object in a space's cache), the cache interface the import code writes through,
// and its implementation over the in-memory ObjectSpace (ObjectId keys are the space's own ids,
// ClassId the class's index in the type system).
using System;
using System.Collections.Generic;
using System.Linq;
using Eco.DataRepresentation;
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.UmlRt;
using Eco.UmlRt.Impl;

namespace Eco.Cache
{
    public class Locator
    {
        public Locator(EcoModelObject obj, ObjectId id)
        {
            Object = obj;
            Id = id;
        }

        public EcoModelObject Object { get; internal set; }
        public ObjectId Id { get; internal set; }
        public ExistenceState ExistenceState { get; set; } = ExistenceState.Loaded;
    }

    public interface ICache
    {
        Locator GetEnsuredLocatorById(ObjectId id);
        Locator GetLocatorById(ObjectId id);
        ObjectId GetIdByLocator(Locator locator);
        void SetExistenceState(Locator locator, ExistenceState state);
        void SetCurrentValue(Locator locator, IStructuralFeature feature, object value);
        void SetCurrentAndFetchedValue(Locator locator, IStructuralFeature feature, object value);
        void SetCurrentAndFetchedOrderNo(Locator locator, IStructuralFeature feature, int orderNo);
        void SetMemberPersistenceState(Locator locator, IStructuralFeature feature, PersistenceState state);
    }

    /// <summary>A cache that hands on to another one.</summary>
    public abstract class ChainedCacheBase
    {
        public ICache NextCache { get; set; }
    }

    public class ObjectSpaceCache : ICache
    {
        private readonly EcoSpace space;
        private readonly Dictionary<EcoModelObject, Locator> locators = new Dictionary<EcoModelObject, Locator>();

        public ObjectSpaceCache(EcoSpace space) { this.space = space; }

        public Locator LocatorFor(EcoModelObject obj)
        {
            if (obj == null) return null;
            lock (locators)
            {
                Locator l;
                int key = (EcoSpace.From(obj.ServiceProvider) ?? space).ObjectSpace.IdOf(obj);
                if (!locators.TryGetValue(obj, out l))
                {
                    IClass c = obj.AsIObject().UmlClass;
                    locators[obj] = l = new Locator(obj, new ObjectId(key, c?.InternalIndex ?? -1));
                }
                else if (!(l.Id.Key is int k) || k != key)
                    l.Id = new ObjectId(key, l.Id.ClassId);   // the id changed when the object was saved
                return l;
            }
        }

        public Locator GetLocatorById(ObjectId id)
        {
            if (id == null) return null;
            var obj = id.Key is int k ? space.ObjectSpace.ObjectById(k) : null;
            return obj == null ? null : LocatorFor(obj);
        }

        public Locator GetEnsuredLocatorById(ObjectId id)
        {
            var l = GetLocatorById(id);
            if (l != null || id == null) return l;
            IClass cls = space.TypeSystem?.AllClasses[id.ClassId];
            IObjectInstance created = cls == null ? null : space.ObjectFactory.CreateNewObject(cls);
            var obj = created?.AsObject as EcoModelObject;
            if (obj == null) return new Locator(null, id);
            if (id.Key is int key) space.ObjectSpace.RegisterLoaded(obj, key);
            lock (locators) locators[obj] = l = new Locator(obj, id);
            return l;
        }

        public ObjectId GetIdByLocator(Locator locator) { return locator?.Id; }
        public void SetExistenceState(Locator locator, ExistenceState state) { if (locator != null) locator.ExistenceState = state; }

        public void SetCurrentValue(Locator locator, IStructuralFeature feature, object value)
        {
            if (locator?.Object == null) return;
            if (value is Locator vl) value = vl.Object;
            locator.Object.AsIObject().Properties[feature].AsObject = value;
        }

        public void SetCurrentAndFetchedValue(Locator locator, IStructuralFeature feature, object value)
        {
            if (locator?.Object == null) return;
            if (value is Locator vl) value = vl.Object;
            (feature as ModelStructuralFeature)?.SetValue(locator.Object, value);
        }

        /// <summary>
        /// Both this method and the next have empty bodies, so this stub drops the order number and
        /// the member persistence state it is given; the framework's cache records them for the
        /// locator's member.
        /// </summary>
        public void SetCurrentAndFetchedOrderNo(Locator locator, IStructuralFeature feature, int orderNo) { }
        public void SetMemberPersistenceState(Locator locator, IStructuralFeature feature, PersistenceState state) { }
    }
}
