// Stand-in for the modelling framework's persistence layer (not available here): the persistence
// mapper interface an object space saves through, the provider that hands out one configured
// mapper per data store (a singleton per provider type), the ADO-based database mapper, timing
// scopes that the server's logging listens to, and the small update-result types.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using Eco.DataRepresentation;
using Eco.Persistence.Cleaner;
using Eco.Services;

namespace Eco.Persistence
{
    /// <summary>
    /// What an object space needs from a data store: fetch object contents by id and write a block
    /// of changed objects.
    /// </summary>
    public interface IPersistenceMapper
    {
        /// <summary>Fetches the contents of the given objects; memberIdList null means all members.</summary>
        void Fetch(ObjectIdList idList, out Datablock datablock, int[] memberIdList);

        /// <summary>
        /// Writes new, changed and deleted objects. translationList maps the temporary ids of new
        /// objects to their stored ids; version is the database version after the write.
        /// </summary>
        void Update(Datablock datablock, UpdatePrecondition precondition, out IdTranslationList translationList, out int version, out SyncVersion syncVersion, out UpdateResult result);
    }

    /// <summary>Conditions for an update (none are checked here).</summary>
    [DataContract]
    public class UpdatePrecondition
    {
    }

    /// <summary>The version stamp an update produced, for keeping other servers in step.</summary>
    [DataContract]
    public class SyncVersion
    {
        public SyncVersion() { }
        public SyncVersion(int version) { Version = version; Time = DateTime.UtcNow; }

        [DataMember] public int Version { get; set; }
        [DataMember] public DateTime Time { get; set; }
    }

    /// <summary>How an update went.</summary>
    [DataContract]
    public class UpdateResult
    {
        [DataMember] public bool Success { get; set; } = true;
        [DataMember] public string Message { get; set; }

        public static UpdateResult Ok() => new UpdateResult();
    }

    /// <summary>
    /// Keeps the change history that lets other object spaces and servers refresh what changed.
    /// Assigned to a database mapper; the stand-in keeps none.
    /// </summary>
    public class SyncHandler
    {
    }

    /// <summary>What to do with an existing database when a schema is created.</summary>
    public class DefaultCleanPsConfig : ICleanPsConfig
    {
        public DefaultCleanPsConfig(bool dropExistingTables)
        {
            DropExistingTables = dropExistingTables;
        }

        public bool DropExistingTables { get; }
    }

    /// <summary>Passed to the timing callbacks; the timing itself carries the figures.</summary>
    public class TimingCallbackArgs : EventArgs
    {
        public TimingCallbackArgs(PersistenceTiming persistenceTiming)
        {
            PersistenceTiming = persistenceTiming;
        }

        public PersistenceTiming PersistenceTiming { get; }
    }

    /// <summary>
    /// A named timing scope (use in `using`): TimingCreateCallback fires when it starts,
    /// TimingCallback when it is disposed. Persistence operations set InputSize (objects sent) and
    /// ResultSize (objects returned).
    /// </summary>
    public sealed class PersistenceTiming : IDisposable
    {
        public static event EventHandler<TimingCallbackArgs> TimingCreateCallback;
        public static event EventHandler<TimingCallbackArgs> TimingCallback;

        private readonly Stopwatch _watch = Stopwatch.StartNew();

        public PersistenceTiming(string name)
        {
            Name = name ?? "";
            Start = DateTime.Now;
            TimingCreateCallback?.Invoke(null, new TimingCallbackArgs(this));
        }

        public PersistenceTiming(string name, string ocl) : this(name)
        {
            Ocl = ocl;
        }

        public string Name { get; }
        public DateTime Start { get; }
        public DateTime End { get; private set; }
        public bool Done { get; private set; }
        public TimeSpan Duration => Done ? End - Start : _watch.Elapsed;
        public string Ocl { get; set; }
        public int InputSize { get; set; }
        public int ResultSize { get; set; }

        public void Dispose()
        {
            if (Done) return;
            _watch.Stop();
            End = Start + _watch.Elapsed;
            Done = true;
            TimingCallback?.Invoke(null, new TimingCallbackArgs(this));
        }

        public override string ToString() => Name + " " + Duration.TotalMilliseconds + "ms";
    }

    /// <summary>
    /// Hands out the persistence mapper of one data store. One instance per provider type
    /// (GetInstance / ReleaseInstance); subclasses build the model's type system and the mapper
    /// (CreateTypeSystemService, CreatePersistenceMapper), each once per instance.
    /// </summary>
    public abstract class PersistenceMapperProvider
    {
        private static readonly Dictionary<Type, PersistenceMapperProvider> _instances = new Dictionary<Type, PersistenceMapperProvider>();

        public static PersistenceMapperProvider GetInstance(Type providerType)
        {
            if (providerType == null) throw new ArgumentNullException(nameof(providerType));
            lock (_instances)
            {
                if (!_instances.TryGetValue(providerType, out var instance))
                {
                    instance = (PersistenceMapperProvider)Activator.CreateInstance(providerType, true);
                    _instances[providerType] = instance;
                }
                return instance;
            }
        }

        public static T GetInstance<T>() where T : PersistenceMapperProvider, new() => (T)GetInstance(typeof(T));

        /// <summary>Forgets the instance so the next GetInstance builds a new one (e.g. for a new model).</summary>
        public static void ReleaseInstance(Type providerType)
        {
            PersistenceMapperProvider old;
            lock (_instances)
            {
                if (!_instances.TryGetValue(providerType, out old)) return;
                _instances.Remove(providerType);
            }
            old.OnReleased();
        }

        public static void ReleaseInstance<T>() where T : PersistenceMapperProvider => ReleaseInstance(typeof(T));

        private readonly object _lock = new object();
        private ITypeSystemService _typeSystemService;
        private IPersistenceMapper _persistenceMapper;
        private readonly List<WCFServerEncounteredException> _wcfExceptions = new List<WCFServerEncounteredException>();

        /// <summary>The model's type system of this data store.</summary>
        protected abstract ITypeSystemService CreateTypeSystemService();

        /// <summary>The configured mapper of this data store (asked once per instance).</summary>
        protected abstract IPersistenceMapper CreatePersistenceMapper(ITypeSystemService typeSystemService);

        /// <summary>The type system, built by CreateTypeSystemService on first use when ensureActive is true.</summary>
        public ITypeSystemService GetTypeSystemService(bool ensureActive)
        {
            lock (_lock)
            {
                if (_typeSystemService == null && ensureActive)
                    _typeSystemService = CreateTypeSystemService();
                return _typeSystemService;
            }
        }

        /// <summary>The mapper CreatePersistenceMapper made, once it has been asked for.</summary>
        public IPersistenceMapper PersistenceMapper
        {
            get { lock (_lock) return _persistenceMapper; }
        }

        /// <summary>
        /// A mapper for the given type system: a database mapper comes wrapped in an adapter bound
        /// to that type system (PersistenceMapperDb.PersistenceMapperAdapter); any other mapper is
        /// handed out as it is. Give it back with ReturnPersistenceMapper.
        /// </summary>
        public IPersistenceMapper GetPersistenceMapper(ITypeSystemService typeSystemService)
        {
            IPersistenceMapper mapper;
            lock (_lock)
            {
                if (_persistenceMapper == null)
                    _persistenceMapper = CreatePersistenceMapper(typeSystemService ?? GetTypeSystemService(true));
                mapper = _persistenceMapper;
            }
            if (mapper == null) throw new InvalidOperationException(GetType().Name + " made no persistence mapper");
            if (mapper is Eco.Handles.PersistenceMapperDb db)
                return new PersistenceMapperDb.PersistenceMapperAdapter(db, typeSystemService);
            return mapper;
        }

        public void ReturnPersistenceMapper(IPersistenceMapper persistenceMapper)
        {
        }

        /// <summary>An exception that a service call on this data store ran into.</summary>
        public class WCFServerEncounteredException
        {
            public WCFServerEncounteredException(Exception exception)
            {
                When = DateTime.Now;
                ExceptionTypeAndMessage = exception == null ? "" : exception.GetType().Name + ": " + exception.Message;
            }

            public DateTime When { get; }
            public string ExceptionTypeAndMessage { get; }
        }

        public WCFServerEncounteredException[] GetWCFServerEncounteredExceptions
        {
            get { lock (_wcfExceptions) return _wcfExceptions.ToArray(); }
        }

        public void ClearWCFServerEncounteredExceptions()
        {
            lock (_wcfExceptions) _wcfExceptions.Clear();
        }

        /// <summary>Called by the service hosts when a call on this data store fails.</summary>
        public void AddWCFServerEncounteredException(Exception exception)
        {
            lock (_wcfExceptions)
            {
                _wcfExceptions.Add(new WCFServerEncounteredException(exception));
                while (_wcfExceptions.Count > 100) _wcfExceptions.RemoveAt(0);
            }
        }

        protected virtual void OnReleased()
        {
            (PersistenceMapper as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// A database mapper over an ADO.NET provider: subclasses say which DbConnection to create
    /// from the connection string.
    /// </summary>
    public abstract class PersistenceMapperAdo2 : Eco.Handles.PersistenceMapperDb
    {
    }
}
