// Stand-in for the modelling framework's EcoSpace (not available here): a service provider
// holding an in-memory object space of model objects (create, delete, allInstances, dirty list,
// undo transactions, external ids "Class!key") and the type system of its model.
// The type system of an EcoSpace type is built by reflection over the model classes (override
// GetModelTypes, or register one with RegisterTypeSystemForType for models that are not C# code).
using System;
using System.Collections.Generic;
using System.Linq;
using Eco.ObjectRepresentation;
using Eco.Services;
using Eco.UmlRt;
using Eco.UmlRt.Impl;

namespace Eco.Handles
{
    /// <summary>The objects of one EcoSpace, with ids, a dirty list and undo snapshots.</summary>
    public class ObjectSpace
    {
        private readonly object sync = new object();
        private readonly List<EcoModelObject> objects = new List<EcoModelObject>();
        private readonly Dictionary<EcoModelObject, int> ids = new Dictionary<EcoModelObject, int>();
        private readonly HashSet<EcoModelObject> dirty = new HashSet<EcoModelObject>();
        private readonly HashSet<EcoModelObject> isNew = new HashSet<EcoModelObject>();
        private readonly List<EcoModelObject> deleted = new List<EcoModelObject>();
        private readonly Dictionary<EcoModelObject, object[]> saved = new Dictionary<EcoModelObject, object[]>();
        private int nextId = 1;        // next stored (positive) id when there is no storage
        private int nextTempId = -1;   // new objects get negative ids until they are saved
        private Snapshot undo;

        public ObjectSpace(EcoSpace owner) { Owner = owner; }

        public EcoSpace Owner { get; }

        public IList<EcoModelObject> Objects { get { lock (sync) return objects.ToList(); } }
        /// <summary>New, deleted, marked and changed objects (changed: member values differ from
        /// those at the last save or load, so plain property writes count too).</summary>
        public IList<EcoModelObject> DirtyObjects
        {
            get { lock (sync) return dirty.Concat(deleted).Concat(objects.Where(ChangedSinceSaved)).Distinct().ToList(); }
        }

        public bool HasDirty { get { lock (sync) return dirty.Count > 0 || deleted.Count > 0 || objects.Any(ChangedSinceSaved); } }

        /// <summary>Adds a new object (called by the EcoModelObject constructor).</summary>
        public void Register(EcoModelObject obj) { Register(obj, true); }

        /// <summary>Adds an object; asNew false for objects loaded from storage.</summary>
        public void Register(EcoModelObject obj, bool asNew)
        {
            if (obj == null) return;
            lock (sync)
            {
                if (ids.ContainsKey(obj)) return;
                if (obj.ServiceProvider == null) obj.ServiceProvider = Owner;
                objects.Add(obj);
                ids[obj] = asNew ? nextTempId-- : nextId++;
                if (asNew)
                {
                    isNew.Add(obj);
                    dirty.Add(obj);
                }
            }
        }

        /// <summary>Adds an object loaded from storage under its stored id.</summary>
        public void RegisterLoaded(EcoModelObject obj, int id)
        {
            lock (sync)
            {
                if (obj.ServiceProvider == null) obj.ServiceProvider = Owner;
                if (!ids.ContainsKey(obj)) objects.Add(obj);
                ids[obj] = id;
                if (id >= nextId) nextId = id + 1;
                isNew.Remove(obj);
                dirty.Remove(obj);
            }
        }

        public void Delete(EcoModelObject obj)
        {
            if (obj == null) return;
            Unlink(obj);
            lock (sync)
            {
                obj.IsDeleted = true;
                objects.Remove(obj);
                dirty.Remove(obj);
                if (isNew.Remove(obj)) ids.Remove(obj);
                else if (!deleted.Contains(obj)) deleted.Add(obj);
            }
        }

        /// <summary>
        /// Removes every link to and from an object: its single links become null and its multi
        /// links are cleared (model setters keep the other end in step), and other objects'
        /// links to it are removed too.
        /// </summary>
        private void Unlink(EcoModelObject obj)
        {
            var c = obj.AsIObject().UmlClass;
            if (c != null)
                foreach (var f in c.AllStructuralFeatures.OfType<ModelAssociationEnd>().Where(f => !f.IsDerived))
                {
                    try
                    {
                        if (f.Multiplicity.IsSingle) f.SetValue(obj, null);
                        else if (f.GetValue(obj) is System.Collections.IList l) l.Clear();
                    }
                    catch (Exception) { }
                }
            List<EcoModelObject> others;
            lock (sync) others = objects.Where(o => !ReferenceEquals(o, obj)).ToList();
            foreach (var o in others)
            {
                var oc = o.AsIObject().UmlClass;
                if (oc == null) continue;
                foreach (var f in oc.AllStructuralFeatures.OfType<ModelAssociationEnd>().Where(f => !f.IsDerived))
                {
                    try
                    {
                        object v = f.GetValue(o);
                        if (f.Multiplicity.IsSingle) { if (ReferenceEquals(v, obj)) f.SetValue(o, null); }
                        else if (v is System.Collections.IList l && l.Contains(obj)) l.Remove(obj);
                    }
                    catch (Exception) { }
                }
            }
        }

        public void MarkDirty(EcoModelObject obj)
        {
            if (obj == null) return;
            lock (sync) if (ids.ContainsKey(obj) && !obj.IsDeleted) dirty.Add(obj);
        }

        /// <summary>Drops every object and every unsaved change (the space is switched off).</summary>
        public void Clear()
        {
            lock (sync)
            {
                objects.Clear();
                ids.Clear();
                dirty.Clear();
                isNew.Clear();
                deleted.Clear();
                saved.Clear();
                undo = null;
            }
        }

        /// <summary>Drops an object that is no longer stored (deleted by another space).</summary>
        public void Forget(EcoModelObject obj)
        {
            Unlink(obj);
            lock (sync)
            {
                obj.IsDeleted = true;
                objects.Remove(obj);
                ids.Remove(obj);
                saved.Remove(obj);
                dirty.Remove(obj);
            }
        }

        /// <summary>Gives every object with a temporary (negative) id a stored id of the space's own.</summary>
        public void AssignStoredIds()
        {
            lock (sync)
                foreach (var o in objects.Where(o => ids[o] < 0).ToList())
                    ids[o] = nextId++;
        }

        /// <summary>Replaces ids after a save (old id -> stored id), all at once.</summary>
        public void TranslateIds(IEnumerable<KeyValuePair<int, int>> oldToNew)
        {
            lock (sync)
            {
                var byOld = oldToNew.Where(kv => kv.Key != kv.Value)
                    .Select(kv => new { Obj = objects.Concat(deleted).FirstOrDefault(o => ids.ContainsKey(o) && ids[o] == kv.Key), kv.Value })
                    .Where(x => x.Obj != null).ToList();
                foreach (var x in byOld)
                {
                    ids[x.Obj] = x.Value;
                    if (x.Value >= nextId) nextId = x.Value + 1;
                }
            }
        }

        /// <summary>Called after a successful save: nothing is new or dirty any more.</summary>
        public void AcceptChanges()
        {
            lock (sync)
            {
                foreach (var d in deleted) { ids.Remove(d); saved.Remove(d); }
                deleted.Clear();
                dirty.Clear();
                isNew.Clear();
                foreach (var o in objects) saved[o] = ValuesOf(o);
            }
        }

        public bool IsNew(EcoModelObject obj) { lock (sync) return obj != null && isNew.Contains(obj); }

        private static object[] ValuesOf(EcoModelObject o)
        {
            var c = o.AsIObject().UmlClass;
            if (c == null) return new object[0];
            return c.AllStructuralFeatures.OfType<ModelStructuralFeature>().Select(f =>
            {
                if (f.IsDerived) return null;
                object v = SafeGet(f, o);
                return v is System.Collections.IList l ? l.Cast<object>().ToArray() : v;
            }).ToArray();
        }

        private bool ChangedSinceSaved(EcoModelObject o)
        {
            object[] before;
            if (o.IsDeleted || isNew.Contains(o) || !saved.TryGetValue(o, out before)) return false;
            object[] now = ValuesOf(o);
            if (now.Length != before.Length) return true;
            for (int i = 0; i < now.Length; i++)
            {
                if (now[i] is object[] a && before[i] is object[] b)
                {
                    if (!a.SequenceEqual(b)) return true;
                }
                else if (!Equals(now[i], before[i]) && !(now[i] is byte[] x && before[i] is byte[] y && x.SequenceEqual(y)))
                    return true;
            }
            return false;
        }
        public bool Contains(EcoModelObject obj) { lock (sync) return obj != null && ids.ContainsKey(obj) && !obj.IsDeleted; }

        public int IdOf(EcoModelObject obj)
        {
            int id;
            lock (sync) return obj != null && ids.TryGetValue(obj, out id) ? id : 0;
        }

        public EcoModelObject ObjectById(int id)
        {
            lock (sync) return objects.FirstOrDefault(o => ids[o] == id);
        }

        public string ExternalIdOf(EcoModelObject obj)
        {
            int id = IdOf(obj);
            if (id == 0) return null;
            IClass c = obj.AsIObject().UmlClass;
            return (c?.Name ?? obj.GetType().Name) + "!" + id;
        }

        /// <summary>Finds an object by external id "Class!key" (also "classindex!key").</summary>
        public EcoModelObject ObjectForExternalId(string externalId)
        {
            if (string.IsNullOrEmpty(externalId)) return null;
            // Only the key after the last '!' is read (or the whole string when there is no '!'),
            // and the class part is ignored, so any prefix finds the object with that key; the
            // framework's external id lookup uses the class part as well.
            int bang = externalId.LastIndexOf('!');
            string key = bang >= 0 ? externalId.Substring(bang + 1) : externalId;
            int id;
            if (!int.TryParse(key, out id)) return null;
            return ObjectById(id);
        }

        public IList<EcoModelObject> AllInstances(IClass umlClass)
        {
            lock (sync)
                return objects.Where(o => !o.IsDeleted && umlClass != null && ClassConforms(o.AsIObject().UmlClass, umlClass)).ToList();
        }

        public IList<T> AllInstances<T>() { lock (sync) return objects.Where(o => !o.IsDeleted).OfType<T>().ToList(); }

        private static bool ClassConforms(IClass c, IClass target)
        {
            for (; c != null; c = c.SuperClass)
                if (ReferenceEquals(c, target) || c.Name == target.Name) return true;
            return false;
        }

        // ---- undo ----

        private class Snapshot
        {
            public List<EcoModelObject> Objects;
            public Dictionary<EcoModelObject, int> Ids;
            public HashSet<EcoModelObject> Dirty, IsNew;
            public List<EcoModelObject> Deleted;
            public Dictionary<EcoModelObject, Dictionary<ModelStructuralFeature, object>> Values;
        }

        public bool InTransaction => undo != null;

        public void StartTransaction()
        {
            lock (sync)
            {
                var values = new Dictionary<EcoModelObject, Dictionary<ModelStructuralFeature, object>>();
                foreach (var o in objects)
                {
                    var d = new Dictionary<ModelStructuralFeature, object>();
                    var c = o.AsIObject().UmlClass;
                    if (c != null)
                        foreach (var f in c.AllStructuralFeatures.OfType<ModelStructuralFeature>().Where(f => !f.IsDerived))
                        {
                            object v = SafeGet(f, o);
                            d[f] = v is System.Collections.IList l ? (object)l.Cast<object>().ToList() : v;
                        }
                    values[o] = d;
                }
                undo = new Snapshot
                {
                    Objects = objects.ToList(),
                    Ids = new Dictionary<EcoModelObject, int>(ids),
                    Dirty = new HashSet<EcoModelObject>(dirty),
                    IsNew = new HashSet<EcoModelObject>(isNew),
                    Deleted = deleted.ToList(),
                    Values = values
                };
            }
        }

        public void CommitTransaction()
        {
            lock (sync)
            {
                if (undo != null)
                    foreach (var kv in undo.Values)
                        if (!kv.Key.IsDeleted && kv.Value.Any(fv => Changed_(fv.Key, kv.Key, fv.Value)))
                            dirty.Add(kv.Key);
                undo = null;
            }
        }

        public void RollbackTransaction()
        {
            lock (sync)
            {
                if (undo == null) return;
                foreach (var o in objects.Except(undo.Objects)) o.IsDeleted = true;
                objects.Clear(); objects.AddRange(undo.Objects);
                ids.Clear(); foreach (var kv in undo.Ids) ids[kv.Key] = kv.Value;
                dirty.Clear(); dirty.UnionWith(undo.Dirty);
                isNew.Clear(); isNew.UnionWith(undo.IsNew);
                deleted.Clear(); deleted.AddRange(undo.Deleted);
                foreach (var kv in undo.Values)
                {
                    kv.Key.IsDeleted = false;
                    foreach (var fv in kv.Value)
                    {
                        try
                        {
                            if (fv.Value is List<object> saved && fv.Key.GetValue(kv.Key) is System.Collections.IList l)
                            {
                                l.Clear();
                                foreach (var x in saved) l.Add(x);
                            }
                            else if (fv.Key.Property == null || fv.Key.Property.CanWrite)
                                fv.Key.SetValue(kv.Key, fv.Value);
                        }
                        catch (Exception) { }
                    }
                }
                undo = null;
            }
        }

        private static object SafeGet(ModelStructuralFeature f, object o)
        {
            try { return f.GetValue(o); } catch (Exception) { return null; }
        }

        private static bool Changed_(ModelStructuralFeature f, EcoModelObject o, object old)
        {
            object now = SafeGet(f, o);
            if (old is List<object> ol)
                return !(now is System.Collections.IList nl) || !ol.SequenceEqual(nl.Cast<object>());
            return !Equals(now, old);
        }
    }

    public class TypeSystemService : ITypeSystemService
    {
        public TypeSystemService(IEcoTypeSystem typeSystem) { TypeSystem = typeSystem; }

        public IEcoTypeSystem TypeSystem { get; }
    }

    public class EcoSpace : IEcoServiceProvider, IDisposable
    {
        private static readonly Dictionary<Type, ITypeSystemService> typeSystems = new Dictionary<Type, ITypeSystemService>();
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();
        private ITypeSystemService typeSystemService;
        private bool active;

        public EcoSpace()
        {
            ObjectSpace = new ObjectSpace(this);
            var s = new ObjectSpaceServices(this);
            RegisterEcoService(typeof(IOclService), s.Ocl);
            RegisterEcoService(typeof(IOclPsService), s.OclPs);
            RegisterEcoService(typeof(IActionLanguageService), s.ActionLanguage);
            RegisterEcoService(typeof(IExternalIdService), s);
            RegisterEcoService(typeof(IVariableFactoryService), s);
            RegisterEcoService(typeof(IPersistenceService), s);
            RegisterEcoService(typeof(IDirtyListService), s);
            RegisterEcoService(typeof(IStateService), s);
            RegisterEcoService(typeof(IUndoService), s);
            RegisterEcoService(typeof(IObjectFactoryService), s);
            RegisterEcoService(typeof(IExtentService), s);
            RegisterEcoService(typeof(IObjectRepresentationProvider), s);
            RegisterEcoService(typeof(Eco.Cache.ICache), s.Cache);
        }

        /// <summary>The EcoSpace behind a service provider, element or object, or null.</summary>
        public static EcoSpace From(IEcoServiceProvider sp)
        {
            if (sp == null) return null;
            if (sp is EcoSpace es) return es;
            if (sp is IElement el) return From(el.ServiceProvider == sp ? null : el.ServiceProvider);
            return sp.GetEcoService(typeof(EcoSpace)) as EcoSpace;
        }

        /// <summary>Sets the type system used by every EcoSpace of the given type.</summary>
        public static void RegisterTypeSystemForType(Type ecoSpaceType, ITypeSystemService typeSystemService)
        {
            lock (typeSystems) typeSystems[ecoSpaceType] = typeSystemService;
        }

        public ObjectSpace ObjectSpace { get; }

        public virtual bool Active
        {
            get => active;
            set
            {
                if (active == value) return;
                active = value;
                if (active)
                {
                    OnActivated();
                    ObjectSpaceServices.Load(this);
                }
                else
                {
                    // Deactivating here always clears the objects, dirty or not, and
                    // AllowDeactivateDirty is never read; the framework's EcoSpace refuses to
                    // deactivate while it has unsaved changes unless that flag is set.
                    ObjectSpace.Clear();
                }
            }
        }

        protected virtual void OnActivated() { }

        public bool AllowDeactivateDirty { get; set; }

        /// <summary>The mapper UpdateDatabase writes through (null: nothing is stored).</summary>
        public Eco.Persistence.IPersistenceMapper PersistenceMapper { get; set; }

        public ITypeSystemService TypeSystemService
        {
            get
            {
                if (typeSystemService == null)
                {
                    ITypeSystemService registered;
                    lock (typeSystems)
                    {
                        if (!typeSystems.TryGetValue(GetType(), out registered))
                        {
                            registered = CreateTypeSystemService();
                            typeSystems[GetType()] = registered;
                        }
                    }
                    typeSystemService = registered;
                }
                return typeSystemService;
            }
            set { typeSystemService = value; }
        }

        public IEcoTypeSystem TypeSystem => TypeSystemService?.TypeSystem;

        /// <summary>Builds the type system of this EcoSpace type from GetModelTypes.</summary>
        protected virtual ITypeSystemService CreateTypeSystemService()
        {
            return new TypeSystemService(EcoTypeSystem.FromTypes(GetModelTypes()));
        }

        /// <summary>The model's C# classes: by default every model class in the assemblies of
        /// this EcoSpace type (and its base types) and of the stand-in.</summary>
        protected virtual IEnumerable<Type> GetModelTypes()
        {
            var assemblies = new HashSet<System.Reflection.Assembly> { typeof(EcoModelObject).Assembly };
            for (Type t = GetType(); t != null; t = t.BaseType)
                if (!t.Assembly.IsDynamic) assemblies.Add(t.Assembly);
            foreach (var a in assemblies)
            {
                Type[] types;
                try { types = a.GetTypes(); }
                catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types.Where(x => x != null).ToArray(); }
                foreach (var t in types)
                    if (typeof(EcoModelObject).IsAssignableFrom(t) && t != typeof(DynamicModelObject) && t != typeof(EcoModelObject))
                        yield return t;
            }
        }

        public IOclService Ocl => GetEcoService<IOclService>();
        public IOclPsService OclPs => GetEcoService<IOclPsService>();
        public IActionLanguageService ActionLanguage => GetEcoService<IActionLanguageService>();
        public IExternalIdService ExternalIds => GetEcoService<IExternalIdService>();
        public IVariableFactoryService VariableFactory => GetEcoService<IVariableFactoryService>();
        public IPersistenceService Persistence => GetEcoService<IPersistenceService>();
        public IDirtyListService DirtyList => GetEcoService<IDirtyListService>();
        public IObjectFactoryService ObjectFactory => GetEcoService<IObjectFactoryService>();
        public IExtentService Extents => GetEcoService<IExtentService>();

        public virtual T GetEcoService<T>() where T : class
        {
            return GetEcoService(typeof(T)) as T;
        }

        public virtual object GetEcoService(Type serviceType)
        {
            if (serviceType == null) return null;
            object s;
            lock (services)
                if (services.TryGetValue(serviceType, out s)) return s;
            if (serviceType == typeof(ITypeSystemService)) return TypeSystemService;
            if (serviceType == typeof(ObjectSpace)) return ObjectSpace;
            if (serviceType.IsInstanceOfType(this)) return this;
            return null;
        }

        public void RegisterEcoService(Type serviceType, object service)
        {
            lock (services)
            {
                if (service == null) services.Remove(serviceType);
                else services[serviceType] = service;
            }
        }

        public void RegisterEcoService<T>(T service) where T : class
        {
            RegisterEcoService(typeof(T), service);
        }

        /// <summary>Writes new, changed and deleted objects (through PersistenceMapper when set).</summary>
        public virtual void UpdateDatabase()
        {
            ObjectSpaceServices.Save(this, ObjectSpace.DirtyObjects);
        }

        /// <summary>Re-reads the stored objects (those with local changes keep them).</summary>
        public virtual void Refresh()
        {
            if (Active) ObjectSpaceServices.Load(this);
        }

        public virtual void Dispose()
        {
            Active = false;
        }
    }

    public class DefaultEcoSpace : EcoSpace
    {
        public DefaultEcoSpace() { }
    }
}
