// Stand-in for the modelling framework's EcoSpace services (not available here): the in-memory
// implementations of external ids, variables, persistence, dirty list, state, undo, object
// factory, extents and object locators over one EcoSpace's ObjectSpace.
using System;
using System.Collections.Generic;
using System.Linq;
using Eco.Cache;
using Eco.ObjectRepresentation;
using Eco.Services;
using Eco.UmlRt;
using Eco.UmlRt.Impl;

namespace Eco.Handles
{
    /// <summary>A persistence mapper that can name the stored ids of a class (by class index).</summary>
    public interface IExtentFetcher
    {
        Eco.DataRepresentation.ObjectIdList FetchAllIds(int classId);
    }

    public class ObjectSpaceServices : IExternalIdService, IVariableFactoryService, IPersistenceService,
        IDirtyListService, IStateService, IUndoService, IObjectFactoryService, IExtentService,
        IObjectRepresentationProvider
    {
        private readonly EcoSpace space;

        public ObjectSpaceServices(EcoSpace space)
        {
            this.space = space;
            Ocl = new OclService(space);
            OclPs = new OclPsService(space);
            ActionLanguage = new ActionLanguageService(space);
            Cache = new ObjectSpaceCache(space);
        }

        public OclService Ocl { get; }
        public OclPsService OclPs { get; }
        public ActionLanguageService ActionLanguage { get; }
        public ObjectSpaceCache Cache { get; }
        private ObjectSpace Os => space.ObjectSpace;

        private static EcoModelObject ModelObject(object o)
        {
            if (o is IEcoObject eo && !(o is EcoModelObject)) o = eo.AsIObject()?.AsObject;
            if (o is IElement el) o = el.AsObject;
            return o as EcoModelObject;
        }

        /// <summary>
        /// Saves the given objects of a space: through its PersistenceMapper when set (one
        /// Datablock: ObjectId key = the space's id, ClassId = class index, members in
        /// AllStructuralFeatures order; stored ids handed back replace the space's ids).
        /// </summary>
        public static void Save(EcoSpace space, IEnumerable<EcoModelObject> objects)
        {
            var pm = space.PersistenceMapper;
            var list = objects.Where(o => o != null).Distinct().ToList();
            if (pm != null && list.Count > 0)
            {
                var os = space.ObjectSpace;
                var block = new Eco.DataRepresentation.Datablock(list.Count);
                foreach (var o in list)
                {
                    IClass c = o.AsIObject().UmlClass;
                    if (c == null) continue;
                    var oc = new Eco.DataRepresentation.ObjectContents(IdOf(space, o), c.AllStructuralFeatures.Count);
                    if (o.IsDeleted)
                        oc.ExistenceState = Eco.DataRepresentation.ExistenceState.Deleted;
                    else
                    {
                        oc.ExistenceState = os.IsNew(o) ? Eco.DataRepresentation.ExistenceState.New : Eco.DataRepresentation.ExistenceState.Loaded;
                        for (int i = 0; i < c.AllStructuralFeatures.Count; i++)
                        {
                            var f = c.AllStructuralFeatures[i] as ModelStructuralFeature;
                            if (f == null || f.IsDerived || !f.Persistent) continue;
                            object v = f.GetValue(o);
                            if (f is IAssociationEnd ae)
                            {
                                if (!ae.Multiplicity.IsSingle) continue;
                                var target = v as EcoModelObject;
                                v = new Eco.DataRepresentation.SingleAssociationEnd(target == null ? null : IdOf(space, target));
                            }
                            oc.SetMember(i, v);
                        }
                    }
                    block.Add(oc);
                }
                pm.Update(block, new Eco.Persistence.UpdatePrecondition(), out var translations, out int version, out var syncVersion, out var result);
                if (result != null && !result.Success)
                    throw new InvalidOperationException("UpdateDatabase failed: " + result.Message);
                if (translations != null)
                    os.TranslateIds(translations
                        .Where(t => t.OldId?.Key is int && t.NewId?.Key is int)
                        .Select(t => new KeyValuePair<int, int>((int)t.OldId.Key, (int)t.NewId.Key)));
            }
            if (pm == null) space.ObjectSpace.AssignStoredIds();
            space.ObjectSpace.AcceptChanges();
        }

        private static Eco.DataRepresentation.ObjectId IdOf(EcoSpace space, EcoModelObject o)
        {
            var os = EcoSpace.From(o.ServiceProvider)?.ObjectSpace ?? space.ObjectSpace;
            return new Eco.DataRepresentation.ObjectId(os.IdOf(o), o.AsIObject().UmlClass?.InternalIndex ?? -1);
        }

        /// <summary>
        /// Loads every stored object of the space's classes: the mapper must also be an
        /// IExtentFetcher (it names the stored ids of a class), directly or as the database
        /// mapper inside a PersistenceMapperAdapter. Called when a space is activated and by
        /// Refresh: stored values replace those of objects without local changes, and objects
        /// no longer stored leave the space.
        /// </summary>
        public static void Load(EcoSpace space)
        {
            var fetcher = space.PersistenceMapper as IExtentFetcher
                ?? (space.PersistenceMapper as Eco.Persistence.PersistenceMapperDb.PersistenceMapperAdapter)?.PersistenceMapperDb as IExtentFetcher;
            var ts = space.TypeSystem;
            if (fetcher == null || ts == null) return;
            var ids = new Eco.DataRepresentation.ObjectIdList();
            foreach (IClass c in ts.AllClasses)
                if (!c.IsAbstract) ids.AddRange(fetcher.FetchAllIds(c.InternalIndex) ?? new Eco.DataRepresentation.ObjectIdList());
            var os = space.ObjectSpace;
            var storedKeys = new HashSet<int>(ids.Select(i => i.Key).OfType<int>());
            var localDirty = new HashSet<EcoModelObject>(os.DirtyObjects);
            foreach (var gone in os.Objects.Where(o => !os.IsNew(o) && !storedKeys.Contains(os.IdOf(o))).ToList())
                os.Forget(gone);
            if (ids.Count == 0) return;
            space.PersistenceMapper.Fetch(ids, out var block, null);
            if (block == null) return;
            var made = new Dictionary<Eco.DataRepresentation.ObjectId, EcoModelObject>();
            Func<Eco.DataRepresentation.ObjectId, EcoModelObject> ensure = id =>
            {
                EcoModelObject o;
                if (id == null || !(id.Key is int key)) return null;
                if (made.TryGetValue(id, out o)) return o;
                o = os.ObjectById(key);
                if (o == null)
                {
                    var mc = ts.AllClasses[id.ClassId] as ModelClass;
                    if (mc == null) return null;
                    o = NewUnregistered(space, mc);
                    if (o == null) return null;
                    os.RegisterLoaded(o, key);
                }
                made[id] = o;
                return o;
            };
            foreach (var oc in block) ensure(oc.ObjectId);
            foreach (var oc in block)
            {
                var o = ensure(oc.ObjectId);
                IClass c = o?.AsIObject().UmlClass;
                if (c == null || localDirty.Contains(o)) continue;
                foreach (int i in oc.AssignedMembers())
                {
                    var f = c.AllStructuralFeatures[i] as ModelStructuralFeature;
                    if (f == null || f.IsDerived) continue;
                    object v = oc.GetMember(i);
                    if (f is IAssociationEnd ae)
                    {
                        if (!ae.Multiplicity.IsSingle) continue;
                        var target = ensure((v as Eco.DataRepresentation.SingleAssociationEnd)?.Id);
                        try { f.SetValue(o, target); } catch (Exception) { }
                    }
                    else
                    {
                        try { f.SetValue(o, v); } catch (Exception) { }
                    }
                }
            }
            os.AcceptChanges();
        }

        /// <summary>Makes an object of a class without registering it as new.</summary>
        private static EcoModelObject NewUnregistered(EcoSpace space, ModelClass mc)
        {
            if (mc.IsDynamic) return new DynamicModelObject(null, mc) { ServiceProvider = space };
            var ctor = mc.ObjectType.GetConstructor(new[] { typeof(IEcoServiceProvider) });
            if (ctor == null || mc.ObjectType.IsAbstract) return null;
            try { return (EcoModelObject)ctor.Invoke(new object[] { null }); }
            catch (Exception) { return null; }
        }

        // ---- IExternalIdService ----
        public string IdForObject(IEcoObject obj)
        {
            var m = ModelObject(obj);
            return m == null ? null : EcoSpace.From(m.ServiceProvider)?.ObjectSpace.ExternalIdOf(m) ?? Os.ExternalIdOf(m);
        }

        public IObject ObjectForId(string id) { return Os.ObjectForExternalId(id)?.AsIObject(); }

        // ---- IVariableFactoryService ----
        public IModifiableVariableList CreateVariableList() { return new VariableList(); }

        public IModifiableVariableList CreateVariableList(string name, object value)
        {
            var l = new VariableList();
            l.Add(name, ElementBase.ElementFor(value, space));
            return l;
        }

        /// <summary>
        /// The allowDuplicates argument is ignored in this stub: the list always accepts the same
        /// object more than once. In the framework, passing false gives a list that keeps each
        /// object only once.
        /// </summary>
        public IObjectList CreateUntypedObjectList(bool allowDuplicates) { return new ObjectListElement(space, null); }
        public IObjectReference CreateTypedNullReference(IClass umlClass) { return new NullReferenceElement(umlClass, space); }
        public IElement CreateConstant(object value) { return ElementBase.ElementFor(value, space); }

        public IElement CreateVariable(IClassifier type)
        {
            if (type is IClass c) return new NullReferenceElement(c, space);
            if (type is ICollectionType ct) return new ObjectListElement(space, ct.ElementType as IClass);
            return new ValueElement(null, space, type);
        }

        public IElement CreateVariable(string typeName) { return CreateVariable(space.TypeSystem?.GetClassifierByName(typeName)); }

        // ---- IPersistenceService ----
        public bool SupportsSync => false;
        /// <summary>
        /// The waitForPendingChanges argument is ignored in this stub: the reload always runs at
        /// once through space.Refresh.
        /// </summary>
        public void Refresh(bool waitForPendingChanges) { space.Refresh(); }
        public void UpdateDatabase(IObject obj) { Save(space, new[] { ModelObject(obj) }); }
        public void UpdateDatabaseWithList<T>(IEnumerable<T> objects) where T : IObject
        {
            Save(space, objects.Select(o => ModelObject(o)).Where(o => o != null).ToList());
        }
        /// <summary>
        /// Unload has an empty body in this stub, so the object stays in the space with its current
        /// values. In the framework, unloading drops the object's cached values so they are fetched
        /// again on next access.
        /// </summary>
        public void Unload(IObject obj) { }

        // ---- IDirtyListService ----
        public bool HasDirtyObjects() { return Os.HasDirty; }
        public IList<IObjectInstance> AllDirtyObjects() { return Os.DirtyObjects.Select(o => (IObjectInstance)o.AsIObject()).ToList(); }
        public void Clear() { Os.AcceptChanges(); }

        // ---- IStateService ----
        public bool IsNew(IEcoObject obj) { return Os.IsNew(ModelObject(obj)); }
        public bool IsDeleted(IEcoObject obj) { return obj?.AsIObject() != null && obj.AsIObject().Deleted; }

        // ---- IUndoService ----
        public void StartTransaction() { Os.StartTransaction(); }
        public void CommitTransaction() { Os.CommitTransaction(); }
        public void RollbackTransaction() { Os.RollbackTransaction(); }
        public bool InTransaction => Os.InTransaction;

        // ---- IObjectFactoryService ----
        public IObjectInstance CreateNewObject(IClass umlClass)
        {
            var mc = umlClass as ModelClass ?? space.TypeSystem?.AllClasses.GetItemByName(umlClass?.Name) as ModelClass;
            if (mc == null) return null;
            EcoModelObject o;
            if (mc.IsDynamic)
                o = new DynamicModelObject(space, mc);
            else
            {
                var ctor = mc.ObjectType.GetConstructor(new[] { typeof(IEcoServiceProvider) })
                    ?? mc.ObjectType.GetConstructors().FirstOrDefault(c => c.GetParameters().Length == 1
                        && c.GetParameters()[0].ParameterType.IsAssignableFrom(space.GetType()));
                if (ctor != null)
                    o = (EcoModelObject)ctor.Invoke(new object[] { space });
                else
                {
                    o = (EcoModelObject)Activator.CreateInstance(mc.ObjectType, true);
                    Os.Register(o);
                }
            }
            return (IObjectInstance)o.AsIObject();
        }

        public IObjectInstance CreateNewObject(string className)
        {
            return CreateNewObject(space.TypeSystem?.AllClasses.GetItemByName(className));
        }

        public IObjectInstance CreateNewLinkObject(IEcoObject end1, IEcoObject end2, IAssociation association)
        {
            IClass linkClass = association?.Class;
            if (linkClass == null) return null;
            var link = CreateNewObject(linkClass);
            if (link == null) return null;
            var features = linkClass.AllStructuralFeatures;
            if (features.Count >= 2)
            {
                link.Properties[features[features.Count - 2]].AsObject = ModelObject(end1);
                link.Properties[features[features.Count - 1]].AsObject = ModelObject(end2);
            }
            return link;
        }

        // ---- IExtentService ----
        public IObjectList AllInstances(IClass umlClass)
        {
            var l = new ObjectListElement(space, umlClass);
            foreach (var o in Os.AllInstances(umlClass)) l.AddObject(o);
            return l;
        }

        public EcoList<T> AllInstances<T>() where T : class { return new EcoList<T>(Os.AllInstances<T>()); }

        // ---- IObjectRepresentationProvider ----
        public IObjectInstance IObjectForLocator(Locator locator) { return locator?.Object?.AsIObject() as IObjectInstance; }
        public Locator LocatorForIObject(IObject obj) { return Cache.LocatorFor(ModelObject(obj)); }
    }
}
