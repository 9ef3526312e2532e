/*
 * Holds plain data for per-class statistics: an instance count, summaries of single and multi
 * links, and one attribute with its range and example values. The *Safe properties turn nullable
 * values into strings and yield null when the source is missing, so views can bind them without
 * their own null checks.
 */
namespace AppCompleteGeneric
{
    //BEGIN PAGE MANUAL includes
    using Eco;
    using Eco.Web;
	using Eco.Handles;
    using System.Collections.Generic;

    //END PAGE MANUAL includes
    public class StatsVM//[class]
    {
        public string ClassName { get; set; }
        public int Count { get; set; }
        public List<StatsMultilink> Multilinks { get ; set ; }
        public List<StatsSinglelink> Singlelinks { get; set ; }
        public StatsAttribute TheAttribute { get ; set ; }
        /// <summary>
        /// Returns null when no attribute has been assigned, rather than throwing.
        /// </summary>
        public string TheAttributeNameSafe => TheAttribute?.Name ;
    }
    public class StatsAttribute//[manual]
    {
        public string Name { get; set; }
        /// <summary>
        /// The internal setters on MaxValue and MinValue mean only code in the same assembly can
        /// fill them, while views read them through the *Safe strings.
        /// </summary>
        public object MaxValue { get; internal set; }
        public object MinValue { get;internal set; }
        public string MaxValueSafe => MaxValue?.ToString();
        public string MinValueSafe => MinValue?.ToString();
        /// <summary>
        /// Both lists start out empty, never null, so callers can add to them directly.
        /// </summary>
        public List<AttributeExampleValue> AttributeExampleValues =new List<AttributeExampleValue>();
        public List<AttributeExampleDataLength> AttributeExampleDataLengths =new List<AttributeExampleDataLength>();
    }
    public class AttributeExampleDataLength//[manual]
    {
        public object Value { get; set ; }
        public int Count { get; set; }
        public string ValueSafe => Value?.ToString();
    }
    public class AttributeExampleValue//[manual]
    {
        public object Value { get; set ; }
        public int Count { get; set; }
        public string ValueSafe => Value?.ToString();
    }
    public class StatsSinglelink//[class]
    {
        public string Name{ get; set; }
        public string TargetClass { get; set; }
        /// <summary>
        /// Unassigned and Assigned count how many instances leave this link empty and how many set
        /// it.
        /// </summary>
        public int Unassigned { get; set; }
        public int Assigned { get; internal set; }
    }
    public class StatsMultilink//[class]
    {
        public string Name{ get; set; }
        public string TargetClass { get; set; }
        public int Max { get; set; }
        public int Min { get; set; }
        public int Avg { get; set; }
    }
}
