using System;
using System.Collections;
using System.Collections.Generic;
using Eco.ObjectRepresentation;

namespace AppCompleteGeneric
{
    /// <summary>
    /// The list behind a multi link of the admin model (for example ACApplication.ACApplicationVersion).
    /// It keeps the single link at the other end in step: adding an object sets that object's
    /// link to the owner, removing it clears the link. The single-link setters on the other side
    /// call back into this list, so the two ends agree whichever end is changed.
    /// </summary>
    public class AdminModelLinkList<T> : IEcoList<T>, IList where T : class
    {
        private readonly List<T> _items = new List<T>();
        private readonly object _owner;
        private readonly Func<T, object> _getOpposite;
        private readonly Action<T, object> _setOpposite;

        /// <param name="owner">The object holding this multi link.</param>
        /// <param name="getOpposite">Reads the single link of an element (the other end).</param>
        /// <param name="setOpposite">Writes the single link of an element (the other end).</param>
        public AdminModelLinkList(object owner, Func<T, object> getOpposite, Action<T, object> setOpposite)
        {
            _owner = owner;
            _getOpposite = getOpposite;
            _setOpposite = setOpposite;
        }

        public int Count
        {
            get
            {
                Prune();
                return _items.Count;
            }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public T this[int index]
        {
            get
            {
                Prune();
                return _items[index];
            }
            set
            {
                Prune();
                var old = _items[index];
                if (ReferenceEquals(old, value))
                    return;
                if (value != null && _items.Contains(value))
                    throw new InvalidOperationException("The object is already in this list");
                _items[index] = value;
                Unlink(old);
                Link(value);
            }
        }

        public void Add(T item)
        {
            Prune();
            if (item == null || _items.Contains(item))
                return;
            _items.Add(item);
            Link(item);
        }

        public void Insert(int index, T item)
        {
            Prune();
            if (item == null || _items.Contains(item))
                return;
            _items.Insert(index, item);
            Link(item);
        }

        public bool Remove(T item)
        {
            if (item == null || !_items.Remove(item))
                return false;
            Unlink(item);
            return true;
        }

        public void RemoveAt(int index)
        {
            Prune();
            var item = _items[index];
            _items.RemoveAt(index);
            Unlink(item);
        }

        public void Clear()
        {
            var old = _items.ToArray();
            _items.Clear();
            foreach (var item in old)
                Unlink(item);
        }

        public bool Contains(T item)
        {
            Prune();
            return _items.Contains(item);
        }

        public int IndexOf(T item)
        {
            Prune();
            return _items.IndexOf(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            Prune();
            _items.CopyTo(array, arrayIndex);
        }

        public T[] ToArray()
        {
            Prune();
            return _items.ToArray();
        }

        /// <summary>
        /// Enumerates a copy, so the loop body may change the link (for example delete the
        /// objects it visits).
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            return ((IEnumerable<T>)ToArray()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Deleted objects leave the link: they are dropped (and their end of the link cleared)
        /// the next time the list is used.
        /// </summary>
        private void Prune()
        {
            for (var i = _items.Count - 1; i >= 0; i--)
            {
                var item = _items[i];
                var eco = item as IEcoObject;
                if (eco != null && eco.AsIObject().Deleted)
                {
                    _items.RemoveAt(i);
                    Unlink(item);
                }
            }
        }

        private void Link(T item)
        {
            if (item != null && !ReferenceEquals(_getOpposite(item), _owner))
                _setOpposite(item, _owner);
        }

        private void Unlink(T item)
        {
            if (item != null && ReferenceEquals(_getOpposite(item), _owner))
                _setOpposite(item, null);
        }

        #region IList (untyped access used by the framework's generic code)

        bool IList.IsFixedSize
        {
            get { return false; }
        }

        object ICollection.SyncRoot
        {
            get { return ((ICollection)_items).SyncRoot; }
        }

        bool ICollection.IsSynchronized
        {
            get { return false; }
        }

        object IList.this[int index]
        {
            get { return this[index]; }
            set { this[index] = (T)value; }
        }

        int IList.Add(object value)
        {
            Add((T)value);
            return _items.IndexOf((T)value);
        }

        bool IList.Contains(object value)
        {
            return value is T && Contains((T)value);
        }

        int IList.IndexOf(object value)
        {
            return value is T ? IndexOf((T)value) : -1;
        }

        void IList.Insert(int index, object value)
        {
            Insert(index, (T)value);
        }

        void IList.Remove(object value)
        {
            if (value is T)
                Remove((T)value);
        }

        void ICollection.CopyTo(Array array, int index)
        {
            Prune();
            ((ICollection)_items).CopyTo(array, index);
        }

        #endregion
    }

    public static class AdminModelLinks
    {
        /// <summary>Sets a single link and moves the object from the old owner's list to the new one's; false when it was set already.</summary>
        public static bool SetSingleEnd<TOwner, T>(ref TOwner field, TOwner value, T item, Func<TOwner, IEcoList<T>> list) where TOwner : class
        {
            if (ReferenceEquals(field, value))
                return false;
            var old = field;
            field = value;
            if (old != null)
                list(old).Remove(item);
            if (value != null)
                list(value).Add(item);
            return true;
        }
    }
}
