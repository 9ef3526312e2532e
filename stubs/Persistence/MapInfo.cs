// Stand-in for the modelling framework's OR-mapping information (not available here), with the
// stand-in's own simple storage of objects: one table per persistent class (TablePrefix + class
// name) with ECO_ID (int key) and one column per persistent attribute and per single association
// end stored in the object (the end's column holds "ClassName!key"). The mapping is kept as XML in
// TablePrefix + "ECO_ORMAPPING" (id, ECO_ORMAPPING), the next free key in TablePrefix + "ECO_KEY".
// Mapping XML: <Mapping><Class Index="i" Name="C" Table="T"><Feature Index="j" Name="F"
// Column="F" Kind="Attribute|SingleEnd" Type="clr type"/></Class></Mapping>.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Eco.DataRepresentation;
using Eco.Persistence.Connection;
using Eco.UmlRt;

namespace Eco.Persistence.MapInfo
{
    /// <summary>
    /// FromTypeSystem records each persistent class by its index in AllClasses and each stored
    /// attribute or single end by its feature index, and ObjectTableStore rebuilds ObjectIds and
    /// member slots from those indexes. Fetch groups ids by class and queries at most 500 keys at a
    /// time. Update first gives new objects keys, drawn from row 0 of the key table or kept when
    /// the stored key is positive, with NextKey pushed past it. It then deletes, inserts or updates
    /// each object and writes references through the translated keys. Row 1 of the key table counts
    /// versions, and attribute values fall back to DatablockConverter's invariant text.
    /// </summary>
    public class FeatureMapping
    {
        public int Index { get; set; }
        public string Name { get; set; }
        public string Column { get; set; }
        public bool IsSingleEnd { get; set; }
        /// <summary>Assembly-qualified CLR type of an attribute (null for ends).</summary>
        public string ClrType { get; set; }
    }

    public class ClassMapping
    {
        public int Index { get; set; }
        public string Name { get; set; }
        public string Table { get; set; }
        public List<FeatureMapping> Features { get; } = new List<FeatureMapping>();
    }

    public class DbMapping
    {
        public List<ClassMapping> Classes { get; } = new List<ClassMapping>();

        public ClassMapping ByIndex(int index) => Classes.FirstOrDefault(c => c.Index == index);

        public ClassMapping ByName(string name) => Classes.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>The mapping a type system gets: every persistent class, its stored attributes and single ends.</summary>
        public static DbMapping FromTypeSystem(IEcoTypeSystem typeSystem, string tablePrefix)
        {
            var mapping = new DbMapping();
            if (typeSystem == null) return mapping;
            var classes = typeSystem.AllClasses;
            for (int i = 0; i < classes.Count; i++)
            {
                var cls = classes[i];
                if (!cls.Persistent) continue;
                var cm = new ClassMapping { Index = i, Name = cls.Name, Table = (tablePrefix ?? "") + cls.Name };
                var features = cls.AllStructuralFeatures;
                for (int j = 0; j < features.Count; j++)
                {
                    var f = features[j];
                    if (f.IsDerived || !f.Persistent) continue;
                    if (f is IAttribute)
                        cm.Features.Add(new FeatureMapping { Index = j, Name = f.Name, Column = f.Name, ClrType = f.Type?.ObjectType?.AssemblyQualifiedName });
                    else if (f is IAssociationEnd end && end.Multiplicity != null && end.Multiplicity.IsSingle && end.IsStoredInObject)
                        cm.Features.Add(new FeatureMapping { Index = j, Name = f.Name, Column = f.Name, IsSingleEnd = true });
                }
                mapping.Classes.Add(cm);
            }
            return mapping;
        }

        public string ToXml()
        {
            return new XElement("Mapping", Classes.Select(c => new XElement("Class",
                new XAttribute("Index", c.Index), new XAttribute("Name", c.Name), new XAttribute("Table", c.Table),
                c.Features.Select(f => new XElement("Feature",
                    new XAttribute("Index", f.Index), new XAttribute("Name", f.Name), new XAttribute("Column", f.Column),
                    new XAttribute("Kind", f.IsSingleEnd ? "SingleEnd" : "Attribute"),
                    f.ClrType == null ? null : new XAttribute("Type", f.ClrType)))))).ToString();
        }

        /// <summary>The mapping written by ToXml; null when the text is not such a mapping.</summary>
        public static DbMapping FromXml(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml)) return null;
            XElement root;
            try { root = XElement.Parse(xml); }
            catch (System.Xml.XmlException) { return null; }
            if (root.Name != "Mapping") return null;
            var mapping = new DbMapping();
            foreach (var c in root.Elements("Class"))
            {
                var cm = new ClassMapping { Index = (int)c.Attribute("Index"), Name = (string)c.Attribute("Name"), Table = (string)c.Attribute("Table") };
                foreach (var f in c.Elements("Feature"))
                    cm.Features.Add(new FeatureMapping
                    {
                        Index = (int)f.Attribute("Index"),
                        Name = (string)f.Attribute("Name"),
                        Column = (string)f.Attribute("Column"),
                        IsSingleEnd = (string)f.Attribute("Kind") == "SingleEnd",
                        ClrType = (string)f.Attribute("Type")
                    });
                mapping.Classes.Add(cm);
            }
            return mapping;
        }
    }

    /// <summary>
    /// Reads and writes objects in the class tables of a mapping, over one database connection.
    /// </summary>
    public class ObjectTableStore
    {
        private readonly IDatabase _db;
        private readonly string _prefix;

        public ObjectTableStore(IDatabase database, string tablePrefix)
        {
            _db = database;
            _prefix = tablePrefix ?? "";
        }

        public string MappingTable => _prefix + "ECO_ORMAPPING";
        public string KeyTable => _prefix + "ECO_KEY";

        /// <summary>True when the table can be queried (provider-neutral probe).</summary>
        public bool TableExists(string table)
        {
            var q = _db.GetQuery();
            try
            {
                q.AssignSqlText("select 1 from " + table + " where 1=0");
                q.Open();
                q.Close();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally { _db.ReleaseQuery(q); }
        }

        /// <summary>The columns of a table (read from an empty result).</summary>
        public HashSet<string> ColumnsOf(string table)
        {
            var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var q = _db.GetQuery();
            try
            {
                q.AssignSqlText("select * from " + table + " where 1=0");
                q.Open();
                for (int i = 0; i < q.FieldCount; i++) columns.Add(q.FieldName(i));
                q.Close();
            }
            finally { _db.ReleaseQuery(q); }
            return columns;
        }

        public void Exec(string sql)
        {
            var q = _db.GetExecQuery();
            try
            {
                q.AssignSqlText(sql);
                q.ExecSql();
            }
            finally { _db.ReleaseExecQuery(q); }
        }

        public DbMapping ReadMapping()
        {
            if (!TableExists(MappingTable)) return null;
            var q = _db.GetQuery();
            try
            {
                q.AssignSqlText("select ECO_ORMAPPING from " + MappingTable);
                q.Open();
                var text = q.Eof ? null : q[0].AsString;
                q.Close();
                return DbMapping.FromXml(text);
            }
            finally { _db.ReleaseQuery(q); }
        }

        public void WriteMapping(DbMapping mapping)
        {
            if (!TableExists(MappingTable)) Exec("create table " + MappingTable + " (id int, ECO_ORMAPPING text)");
            if (!TableExists(KeyTable))
            {
                Exec("create table " + KeyTable + " (id int, NextKey int)");
                Exec("insert into " + KeyTable + " (id, NextKey) values (0, 1)");
            }
            Exec("delete from " + MappingTable);
            var q = _db.GetExecQuery();
            try
            {
                q.AssignSqlText("insert into " + MappingTable + " (id, ECO_ORMAPPING) values (0, :m)");
                q.ParamByName("m").Value = mapping.ToXml();
                q.ExecSql();
            }
            finally { _db.ReleaseExecQuery(q); }
        }

        public static string CreateTableSql(ClassMapping cm) =>
            "create table " + cm.Table + " (ECO_ID int primary key" + string.Concat(cm.Features.Select(f => ", " + Quote(f.Column))) + ")";

        public static string Quote(string name) => "[" + name + "]";

        /// <summary>The keys of the objects stored for the class.</summary>
        public ObjectIdList FetchAllIds(ClassMapping cm, int classId)
        {
            var ids = new ObjectIdList();
            if (cm == null || !TableExists(cm.Table)) return ids;
            var q = _db.GetQuery();
            try
            {
                q.AssignSqlText("select ECO_ID from " + cm.Table);
                q.Open();
                while (!q.Eof)
                {
                    ids.Add(new ObjectId(q[0].AsInt32, classId));
                    q.Next();
                }
                q.Close();
            }
            finally { _db.ReleaseQuery(q); }
            return ids;
        }

        public void Fetch(DbMapping mapping, IEnumerable<ObjectId> ids, Datablock block)
        {
            foreach (var group in ids.Where(i => i != null).GroupBy(i => i.ClassId))
            {
                var cm = mapping.ByIndex(group.Key);
                if (cm == null || !TableExists(cm.Table)) continue;
                int memberCount = cm.Features.Count == 0 ? 0 : cm.Features.Max(f => f.Index) + 1;
                foreach (var chunk in group.Select((id, n) => new { id, n }).GroupBy(x => x.n / 500, x => x.id))
                {
                    var keys = chunk.Select(i => Convert.ToInt32(i.Key, CultureInfo.InvariantCulture)).ToList();
                    var q = _db.GetQuery();
                    try
                    {
                        q.AssignSqlText("select * from " + cm.Table + " where ECO_ID in (" + string.Join(",", keys.Select((k, n) => ":k" + n)) + ")");
                        for (int n = 0; n < keys.Count; n++)
                            q.ParamByName("k" + n).Value = keys[n];
                        q.Open();
                        while (!q.Eof)
                        {
                            var oc = new ObjectContents(new ObjectId(q.FieldByName("ECO_ID").AsInt32, group.Key), memberCount);
                            foreach (var f in cm.Features)
                            {
                                var raw = q.FieldByName(f.Column).Value;
                                oc.SetMember(f.Index, f.IsSingleEnd ? (object)new SingleAssociationEnd(ParseRef(mapping, raw as string)) : FromDb(raw, f.ClrType));
                            }
                            block.Add(oc);
                            q.Next();
                        }
                        q.Close();
                    }
                    finally { _db.ReleaseQuery(q); }
                }
            }
        }

        /// <summary>
        /// Writes the block (call inside a transaction); new objects get keys from the key table,
        /// unless they come with a stored key (a copy of another database's object), which they keep.
        /// </summary>
        public IdTranslationList Update(DbMapping mapping, Datablock block)
        {
            var translations = new IdTranslationList();
            var newKeys = new Dictionary<ObjectId, ObjectId>();
            foreach (var oc in block.Where(o => o.ExistenceState == ExistenceState.New))
            {
                if (oc.ObjectId.IsStorageId && Convert.ToInt64(oc.ObjectId.Key, CultureInfo.InvariantCulture) > 0)
                {
                    newKeys[oc.ObjectId] = oc.ObjectId;
                    Exec("update " + KeyTable + " set NextKey=" + Convert.ToString(Convert.ToInt64(oc.ObjectId.Key) + 1, CultureInfo.InvariantCulture) + " where id=0 and NextKey<=" + Convert.ToString(oc.ObjectId.Key, CultureInfo.InvariantCulture));
                    continue;
                }
                var newId = new ObjectId(NextKey(), oc.ObjectId.ClassId);
                newKeys[oc.ObjectId] = newId;
                translations.Add(oc.ObjectId, newId);
            }
            foreach (var oc in block)
            {
                var cm = mapping.ByIndex(oc.ObjectId.ClassId) ?? throw new InvalidOperationException("No table for class index " + oc.ObjectId.ClassId + " (create or evolve the database schema)");
                var q = _db.GetExecQuery();
                try
                {
                    if (oc.ExistenceState == ExistenceState.Deleted)
                    {
                        q.AssignSqlText("delete from " + cm.Table + " where ECO_ID=:id");
                        q.ParamByName("id").Value = Convert.ToInt32(oc.ObjectId.Key, CultureInfo.InvariantCulture);
                        q.ExecSql();
                        continue;
                    }
                    var assigned = cm.Features.Where(f => oc.IsMemberAssigned(f.Index)).ToList();
                    bool isNew = oc.ExistenceState == ExistenceState.New;
                    var key = isNew ? newKeys[oc.ObjectId].Key : Convert.ToInt32(oc.ObjectId.Key, CultureInfo.InvariantCulture);
                    if (isNew)
                        q.AssignSqlText("insert into " + cm.Table + " (ECO_ID" + string.Concat(assigned.Select(f => ", " + Quote(f.Column))) + ") values (:id" + string.Concat(assigned.Select((f, n) => ", :p" + n)) + ")");
                    else if (assigned.Count == 0)
                        continue;
                    else
                        q.AssignSqlText("update " + cm.Table + " set " + string.Join(", ", assigned.Select((f, n) => Quote(f.Column) + "=:p" + n)) + " where ECO_ID=:id");
                    q.ParamByName("id").Value = key;
                    for (int n = 0; n < assigned.Count; n++)
                    {
                        var value = oc.GetMember(assigned[n].Index);
                        q.ParamByName("p" + n).Value = assigned[n].IsSingleEnd ? FormatRef(mapping, value as SingleAssociationEnd, newKeys) : ToDb(value);
                    }
                    q.ExecSql();
                }
                finally { _db.ReleaseExecQuery(q); }
            }
            return translations;
        }

        private int NextKey()
        {
            var q = _db.GetQuery();
            int next;
            try
            {
                q.AssignSqlText("select NextKey from " + KeyTable + " where id=0");
                q.Open();
                next = q.Eof ? 1 : q[0].AsInt32;
                q.Close();
            }
            finally { _db.ReleaseQuery(q); }
            Exec("update " + KeyTable + " set NextKey=" + (next + 1).ToString(CultureInfo.InvariantCulture) + " where id=0");
            return next;
        }

        /// <summary>The next database version, kept in row 1 of the key table so that versions keep rising across restarts.</summary>
        public int NextVersion()
        {
            Exec("insert into " + KeyTable + " (id, NextKey) select 1, 0 where not exists (select 1 from " + KeyTable + " where id=1)");
            Exec("update " + KeyTable + " set NextKey=NextKey+1 where id=1");
            var q = _db.GetQuery();
            try
            {
                q.AssignSqlText("select NextKey from " + KeyTable + " where id=1");
                q.Open();
                return q[0].AsInt32;
            }
            finally { _db.ReleaseQuery(q); }
        }

        private static string FormatRef(DbMapping mapping, SingleAssociationEnd end, Dictionary<ObjectId, ObjectId> newKeys)
        {
            var id = end?.Id;
            if (id == null) return null;
            if (newKeys.TryGetValue(id, out var translated)) id = translated;
            var cm = mapping.ByIndex(id.ClassId);
            return (cm?.Name ?? id.ClassId.ToString(CultureInfo.InvariantCulture)) + "!" + Convert.ToString(id.Key, CultureInfo.InvariantCulture);
        }

        private static ObjectId ParseRef(DbMapping mapping, string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            var bang = text.LastIndexOf('!');
            if (bang <= 0 || !int.TryParse(text.Substring(bang + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var key)) return null;
            var cm = mapping.ByName(text.Substring(0, bang));
            return cm == null ? null : new ObjectId(key, cm.Index);
        }

        private static object ToDb(object value)
        {
            switch (value)
            {
                case null: return null;
                case string _: case int _: case long _: case short _: case byte _: case double _: case float _: case byte[] _: return value;
                case bool b: return b ? 1 : 0;
                case Enum e: return Convert.ToInt32(e, CultureInfo.InvariantCulture);
                default: return DatablockConverter.ConvertValueToString(null, value);
            }
        }

        private static object FromDb(object raw, string clrType)
        {
            if (raw == null) return null;
            var type = clrType == null ? null : Type.GetType(clrType, false);
            if (type == null) return raw;
            var underlying = Nullable.GetUnderlyingType(type) ?? type;
            if (underlying.IsInstanceOfType(raw)) return raw;
            if (underlying.IsEnum) return Enum.ToObject(underlying, Convert.ToInt64(raw, CultureInfo.InvariantCulture));
            if (underlying == typeof(bool)) return raw is string s ? (s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase)) : Convert.ToInt64(raw, CultureInfo.InvariantCulture) != 0;
            if (underlying == typeof(byte[])) return raw as byte[];
            if (raw is string text) return underlying == typeof(string) || underlying == typeof(object) ? text : ConvertText(text, underlying);
            return Convert.ChangeType(raw, underlying, CultureInfo.InvariantCulture);
        }

        private static object ConvertText(string text, Type type)
        {
            if (type == typeof(DateTime)) return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (type == typeof(TimeSpan)) return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(Guid)) return Guid.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
