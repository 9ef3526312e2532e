using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using AppCompleteGeneric;
using AppCompleteGenericCommon;
using Eco.Handles;
using Eco.ModelLayer;
using Eco.Services;
using MDriven.MDrivenServer;

namespace EcoSpaceGenericx
{
    /// <summary>
    /// The model of one uploaded model file, read and ready to make EcoSpaces from. A model file
    /// that cannot be read gives a layer with LoadError set (and no Model), so the caller can
    /// report the error rather than fail.
    /// </summary>
    public class ModelLayerOfApplicationVersion
    {
        internal ModelLayerOfApplicationVersion(byte[] modelFile, string tempDirectory, ServerMode serverMode)
        {
            ModelFile = modelFile;
            TempDirectory = tempDirectory;
            ServerMode = serverMode;
            try
            {
                if (modelFile == null || modelFile.Length == 0)
                    throw new Exception("The application version has no model file");
                Model = ModelLayerEcoSpace.FromModelFile(modelFile);
            }
            catch (Exception x)
            {
                LoadError = x.Message;
            }
        }

        public byte[] ModelFile { get; private set; }
        public string TempDirectory { get; private set; }
        public ServerMode ServerMode { get; private set; }

        /// <summary>
        /// The model read from the file; null when LoadError is set.
        /// </summary>
        public ModelLayerEcoSpace Model { get; private set; }

        public string LoadError { get; private set; }

        /// <summary>
        /// The model is only needed while EcoSpaces are made from it; callers switch it off after.
        /// </summary>
        public bool Active
        {
            get { return Model != null && Model.Active; }
            set
            {
                if (Model != null)
                    Model.Active = value;
            }
        }

        internal ITypeSystemService CreateTypeSystemService()
        {
            if (Model == null)
                throw new Exception("Model could not be read: " + LoadError);
            return Model.CreateTypeSystemService();
        }
    }

    /// <summary>
    /// The EcoSpace of a model uploaded to an app slot (A0, A1, A2). Each model (slot and
    /// checksum) gets its own EcoSpace type, made at run time as a subclass of the slot's class
    /// (RunningModelEcoSpaceA0 ...), so everything keyed by EcoSpace type (type system,
    /// ViewModels, actions) belongs to exactly one model. Spaces are pooled per model: Borrow
    /// hands out a free one (or makes one), ReturnEcoSpace puts it back.
    /// </summary>
    public abstract class RunningModelEcoSpaceBase : DefaultEcoSpace, IAppCompleteCommonEcoSpace
    {
        protected RunningModelEcoSpaceBase()
        {
            // A slot's own class (not a model type made for one model) runs the slot's current
            // model.
            if (!GetType().Assembly.IsDynamic)
            {
                var current = GetTypeSystemServiceForDBId(GetDBIdFromType(GetType()));
                if (current != null)
                    TypeSystemService = current;
            }
        }

        /// <summary>
        /// Model types get their type system registered when made; a slot class used before any
        /// model ran has no classes (not the admin model's C# classes of this assembly).
        /// </summary>
        protected override ITypeSystemService CreateTypeSystemService()
        {
            return new TypeSystemService(Eco.UmlRt.Impl.EcoTypeSystem.FromTypes(new Type[0]));
        }

        /// <summary>
        /// Checksum string of the model this space runs.
        /// </summary>
        public string CheckSum { get; internal set; }

        public DatabaseIdentity DatabaseIdentity
        {
            get { return GetDBIdFromType(GetType()); }
        }

        internal bool IsPooled { get; set; }

        /// <summary>The provider whose mapper PersistenceMapper is (see AttachPersistence).</summary>
        internal Eco.Persistence.PersistenceMapperProvider AttachedProvider { get; set; }

        #region Model types

        /// <summary>One model in one slot: its EcoSpace type and the pool of its spaces.</summary>
        class ModelEntry
        {
            public DatabaseIdentity Slot;
            public string CheckSum;
            public Type EcoSpaceType;
            public ITypeSystemService TypeSystemService;
            public readonly Stack<RunningModelEcoSpaceBase> Free = new Stack<RunningModelEcoSpaceBase>();
        }

        const int MaxFreePerModel = 10;
        static readonly object _poolLock = new object();
        static readonly object _createLock = new object();
        static readonly Dictionary<string, ModelEntry> _entries = new Dictionary<string, ModelEntry>();
        // the newest model of each slot
        static readonly Dictionary<DatabaseIdentity, ModelEntry> _currentBySlot = new Dictionary<DatabaseIdentity, ModelEntry>();
        static readonly Dictionary<string, DatabaseIdentity> _slotByCheckSum = new Dictionary<string, DatabaseIdentity>();
        static readonly HashSet<RunningModelEcoSpaceBase> _taken = new HashSet<RunningModelEcoSpaceBase>();
        static readonly HashSet<string> _modelsUsedBefore = new HashSet<string>();
        static ModuleBuilder _moduleBuilder;
        static int _typeCounter;

        public static event EventHandler<OnNewModelIsUsedForFirstTimeArgs> OnNewModelIsUsedForFirstTime;

        static string Key(DatabaseIdentity slot, string checksum)
        {
            return Common.GetDatabaseIdAsString(slot) + "|" + checksum;
        }

        static Type SlotClass(DatabaseIdentity slot)
        {
            switch (slot)
            {
                case DatabaseIdentity.A1: return typeof(RunningModelEcoSpaceA1);
                case DatabaseIdentity.A2: return typeof(RunningModelEcoSpaceA2);
                default: return typeof(RunningModelEcoSpaceA0);
            }
        }

        /// <summary>
        /// A new EcoSpace type for one model: a sealed subclass of the slot's class whose name ends
        /// with the slot (e.g. RunningModelEcoSpace_3_A0), with the model's type system and the
        /// model's ViewModels, actions and reports.
        /// </summary>
        static Type MakeModelType(DatabaseIdentity slot, ModelLayerOfApplicationVersion modelLayer, out ITypeSystemService typeSystemService)
        {
            typeSystemService = modelLayer.CreateTypeSystemService();
            lock (_createLock)
            {
                if (_moduleBuilder == null)
                {
                    var ab = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("EcoSpaceGenericx.RunningModels"), AssemblyBuilderAccess.Run);
                    _moduleBuilder = ab.DefineDynamicModule("EcoSpaceGenericx.RunningModels");
                }
                _typeCounter++;
                var name = "EcoSpaceGenericx.RunningModelEcoSpace_" + _typeCounter + "_" + Common.GetDatabaseIdAsString(slot);
                var tb = _moduleBuilder.DefineType(name, TypeAttributes.Public | TypeAttributes.Class | TypeAttributes.Sealed, SlotClass(slot));
                tb.DefineDefaultConstructor(MethodAttributes.Public);
                var type = tb.CreateType();
                EcoSpace.RegisterTypeSystemForType(type, typeSystemService);
                Eco.ViewModel.Runtime.ViewModelDefinitionsInApplication.Register(type, modelLayer.Model.ModelXml);
                return type;
            }
        }

        /// <summary>
        /// The database of an EcoSpace type: the slot of the slot classes and every model type made
        /// from them, Admin for the admin EcoSpace; Invalid for other types.
        /// </summary>
        public static DatabaseIdentity GetDBIdFromType(Type ecoSpaceType)
        {
            if (ecoSpaceType != null && typeof(AppCompleteAdminEcoSpace).IsAssignableFrom(ecoSpaceType))
                return DatabaseIdentity.Admin;
            for (var t = ecoSpaceType; t != null; t = t.BaseType)
            {
                if (t == typeof(RunningModelEcoSpaceA0)) return DatabaseIdentity.A0;
                if (t == typeof(RunningModelEcoSpaceA1)) return DatabaseIdentity.A1;
                if (t == typeof(RunningModelEcoSpaceA2)) return DatabaseIdentity.A2;
            }
            return DatabaseIdentity.Invalid;
        }

        /// <summary>
        /// The EcoSpace type of the model the slot runs now (the slot's class before any model was
        /// used).
        /// </summary>
        public static Type GetTypeFromDBId(DatabaseIdentity dbid)
        {
            lock (_poolLock)
            {
                ModelEntry e;
                if (_currentBySlot.TryGetValue(dbid, out e))
                    return e.EcoSpaceType;
            }
            return SlotClass(dbid);
        }

        /// <summary>
        /// Type system of the model the slot runs now; null before the slot has used a model.
        /// </summary>
        public static ITypeSystemService GetTypeSystemServiceForDBId(DatabaseIdentity dbid)
        {
            lock (_poolLock)
            {
                ModelEntry e;
                if (_currentBySlot.TryGetValue(dbid, out e))
                    return e.TypeSystemService;
            }
            return null;
        }

        /// <summary>
        /// The slot named, or else the slot the checksum string starts with ("A1_..."), or else the
        /// slot that last used this checksum; A0 when none tells.
        /// </summary>
        static DatabaseIdentity ResolveSlot(string databaseIdentity, string checksum)
        {
            var dbid = Common.GetDatabaseIdFromString(databaseIdentity);
            if (dbid == DatabaseIdentity.A0 || dbid == DatabaseIdentity.A1 || dbid == DatabaseIdentity.A2)
                return dbid;
            if (!string.IsNullOrEmpty(checksum))
            {
                var cut = checksum.IndexOfAny(new[] { '_', ':' });
                if (cut > 0)
                {
                    var prefix = Common.GetDatabaseIdFromString(checksum.Substring(0, cut));
                    if (prefix == DatabaseIdentity.A0 || prefix == DatabaseIdentity.A1 || prefix == DatabaseIdentity.A2)
                        return prefix;
                }
                lock (_poolLock)
                {
                    DatabaseIdentity known;
                    if (_slotByCheckSum.TryGetValue(checksum, out known))
                        return known;
                }
            }
            return DatabaseIdentity.A0;
        }

        #endregion

        #region Model layer and trial spaces

        /// <summary>
        /// Reads the model of an application version's model file. tempDirectory is the version's
        /// work folder (created). A file that cannot be read gives a layer with LoadError set.
        /// </summary>
        public static ModelLayerOfApplicationVersion GetModelLayerForACApplicationVersion(byte[] modlrFile, string tempDirectory, ServerMode serverMode = ServerMode.Normal)
        {
            try
            {
                if (!string.IsNullOrEmpty(tempDirectory))
                    Directory.CreateDirectory(tempDirectory);
            }
            catch (Exception x)
            {
                Common.CentralLogging("GetModelLayerForACApplicationVersion could not create " + tempDirectory, x);
            }
            return new ModelLayerOfApplicationVersion(modlrFile, tempDirectory, serverMode);
        }

        /// <summary>
        /// A new EcoSpace of the model in modelLayer, outside the pool (used to check a model and
        /// to create or evolve its database). When the model has errors they are added to errors,
        /// hadErrors is set and null is returned.
        /// </summary>
        public static RunningModelEcoSpaceBase PrototypeRunGetNewRunningModelEcoSpace_Typed(string checksum, ModelLayerOfApplicationVersion modelLayer, string tempDirectory, StringBuilder errors, ref bool hadErrors, string databaseIdentity, string dataDirectory = null)
        {
            hadErrors = false;
            try
            {
                if (modelLayer == null)
                    throw new Exception("No model");
                var slot = ResolveSlot(databaseIdentity, checksum);
                ITypeSystemService tss;
                var type = MakeModelType(slot, modelLayer, out tss);
                var es = (RunningModelEcoSpaceBase)Activator.CreateInstance(type);
                es.CheckSum = checksum;
                es.IsPooled = false;
                return es;
            }
            catch (Exception x)
            {
                hadErrors = true;
                var ex = x is TargetInvocationException && x.InnerException != null ? x.InnerException : x;
                if (errors != null)
                    errors.AppendLine(ex.Message);
                // a model with errors is the uploader's problem, reported to the caller
                Common.CentralLogging("PrototypeRunGetNewRunningModelEcoSpace_Typed " + databaseIdentity + " " + checksum + ": " + ex.Message);
                return null;
            }
        }

        #endregion

        #region Pool

        public static int FreeEcoSpaceCount
        {
            get
            {
                lock (_poolLock)
                {
                    return _entries.Values.Sum(e => e.Free.Count);
                }
            }
        }

        public static int TakenEcoSpaceCount
        {
            get
            {
                lock (_poolLock)
                {
                    return _taken.Count;
                }
            }
        }

        /// <summary>
        /// An active EcoSpace of the model with this checksum in the slot named (or the slot the checksum
        /// tells, see ResolveSlot). The model file is only read (getModlrFile called) the first time
        /// the model is used. With errors given, a model that cannot be read adds its message there
        /// and gives null; otherwise it throws.
        /// </summary>
        public static RunningModelEcoSpaceBase Borrow(string checksum, Func<byte[]> getModlrFile, string databaseIdentity, string dataDirectory, StringBuilder errors)
        {
            var slot = ResolveSlot(databaseIdentity, checksum);
            var key = Key(slot, checksum);
            ModelEntry entry;
            RunningModelEcoSpaceBase pooled = null;
            lock (_poolLock)
            {
                _entries.TryGetValue(key, out entry);
                if (entry != null && entry.Free.Count > 0)
                {
                    var free = entry.Free.Pop();
                    _taken.Add(free);
                    MakeCurrent(entry);
                    pooled = free;
                }
            }
            if (pooled != null)
            {
                // the watch releases a slot's provider when it rebuilds the slot
                if (!ReferenceEquals(pooled.AttachedProvider, AppCompleteGeneric.admin.CommonServer.GetPMPInstanceForAppSlot(slot)))
                {
                    pooled.Active = false;
                    AttachPersistence(pooled, slot);
                }
                // what other spaces saved since the space was last used
                if (pooled.Active)
                    pooled.Refresh();
                else
                    pooled.Active = true;
                return pooled;
            }
            if (entry == null)
            {
                try
                {
                    entry = GetOrCreateEntry(slot, checksum, getModlrFile);
                }
                catch (Exception x)
                {
                    if (errors != null)
                    {
                        errors.AppendLine(x.Message);
                        return null;
                    }
                    throw;
                }
            }
            var es = (RunningModelEcoSpaceBase)Activator.CreateInstance(entry.EcoSpaceType);
            es.CheckSum = checksum;
            es.IsPooled = true;
            AttachPersistence(es, slot);
            es.Active = true;
            lock (_poolLock)
            {
                _taken.Add(es);
                MakeCurrent(entry);
            }
            return es;
        }

        static ModelEntry GetOrCreateEntry(DatabaseIdentity slot, string checksum, Func<byte[]> getModlrFile)
        {
            var key = Key(slot, checksum);
            bool firstUse;
            byte[] modlr;
            ModelEntry entry;
            lock (_createLock)
            {
                lock (_poolLock)
                {
                    if (_entries.TryGetValue(key, out entry))
                        return entry;
                }
                modlr = getModlrFile != null ? getModlrFile() : null;
                if (modlr == null || modlr.Length == 0)
                    throw new Exception("No model file for " + Common.GetDatabaseIdAsString(slot) + " " + checksum);
                var layer = GetModelLayerForACApplicationVersion(modlr, Path.Combine(Common.DirectoryForTempAss(), Common.GetDatabaseIdAsString(slot)), AppSlotSettings.GetAppSlotSettings(slot).ServerMode);
                ITypeSystemService tss;
                var type = MakeModelType(slot, layer, out tss);
                entry = new ModelEntry
                {
                    Slot = slot,
                    CheckSum = checksum,
                    TypeSystemService = tss,
                    EcoSpaceType = type,
                };
                lock (_poolLock)
                {
                    _entries[key] = entry;
                    _slotByCheckSum[checksum ?? ""] = slot;
                    firstUse = _modelsUsedBefore.Add(key);
                }
            }
            if (firstUse)
                RaiseOnNewModelIsUsedForFirstTime(modlr, slot, checksum);
            return entry;
        }

        /// <summary>
        /// The entry becomes the slot's model; free spaces of the slot's earlier models are
        /// switched off, they will not be handed out again. Called under _poolLock.
        /// </summary>
        static void MakeCurrent(ModelEntry entry)
        {
            ModelEntry old;
            if (_currentBySlot.TryGetValue(entry.Slot, out old) && old == entry)
                return;
            _currentBySlot[entry.Slot] = entry;
            foreach (var e in _entries.Values.Where(e => e.Slot == entry.Slot && e != entry).ToList())
            {
                while (e.Free.Count > 0)
                    Discard(e.Free.Pop());
                _entries.Remove(Key(e.Slot, e.CheckSum));
            }
        }

        static void RaiseOnNewModelIsUsedForFirstTime(byte[] modlr, DatabaseIdentity slot, string checksum)
        {
            var handler = OnNewModelIsUsedForFirstTime;
            if (handler == null)
                return;
            try
            {
                handler(null, new OnNewModelIsUsedForFirstTimeArgs(modlr, Common.GetDatabaseIdAsString(slot), checksum));
            }
            catch (Exception x)
            {
                Common.CentralLogging("OnNewModelIsUsedForFirstTime " + Common.GetDatabaseIdAsString(slot), x);
            }
        }

        /// <summary>
        /// The slot's database: the persistence mapper of the slot's persistence mapper provider.
        /// </summary>
        static void AttachPersistence(RunningModelEcoSpaceBase es, DatabaseIdentity slot)
        {
            try
            {
                var pmp = AppCompleteGeneric.admin.CommonServer.GetPMPInstanceForAppSlot(slot);
                if (pmp != null)
                    es.PersistenceMapper = pmp.GetPersistenceMapper(es.TypeSystemService);
                es.AttachedProvider = pmp;
            }
            catch (Exception x)
            {
                Common.CentralLogging("RunningModelEcoSpaceBase: no persistence for " + Common.GetDatabaseIdAsString(slot), x);
            }
        }

        /// <summary>
        /// Gives a borrowed space back. A space with unsaved changes, of a model the slot no longer
        /// runs, or beyond the pool's size is switched off instead of kept. Spaces that were not
        /// borrowed (trial spaces, other EcoSpaces) are left alone.
        /// </summary>
        public static void ReturnEcoSpace(EcoSpace ecoSpace)
        {
            var es = ecoSpace as RunningModelEcoSpaceBase;
            if (es == null)
                return;
            lock (_poolLock)
            {
                if (!_taken.Remove(es))
                    return;
                ModelEntry entry;
                _entries.TryGetValue(Key(es.DatabaseIdentity, es.CheckSum), out entry);
                bool keep = entry != null
                    && entry.EcoSpaceType == es.GetType()
                    && entry.Free.Count < MaxFreePerModel
                    && !HasDirtyObjects(es);
                if (keep)
                    entry.Free.Push(es);
                else
                    Discard(es);
            }
        }

        static bool HasDirtyObjects(RunningModelEcoSpaceBase es)
        {
            try
            {
                return es.Active && es.DirtyList.AllDirtyObjects().Count > 0;
            }
            catch
            {
                return true;
            }
        }

        static void Discard(RunningModelEcoSpaceBase es)
        {
            try
            {
                if (es.Active)
                {
                    es.AllowDeactivateDirty = true;
                    es.Active = false;
                }
                es.Dispose();
            }
            catch (Exception x)
            {
                Common.CentralLogging("RunningModelEcoSpaceBase: switching off a space failed", x);
            }
        }

        /// <summary>
        /// Switches off every free space (of all slots); borrowed ones go when returned.
        /// </summary>
        public static void DestructAllFree()
        {
            lock (_poolLock)
            {
                foreach (var e in _entries.Values)
                {
                    while (e.Free.Count > 0)
                        Discard(e.Free.Pop());
                }
            }
        }

        #endregion
    }

    /// <summary>EcoSpace class of app slot A0; each model run in A0 gets a subclass.</summary>
    public class RunningModelEcoSpaceA0 : RunningModelEcoSpaceBase
    {
        public RunningModelEcoSpaceA0()
        {
        }
    }

    /// <summary>EcoSpace class of app slot A1; each model run in A1 gets a subclass.</summary>
    public class RunningModelEcoSpaceA1 : RunningModelEcoSpaceBase
    {
        public RunningModelEcoSpaceA1()
        {
        }
    }

    /// <summary>EcoSpace class of app slot A2; each model run in A2 gets a subclass.</summary>
    public class RunningModelEcoSpaceA2 : RunningModelEcoSpaceBase
    {
        public RunningModelEcoSpaceA2()
        {
        }
    }
}
