// Stand-in for the modelling framework's datablock converter (not available here): turns a
// Datablock into XML and back, using the type system for class and member names, and converts
// single attribute values to and from invariant strings. The XML of the stand-in:
//   <Datablock>
//     <Object Class="ClassName" Id="key" State="Loaded">           (IdToNodeEvent may write the key)
//       <AttributeName>invariant string</AttributeName>            (absent member = not carried)
//       <AttributeName Null="true"/>                                (null value)
//       <SingleEndName Type="OtherClassName">key</SingleEndName>   (IdToNodeEvent may write it)
//     </Object>
//   </Datablock>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Eco.DataRepresentation;
using Eco.UmlRt;

namespace Eco.Persistence
{
    /// <summary>
    /// ConvertToXml finds each object's class by its ClassId position in AllClasses. It writes
    /// every assigned member, or every member when includeUnassigned is set, that
    /// ExportFeatureFilter lets through, and it skips single ends whose Id is null. When
    /// IdToNodeEvent is set, it may rewrite the object's key text, and for ends it replaces the
    /// default Type and key output. ConvertToDatablock reverses this by class name: it throws on an
    /// unknown class, skips member elements it cannot match, and reads keys that parse as int as
    /// int. Both directions use the static ConvertValueToString and ConvertValueFromString pair for
    /// attribute text.
    /// </summary>
    public class DatablockConverter
    {
        public delegate void IdToNodeHandler(ObjectId id, XElement node);

        public delegate bool ExportFeatureFilterHandler(IStructuralFeature structuralFeature);

        private readonly IEcoTypeSystem _typeSystem;

        public DatablockConverter(IEcoTypeSystem typeSystem)
        {
            _typeSystem = typeSystem ?? throw new ArgumentNullException(nameof(typeSystem));
        }

        /// <summary>Writes a reference (default: Type = class name, value = key).</summary>
        public event IdToNodeHandler IdToNodeEvent;

        /// <summary>Return false to leave a feature out of the XML.</summary>
        public event ExportFeatureFilterHandler ExportFeatureFilter;

        public XDocument ConvertToXml(Datablock datablock, bool includeUnassigned)
        {
            var root = new XElement("Datablock");
            foreach (var oc in datablock ?? new Datablock())
            {
                var cls = ClassOf(oc.ObjectId.ClassId);
                var key = new XElement("Id", Convert.ToString(oc.ObjectId.Key, CultureInfo.InvariantCulture) ?? "");
                IdToNodeEvent?.Invoke(oc.ObjectId, key);
                var objectNode = new XElement("Object",
                    new XAttribute("Class", cls?.Name ?? oc.ObjectId.ClassId.ToString(CultureInfo.InvariantCulture)),
                    new XAttribute("Id", key.Value),
                    new XAttribute("State", oc.ExistenceState.ToString()));
                root.Add(objectNode);
                if (cls == null) continue;
                for (int i = 0; i < cls.AllStructuralFeatures.Count; i++)
                {
                    var feature = cls.AllStructuralFeatures[i];
                    if (!oc.IsMemberAssigned(i) && !includeUnassigned) continue;
                    if (ExportFeatureFilter != null && !ExportFeatureFilter(feature)) continue;
                    var value = oc.GetMember(i);
                    if (feature is IAttribute attribute)
                    {
                        var node = new XElement(feature.Name);
                        if (value == null) node.Add(new XAttribute("Null", "true"));
                        else node.Value = ConvertValueToString(attribute, value);
                        objectNode.Add(node);
                    }
                    else if (value is SingleAssociationEnd end && end.Id != null)
                    {
                        var node = new XElement(feature.Name);
                        objectNode.Add(node);
                        if (IdToNodeEvent != null)
                            IdToNodeEvent(end.Id, node);
                        else
                        {
                            node.Add(new XAttribute("Type", ClassOf(end.Id.ClassId)?.Name ?? ""));
                            node.Value = Convert.ToString(end.Id.Key, CultureInfo.InvariantCulture);
                        }
                    }
                }
            }
            return new XDocument(root);
        }

        public Datablock ConvertToDatablock(XDocument document)
        {
            var block = new Datablock();
            if (document?.Root == null) return block;
            foreach (var objectNode in document.Root.Elements("Object"))
            {
                var cls = ClassByName((string)objectNode.Attribute("Class"));
                if (cls == null) throw new InvalidOperationException("Unknown class in datablock XML: " + (string)objectNode.Attribute("Class"));
                var oc = new ObjectContents(new ObjectId(KeyFrom((string)objectNode.Attribute("Id")), IndexOf(cls)), cls.AllStructuralFeatures.Count);
                if (Enum.TryParse((string)objectNode.Attribute("State") ?? "", out ExistenceState state)) oc.ExistenceState = state;
                foreach (var memberNode in objectNode.Elements())
                {
                    var feature = cls.AllStructuralFeatures.GetItemByName(memberNode.Name.LocalName);
                    if (feature == null) continue;
                    int index = IndexOf(cls, feature);
                    if ((string)memberNode.Attribute("Null") == "true")
                        oc.SetMember(index, null);
                    else if (feature is IAttribute attribute)
                        oc.SetMember(index, ConvertValueFromString(attribute, memberNode.Value));
                    else if (feature is IAssociationEnd end)
                    {
                        var targetClass = ClassByName((string)memberNode.Attribute("Type")) ?? end.OtherEndClass;
                        var id = memberNode.Value.Length == 0 ? null : new ObjectId(KeyFrom(memberNode.Value), IndexOf(targetClass));
                        oc.SetMember(index, new SingleAssociationEnd(id));
                    }
                }
                block.Add(oc);
            }
            return block;
        }

        /// <summary>The invariant text of an attribute value (dates as ISO 8601, byte[] as base64).</summary>
        public static string ConvertValueToString(IAttribute attribute, object value)
        {
            switch (value)
            {
                case null: return null;
                case string s: return s;
                case DateTime d: return d.ToString("o", CultureInfo.InvariantCulture);
                case byte[] bytes: return Convert.ToBase64String(bytes);
                case bool b: return b ? "true" : "false";
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        /// <summary>The value of the attribute's type written as text by ConvertValueToString (null stays null).</summary>
        public static object ConvertValueFromString(IAttribute attribute, string text)
        {
            if (text == null) return null;
            var type = attribute?.Type?.ObjectType ?? typeof(string);
            var underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null)
            {
                if (text.Length == 0) return null;
                type = underlying;
            }
            if (type == typeof(string) || type == typeof(object)) return text;
            if (type == typeof(byte[])) return Convert.FromBase64String(text);
            if (type == typeof(DateTime)) return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (type == typeof(TimeSpan)) return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(Guid)) return Guid.Parse(text);
            if (type == typeof(bool)) return text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private IClass ClassOf(int classId)
        {
            var all = _typeSystem.AllClasses;
            return classId >= 0 && classId < all.Count ? all[classId] : null;
        }

        private IClass ClassByName(string name) => string.IsNullOrEmpty(name) ? null : _typeSystem.AllClasses.GetItemByName(name);

        private int IndexOf(IClass cls)
        {
            var all = _typeSystem.AllClasses;
            for (int i = 0; i < all.Count; i++)
                if (ReferenceEquals(all[i], cls)) return i;
            return -1;
        }

        private static int IndexOf(IClass cls, IStructuralFeature feature)
        {
            var all = cls.AllStructuralFeatures;
            for (int i = 0; i < all.Count; i++)
                if (ReferenceEquals(all[i], feature)) return i;
            return -1;
        }

        private static object KeyFrom(string text)
        {
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) return i;
            return text;
        }
    }
}
