// Stand-in for the modelling framework's data representation (not available here): object ids,
// the contents of one object as an array of member values, and the Datablock that carries many
// objects' contents between the object space, the persistence mappers and the wire (WCF, Web API).
// All of it is data-contract serializable; member values are primitives, byte[], DateTime or the
// association-end types below (an enum value is held as its number).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Eco.DataRepresentation
{
    /// <summary>Whether an object exists, as seen by a cache or a datablock.</summary>
    [DataContract]
    public enum ExistenceState
    {
        [EnumMember] NotLoaded,
        [EnumMember] Loaded,
        [EnumMember] New,
        [EnumMember] Deleted,
        [EnumMember] NonExistent
    }

    /// <summary>Whether a member value is saved in the database.</summary>
    [DataContract]
    public enum PersistenceState
    {
        [EnumMember] Persistent,
        [EnumMember] Modified,
        [EnumMember] Transient
    }

    /// <summary>
    /// Identity of one object: the class (index in the type system's class list) and a key that is
    /// unique within the database (an int for stored objects, a Guid-like string for new ones).
    /// Equal when class and key are equal, so it works as a dictionary key.
    /// </summary>
    [DataContract]
    [KnownType(typeof(Guid))]
    public class ObjectId : IEquatable<ObjectId>
    {
        public ObjectId() { }

        public ObjectId(object key, int classId)
        {
            Key = key;
            ClassId = classId;
        }

        [DataMember] public object Key { get; set; }
        [DataMember] public int ClassId { get; set; }

        public bool IsStorageId => Key is int || Key is long;

        public bool Equals(ObjectId other)
        {
            if (ReferenceEquals(other, null)) return false;
            return ClassId == other.ClassId && Equals(Key, other.Key);
        }

        public override bool Equals(object obj) => Equals(obj as ObjectId);

        public override int GetHashCode() => (Key?.GetHashCode() ?? 0) ^ (ClassId * 397);

        public override string ToString() => ClassId + "!" + Key;

        public static bool operator ==(ObjectId a, ObjectId b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !(a == b);
    }

    /// <summary>An ordered list of object ids.</summary>
    [CollectionDataContract(ItemName = "Id")]
    public class ObjectIdList : List<ObjectId>
    {
        public ObjectIdList() { }
        public ObjectIdList(int capacity) : base(capacity) { }
        public ObjectIdList(IEnumerable<ObjectId> ids) : base(ids) { }
    }

    /// <summary>An unordered set of object ids.</summary>
    [CollectionDataContract(ItemName = "Id")]
    public class ObjectIdCollection : ICollection<ObjectId>
    {
        private readonly HashSet<ObjectId> _ids = new HashSet<ObjectId>();

        public ObjectIdCollection() { }
        public ObjectIdCollection(IEnumerable<ObjectId> ids) { foreach (var id in ids) Add(id); }

        public int Count => _ids.Count;
        public bool IsReadOnly => false;
        public void Add(ObjectId item) { if (item != null) _ids.Add(item); }
        public void Clear() => _ids.Clear();
        public bool Contains(ObjectId item) => item != null && _ids.Contains(item);
        public void CopyTo(ObjectId[] array, int arrayIndex) => _ids.CopyTo(array, arrayIndex);
        public bool Remove(ObjectId item) => item != null && _ids.Remove(item);
        public IEnumerator<ObjectId> GetEnumerator() => _ids.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The value of a single-valued association end stored in the object.</summary>
    [DataContract]
    public class SingleAssociationEnd
    {
        public SingleAssociationEnd() { }
        public SingleAssociationEnd(ObjectId id, int orderNo = -1)
        {
            Id = id;
            OrderNo = orderNo;
        }

        [DataMember] public ObjectId Id { get; set; }
        /// <summary>Position in an ordered association; -1 means no order.</summary>
        [DataMember] public int OrderNo { get; set; } = -1;
    }

    /// <summary>A single-valued end that is stored in the object at the other end.</summary>
    [DataContract]
    public class IndirectSingleAssociationEnd : SingleAssociationEnd
    {
        public IndirectSingleAssociationEnd() { }
        public IndirectSingleAssociationEnd(ObjectId id) : base(id) { }
    }

    /// <summary>The value of a multi-valued association end: the ids at the other end.</summary>
    [DataContract]
    public class MultiAssociationEnd
    {
        public MultiAssociationEnd() { }
        public MultiAssociationEnd(IEnumerable<ObjectId> ids) { Ids.AddRange(ids); }

        [DataMember] public ObjectIdList Ids { get; set; } = new ObjectIdList();
    }

    /// <summary>A multi-valued end reached through link objects.</summary>
    [DataContract]
    public class IndirectMultiAssociationEnd : MultiAssociationEnd
    {
        public IndirectMultiAssociationEnd() { }
        public IndirectMultiAssociationEnd(IEnumerable<ObjectId> ids) : base(ids) { }
    }

    /// <summary>
    /// The contents of one object: its id, its existence state and one slot per structural
    /// feature of its class (index = position in the class's AllStructuralFeatures). A slot is
    /// either unassigned (not carried) or holds a value (null allowed).
    /// </summary>
    [DataContract]
    [KnownType(typeof(SingleAssociationEnd))]
    [KnownType(typeof(IndirectSingleAssociationEnd))]
    [KnownType(typeof(MultiAssociationEnd))]
    [KnownType(typeof(IndirectMultiAssociationEnd))]
    [KnownType(typeof(ObjectId))]
    [KnownType(typeof(byte[]))]
    [KnownType(typeof(DateTime))]
    [KnownType(typeof(DateTime?))]
    [KnownType(typeof(TimeSpan))]
    [KnownType(typeof(Guid))]
    [KnownType(typeof(decimal))]
    public class ObjectContents
    {
        [DataMember] private object[] _members = new object[0];
        [DataMember] private bool[] _assigned = new bool[0];

        public ObjectContents() { }

        public ObjectContents(ObjectId objectId, int memberCount)
        {
            ObjectId = objectId;
            EnsureSize(memberCount);
        }

        [DataMember] public ObjectId ObjectId { get; set; }
        [DataMember] public ExistenceState ExistenceState { get; set; } = ExistenceState.Loaded;

        public int MemberCount => _members.Length;

        public bool IsMemberAssigned(int index) => index >= 0 && index < _assigned.Length && _assigned[index];

        public object GetMember(int index) => IsMemberAssigned(index) ? _members[index] : null;

        public void SetMember(int index, object value)
        {
            EnsureSize(index + 1);
            _members[index] = value is Enum ? Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType())) : value;
            _assigned[index] = true;
        }

        public void EnsureSize(int memberCount)
        {
            if (memberCount <= _members.Length) return;
            Array.Resize(ref _members, memberCount);
            Array.Resize(ref _assigned, memberCount);
        }

        public IEnumerable<int> AssignedMembers() => Enumerable.Range(0, _members.Length).Where(IsMemberAssigned);
    }

    /// <summary>The contents of many objects, in order.</summary>
    [CollectionDataContract(ItemName = "Object")]
    public class Datablock : IEnumerable<ObjectContents>
    {
        private readonly List<ObjectContents> _list;

        public Datablock() { _list = new List<ObjectContents>(); }
        public Datablock(int capacity) { _list = new List<ObjectContents>(Math.Max(0, capacity)); }

        /// <summary>The objects of the block; callers add and remove directly.</summary>
        public List<ObjectContents> List => _list;

        public int Count => _list.Count;

        public ObjectContents this[int index] => _list[index];

        public void Add(ObjectContents contents) => _list.Add(contents);

        public void AddRange(IEnumerable<ObjectContents> contents) => _list.AddRange(contents);

        public ObjectContents Find(ObjectId id) => _list.FirstOrDefault(oc => oc.ObjectId == id);

        public IEnumerator<ObjectContents> GetEnumerator() => _list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>One translation: the temporary id a new object had, and its stored id.</summary>
    [DataContract]
    public class IdTranslation
    {
        public IdTranslation() { }
        public IdTranslation(ObjectId oldId, ObjectId newId)
        {
            OldId = oldId;
            NewId = newId;
        }

        [DataMember] public ObjectId OldId { get; set; }
        [DataMember] public ObjectId NewId { get; set; }
    }

    /// <summary>The ids that an update gave to new objects.</summary>
    [CollectionDataContract(ItemName = "Translation")]
    public class IdTranslationList : List<IdTranslation>
    {
        public void Add(ObjectId oldId, ObjectId newId) => Add(new IdTranslation(oldId, newId));

        public ObjectId TranslateToNewId(ObjectId oldId) => this.FirstOrDefault(t => t.OldId == oldId)?.NewId ?? oldId;
    }
}
