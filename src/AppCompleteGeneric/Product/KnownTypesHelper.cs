using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace AppCompleteGeneric
{
    /// <summary>
    /// Supplies the extra types the data contract serializer must know for the admin service's
    /// messages and the stored commit blocks (CommitBlockSerielizable, MDrivenSyncBlock,
    /// BinarySerializer): a commit block is two Datablocks, whose entries hold ids, attribute
    /// values and association ends typed as base classes or object. Named by
    /// [ServiceKnownType("GetKnownTypes", typeof(KnownTypesHelper))].
    /// </summary>
    public static class KnownTypesHelper
    {
        static readonly Lazy<Type[]> _knownTypes = new Lazy<Type[]>(CollectKnownTypes);

        /// <summary>
        /// The provider argument is what WCF passes (the contract or type carrying the attribute);
        /// the list is the same for every caller, so null is fine.
        /// </summary>
        public static IEnumerable<Type> GetKnownTypes(ICustomAttributeProvider provider)
        {
            return _knownTypes.Value;
        }

        private static Type[] CollectKnownTypes()
        {
            var result = new List<Type>();

            // The data-representation classes of the persistence layer: every serializable class
            // or enum in the Datablock's namespace, so subclasses met through a base-typed member
            // are accepted.
            var datablockType = typeof(Eco.DataRepresentation.Datablock);
            foreach (var t in SafeGetTypes(datablockType.Assembly))
            {
                if (t.Namespace == datablockType.Namespace && t.IsPublic && !t.IsGenericTypeDefinition && IsSerializable(t))
                    result.Add(t);
            }

            // Attribute values stored as object: the data contract serializer knows the
            // primitives, arrays of them are added here.
            result.Add(typeof(object[]));
            result.Add(typeof(string[]));
            result.Add(typeof(int[]));
            result.Add(typeof(DateTime?));
            result.Add(typeof(Guid));
            result.Add(typeof(TimeSpan));
            result.Add(typeof(DateTimeOffset));

            // The product's own message types.
            result.Add(typeof(CommitBlockSerielizable));
            result.Add(typeof(MDrivenSyncBlock));
            result.Add(typeof(ServerSideJobDefinition));
            result.Add(typeof(PortalPushConfiguration));

            return result.Distinct().ToArray();
        }

        private static bool IsSerializable(Type t)
        {
            if (t.IsInterface)
                return false;
            if (t.IsEnum)
                return true;
            if (t.IsAbstract)
                return false;
            return t.IsDefined(typeof(DataContractAttribute), false) || t.IsDefined(typeof(CollectionDataContractAttribute), false) || t.IsSerializable;
        }

        private static IEnumerable<Type> SafeGetTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException x)
            {
                return x.Types.Where(t => t != null);
            }
        }
    }
}
