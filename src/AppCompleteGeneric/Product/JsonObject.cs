using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace AppCompleteGeneric
{
    /// <summary>
    /// A read-only JSON value read through the framework's JSON reader
    /// (JsonReaderWriterFactory.CreateJsonReader), used by JSonToEco. That reader presents JSON as
    /// XML: every value is an element with a "type" attribute (object, array, string, number,
    /// boolean, null), object members are child elements named after the member (or an "item"
    /// element with an "item" attribute when the name is no valid XML name) and array entries are
    /// "item" elements.
    /// The object made from a reader is a container whose single member "root" is the JSON text's
    /// top value, so {"root":[...]} is reached as jsonObj["root"]["root"] and [...] as
    /// jsonObj["root"].
    /// </summary>
    public class JsonObject
    {
        const string TypeAttribute = "type";

        private readonly XElement _element;

        /// <summary>
        /// Reads the whole JSON text from the reader.
        /// </summary>
        public JsonObject(XmlDictionaryReader reader)
        {
            var top = XElement.Load(reader);
            _element = new XElement("container", new XAttribute(TypeAttribute, "object"), top);
        }

        protected JsonObject(XElement element)
        {
            _element = element;
        }

        internal static JsonObject FromElement(XElement element)
        {
            if (KindOf(element) == "array")
                return new JsonArray(element);
            return new JsonObject(element);
        }

        /// <summary>
        /// "object", "array", "string", "number", "boolean" or "null".
        /// </summary>
        public string JsonType
        {
            get { return KindOf(_element); }
        }

        protected XElement Element
        {
            get { return _element; }
        }

        private static string KindOf(XElement element)
        {
            var attr = element.Attribute(TypeAttribute);
            // The reader leaves the attribute out for strings.
            return attr != null ? attr.Value : "string";
        }

        private static string MemberName(XElement element)
        {
            // Names that are no valid XML names come as <item item="the name">.
            var attr = element.Attribute("item");
            return attr != null ? attr.Value : element.Name.LocalName;
        }

        private XElement FindMember(string name)
        {
            if (JsonType != "object")
                return null;
            return _element.Elements().FirstOrDefault(e => MemberName(e) == name);
        }

        /// <summary>
        /// True when this is an object that has a member of that name.
        /// </summary>
        public bool HasProperty(string name)
        {
            return FindMember(name) != null;
        }

        /// <summary>
        /// The member of that name; throws KeyNotFoundException when there is none (JSonToEco
        /// relies on that to tell {"root":[...]} from [...]).
        /// </summary>
        public JsonObject this[string name]
        {
            get
            {
                var member = FindMember(name);
                if (member == null)
                    throw new KeyNotFoundException("JSON value has no member '" + name + "'");
                return FromElement(member);
            }
        }

        /// <summary>
        /// The names of the members of an object; empty for other values.
        /// </summary>
        public IEnumerable<string> PropertyNames
        {
            get
            {
                if (JsonType != "object")
                    return Enumerable.Empty<string>();
                return _element.Elements().Select(MemberName).ToList();
            }
        }

        /// <summary>
        /// The CLR type that Value gives for the member of that name: string, int, long, double,
        /// bool, JsonObject / JsonArray for nested values, or null for a JSON null.
        /// </summary>
        public Type TypeOfProperty(string name)
        {
            var member = this[name];
            var value = member.Value;
            return value == null ? null : value.GetType();
        }

        /// <summary>
        /// The value as a CLR value: the text of a string, a number as int, long or double (by
        /// what it holds), a bool, null for a JSON null, and this object itself for objects and
        /// arrays.
        /// </summary>
        public object Value
        {
            get
            {
                switch (JsonType)
                {
                    case "null":
                        return null;
                    case "boolean":
                        return bool.Parse(_element.Value);
                    case "number":
                        return ParseNumber(_element.Value);
                    case "object":
                    case "array":
                        return this;
                    default:
                        return _element.Value;
                }
            }
        }

        private static object ParseNumber(string text)
        {
            int i;
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
                return i;
            long l;
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out l))
                return l;
            return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The text of a string, number or boolean; null for a JSON null. An object or array has
        /// no text, so the cast throws InvalidCastException.
        /// </summary>
        public static explicit operator string(JsonObject value)
        {
            if (value == null)
                return null;
            switch (value.JsonType)
            {
                case "null":
                    return null;
                case "object":
                case "array":
                    throw new InvalidCastException("A JSON " + value.JsonType + " is not a string");
                default:
                    return value._element.Value;
            }
        }

        public override string ToString()
        {
            return _element.ToString(SaveOptions.DisableFormatting);
        }
    }

    /// <summary>
    /// A JSON array: its entries in order, each a JsonObject (or JsonArray).
    /// </summary>
    public class JsonArray : JsonObject, IEnumerable<JsonObject>
    {
        internal JsonArray(XElement element)
            : base(element)
        {
        }

        public JsonObject this[int index]
        {
            get { return FromElement(Element.Elements().ElementAt(index)); }
        }

        public IEnumerator<JsonObject> GetEnumerator()
        {
            return Element.Elements().Select(FromElement).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
