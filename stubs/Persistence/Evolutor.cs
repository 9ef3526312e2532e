// Stand-in for the modelling framework's database evolutor (not available here): compares the
// schema stored in a database (the stand-in's mapping, see MapInfo.cs) with a type system and
// produces and runs the script that moves the database to it: new tables and new columns; tables
// and columns no longer used are left in place (a warning says so).
using System.Collections.Generic;
using System.Linq;
using Eco.Persistence.MapInfo;
using Eco.Services;

namespace Eco.Persistence.Evolutor
{
    /// <summary>
    /// CalculateScript has to run before ExecuteScript. Inside one transaction it fills the script,
    /// warning and error lists by probing the tables and columns of the target mapping and
    /// comparing it with the stored mapping. ExecuteScript throws if there are errors, and does
    /// nothing if no target was calculated. Otherwise it runs the statements in order and rewrites
    /// the stored mapping only when its XML differed, then calls MappingChanged. The executed list
    /// is never cleared. UnSupervisedTryToRepair here only changes a warning's wording.
    /// </summary>
    public interface IDBEvolutor
    {
        void CalculateScript();
        string[] GenerateDbScript();
        string[] GenerateMappingScript();
        string[] GenerateWarnings();
        string[] GenerateErrors();
        void ExecuteScript();
        string[] GenerateExecutedStatements();
    }

    public class TBoldDataBaseEvolutor : IDBEvolutor
    {
        private readonly List<string> _dbScript = new List<string>();
        private readonly List<string> _mappingScript = new List<string>();
        private readonly List<string> _warnings = new List<string>();
        private readonly List<string> _errors = new List<string>();
        private readonly List<string> _executed = new List<string>();

        public TBoldDataBaseEvolutor(Eco.Handles.PersistenceMapperDb persistenceMapper, ITypeSystemService typeSystemService)
        {
            PersistenceMapper = persistenceMapper;
            TypeSystemService = typeSystemService;
        }

        public Eco.Handles.PersistenceMapperDb PersistenceMapper { get; }
        public ITypeSystemService TypeSystemService { get; }

        /// <summary>When true, the evolutor also repairs mapping data it cannot read instead of stopping.</summary>
        public bool UnSupervisedTryToRepair { get; set; }

        private DbMapping _target;

        public void CalculateScript()
        {
            _dbScript.Clear();
            _mappingScript.Clear();
            _warnings.Clear();
            _errors.Clear();
            if (TypeSystemService?.TypeSystem == null)
            {
                _errors.Add("No type system to evolve to");
                return;
            }
            _target = PersistenceMapper.MappingFor(TypeSystemService);
            PersistenceMapper.InTransaction(store =>
            {
                var stored = store.ReadMapping();
                if (stored == null)
                    _warnings.Add("No readable mapping information in " + store.MappingTable + (UnSupervisedTryToRepair ? ": it is written anew" : ""));
                foreach (var cm in _target.Classes)
                {
                    if (!store.TableExists(cm.Table))
                    {
                        _dbScript.Add(ObjectTableStore.CreateTableSql(cm));
                        continue;
                    }
                    var columns = store.ColumnsOf(cm.Table);
                    foreach (var f in cm.Features.Where(f => !columns.Contains(f.Column)))
                        _dbScript.Add("alter table " + cm.Table + " add " + ObjectTableStore.Quote(f.Column));
                }
                if (stored != null)
                {
                    foreach (var old in stored.Classes)
                    {
                        var now = _target.ByName(old.Name);
                        if (now == null)
                            _warnings.Add("Class " + old.Name + " is no longer in the model; table " + old.Table + " is left in place");
                        else
                            foreach (var f in old.Features.Where(f => !now.Features.Any(n => string.Equals(n.Column, f.Column, System.StringComparison.OrdinalIgnoreCase))))
                                _warnings.Add("Member " + old.Name + "." + f.Name + " is no longer in the model; column " + old.Table + "." + f.Column + " is left in place");
                    }
                }
                if (stored == null || stored.ToXml() != _target.ToXml())
                    _mappingScript.Add("update " + store.MappingTable + " (" + _target.Classes.Count + " classes)");
                return 0;
            });
        }

        public string[] GenerateDbScript() => _dbScript.ToArray();
        public string[] GenerateMappingScript() => _mappingScript.ToArray();
        public string[] GenerateWarnings() => _warnings.ToArray();
        public string[] GenerateErrors() => _errors.ToArray();

        public void ExecuteScript()
        {
            if (_errors.Count > 0) throw new System.InvalidOperationException("Evolve has errors: " + string.Join("; ", _errors));
            if (_target == null) return;
            PersistenceMapper.InTransaction(store =>
            {
                foreach (var statement in _dbScript)
                {
                    store.Exec(statement);
                    _executed.Add(statement);
                }
                if (_mappingScript.Count > 0)
                {
                    store.WriteMapping(_target);
                    _executed.AddRange(_mappingScript);
                }
                return 0;
            });
            PersistenceMapper.MappingChanged();
        }

        public string[] GenerateExecutedStatements() => _executed.ToArray();
    }
}
