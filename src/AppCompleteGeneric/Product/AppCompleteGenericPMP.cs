using System;
using System.Collections.Generic;
using System.Linq;
using AppCompleteGenericCommon;
using Eco.ObjectRepresentation;
using Eco.Persistence;
using Eco.Services;
using Eco.UmlRt;
using DatabaseIdentity = MDriven.MDrivenServer.DatabaseIdentity;

namespace AppCompleteGeneric
{
    /// <summary>
    /// Persistence mapper provider of the admin database for the server's clients: served over
    /// WCF by AppCompleteGenericPMPWCF and over Web API by Admin_WebApi and ServiceAdmin_WebApi.
    /// Also holds the server-wide helpers around the SQL mappers (inherited
    /// GetConfiguredSQLPMapper, InitAlternateConnection) and the data statistics of a model.
    /// </summary>
    public class AppCompleteGenericPMP : CommonPMPBase
    {
        public AppCompleteGenericPMP()
            : base()
        {
        }

        public static AppCompleteGenericPMP Instance
        {
            get { return GetInstance<AppCompleteGenericPMP>(); }
        }

        public override DatabaseIdentity DatabaseIdentity
        {
            get { return DatabaseIdentity.Admin; }
        }

        protected override ITypeSystemService CreateTypeSystemService()
        {
            return AppCompleteAdminEcoSpace.GetTypeSystemService();
        }

        #region Statistics of the data (Data_A0/InstanceStats, ProduceStatsFile)

        /// <summary>
        /// How many examples of attribute values and value lengths are listed.
        /// </summary>
        const int MaxExamples = 20;

        /// <summary>
        /// Figures about the stored objects of one class of the space's model: how many there are,
        /// for each single link how many are set, for each multi link the smallest, largest and
        /// average number of linked objects, and, when membername names an attribute, its smallest
        /// and largest value and its most frequent values and lengths. An unknown class gives a
        /// StatsVM with only the name.
        /// </summary>
        public static StatsVM LookUpStatValuesForMember(IEcoServiceProvider ecoSpace, string classname, string membername = "")
        {
            var result = new StatsVM()
            {
                ClassName = classname,
                Multilinks = new List<StatsMultilink>(),
                Singlelinks = new List<StatsSinglelink>()
            };
            var typeSystem = ecoSpace.GetEcoService<ITypeSystemService>().TypeSystem;
            var iclass = typeSystem.GetClassifierByName(classname) as IClass;
            if (iclass == null)
                return result;

            var all = EcoServiceHelper.GetOclService(ecoSpace).Evaluate(classname + ".allInstances") as IObjectList;
            var objects = all == null ? new List<IObject>() : all.Cast<IObject>().ToList();
            result.Count = objects.Count;

            foreach (IStructuralFeature feature in iclass.AllStructuralFeatures)
            {
                if (feature is IAssociationEnd)
                    AddLinkStats(result, feature, objects);
                else if (feature is IAttribute && feature.Name == membername)
                    result.TheAttribute = AttributeStats(feature, objects);
            }
            return result;
        }

        private static void AddLinkStats(StatsVM result, IStructuralFeature end, List<IObject> objects)
        {
            var target = end.Type_ == null ? "" : end.Type_.Name;
            var counts = new List<int>();
            int assigned = 0;
            bool isMulti = false;
            foreach (var o in objects)
            {
                var value = ValueOf(o, end);
                if (value is IObjectList)
                {
                    isMulti = true;
                    counts.Add((value as IObjectList).Count);
                }
                else if (value != null)
                    assigned++;
            }

            if (isMulti)
            {
                result.Multilinks.Add(new StatsMultilink()
                {
                    Name = end.Name,
                    TargetClass = target,
                    Max = counts.Count == 0 ? 0 : counts.Max(),
                    Min = counts.Count == 0 ? 0 : counts.Min(),
                    Avg = counts.Count == 0 ? 0 : (int)Math.Round(counts.Average())
                });
            }
            else
            {
                result.Singlelinks.Add(new StatsSinglelink()
                {
                    Name = end.Name,
                    TargetClass = target,
                    Assigned = assigned,
                    Unassigned = objects.Count - assigned
                });
            }
        }

        private static StatsAttribute AttributeStats(IStructuralFeature attribute, List<IObject> objects)
        {
            var stats = new StatsAttribute() { Name = attribute.Name };
            var values = objects.Select(o => ValueOf(o, attribute)).Where(v => v != null).ToList();
            var comparable = values.OfType<IComparable>().ToList();
            if (comparable.Count > 0)
            {
                stats.MinValue = comparable.Aggregate((a, b) => SafeCompare(a, b) <= 0 ? a : b);
                stats.MaxValue = comparable.Aggregate((a, b) => SafeCompare(a, b) >= 0 ? a : b);
            }
            foreach (var g in values.GroupBy(v => v).OrderByDescending(g => g.Count()).Take(MaxExamples))
                stats.AttributeExampleValues.Add(new AttributeExampleValue() { Value = g.Key, Count = g.Count() });
            foreach (var g in values.GroupBy(v => v.ToString().Length).OrderByDescending(g => g.Count()).Take(MaxExamples))
                stats.AttributeExampleDataLengths.Add(new AttributeExampleDataLength() { Value = g.Key, Count = g.Count() });
            return stats;
        }

        private static int SafeCompare(IComparable a, object b)
        {
            try
            {
                return a.CompareTo(b);
            }
            catch (ArgumentException)
            {
                return string.CompareOrdinal(a.ToString(), b.ToString());
            }
        }

        private static object ValueOf(IObject o, IStructuralFeature feature)
        {
            var property = o.Properties[feature];
            if (property.UmlType is ICollectionType)
                return property.GetAsCollection();
            var value = property.AsObject;
            if (value is IEcoObject && (value as IEcoObject).AsIObject().IsNullInstance)
                return null;
            return value;
        }

        #endregion
    }

    /// <summary>
    /// Persistence mapper provider of the admin database for the server's own admin spaces.
    /// Kept apart from AppCompleteGenericPMP, so that a mapper found broken from inside the server
    /// (ReCreateDueToErrors) is rebuilt without touching the one that serves clients.
    /// </summary>
    public class PMPForAdmin : CommonPMPBase
    {
        public PMPForAdmin()
            : base()
        {
        }

        public static PMPForAdmin Instance
        {
            get { return GetInstance<PMPForAdmin>(); }
        }

        public override DatabaseIdentity DatabaseIdentity
        {
            get { return DatabaseIdentity.Admin; }
        }

        protected override ITypeSystemService CreateTypeSystemService()
        {
            return AppCompleteAdminEcoSpace.GetTypeSystemService();
        }
    }
}
