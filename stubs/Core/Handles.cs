// Stand-in for the modelling framework's handle helpers (not available here): a rendered row of
// a handle (tuple) with the descriptor of its columns, and the pool-override hook through which
// the server hands out its own pooled EcoSpaces.
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Eco.Handles
{
    /// <summary>Lets the server hand out and take back pooled EcoSpaces of a given type.</summary>
    public interface IEcoSpacePoolOverride
    {
        EcoSpace GetEcoSpace(Type ecoSpaceType);
        void ReturnEcoSpace(EcoSpace ecoSpace);
    }

    /// <summary>The owner of rendered tuples: describes their columns.</summary>
    public class RenderedTupleOwner
    {
        private readonly List<PropertyDescriptor> columns = new List<PropertyDescriptor>();

        public PropertyDescriptorCollection TupleDescriptor => new PropertyDescriptorCollection(columns.ToArray());

        public void AddColumn(string name, Type type)
        {
            columns.Add(new TupleColumnDescriptor(name, type));
        }

        private class TupleColumnDescriptor : PropertyDescriptor
        {
            private readonly Type type;

            public TupleColumnDescriptor(string name, Type type) : base(name, null) { this.type = type ?? typeof(object); }

            public override Type ComponentType => typeof(RenderedTuple);
            public override bool IsReadOnly => false;
            public override Type PropertyType => type;
            public override bool CanResetValue(object component) { return false; }
            public override void ResetValue(object component) { }
            public override bool ShouldSerializeValue(object component) { return false; }

            public override object GetValue(object component)
            {
                object v = null;
                (component as RenderedTuple)?.Values.TryGetValue(Name, out v);
                return v;
            }

            public override void SetValue(object component, object value)
            {
                if (component is RenderedTuple t) t.Values[Name] = value;
            }
        }
    }

    /// <summary>One rendered row: values by column name.</summary>
    public class RenderedTuple
    {
        public RenderedTuple(RenderedTupleOwner owner) { Owner = owner; }

        public RenderedTupleOwner Owner { get; }
        public Dictionary<string, object> Values { get; } = new Dictionary<string, object>();
    }
}
