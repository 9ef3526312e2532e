// Stand-in for the modelling framework's handle helpers (not available here): a rendered row of
// a handle (tuple) with the descriptor of its columns, and the pool-override hook through which
// the server hands out its own pooled EcoSpaces.
using System;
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
        public PropertyDescriptorCollection TupleDescriptor => PropertyDescriptorCollection.Empty;
    }

    /// <summary>One rendered row.</summary>
    public class RenderedTuple
    {
        public RenderedTupleOwner Owner { get; }
    }
}
