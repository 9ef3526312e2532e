// Stand-in for the modelling framework's model layer (not available here): the model of an
// uploaded model file, read into a type system of dynamic classes.
//
// The stand-in's model file format: a zip holding one XML entry (named model.xml, or any .xml
// entry whose root element is <Model>):
//
//   <Model name="Shop">
//     <Class name="Party" abstract="true" />
//     <Class name="Customer" super="Party">
//       <Attribute name="Name" type="String" />        types: String, Integer (Int32), Int64,
//       <Attribute name="State" type="String" state="true" />   Boolean, Double, Decimal,
//       <Attribute name="Total" type="Double" derived="true" /> DateTime, TimeSpan, Guid, Blob
//       <Attribute name="Born" type="DateTime" allowNull="true" />  value types are not null
//                                                                   unless allowNull="true"
//       <Documentation>html text</Documentation>
//     </Class>
//     <Class name="Order" />
//     <Association name="CustomerOrders">
//       <End name="Customer" class="Customer" multiplicity="0..1" />  Order.Customer (single)
//       <End name="Orders" class="Order" multiplicity="0..*" />       Customer.Orders (many)
//     </Association>
//     <Association name="Membership" linkClass="MembershipLink"> ... </Association>
//     <ViewModel name="..."> ... </ViewModel>        read by the ViewModel stand-in
//     <Diagram name="Main" kind="Diagram" id="d1">   read by the model designer API stand-in
//       <Place kind="PlacedClass" name="Customer" ref="Customer" x="10" y="10" width="100" height="60" />
//       <Image>base64 PNG</Image>                    optional picture; without it the boxes are drawn
//     </Diagram>
//   </Model>
//
// Each <End> is the end that points at its class: it becomes a member, with the end's name, of
// the class at the other end. A multiplicity whose upper bound is 1 makes a single link.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Eco.Handles;
using Eco.Services;
using Eco.UmlRt;
using Eco.UmlRt.Impl;

namespace Eco.ModelLayer
{
    /// <summary>Reads the stand-in model file format described at the top of this file.</summary>
    public static class ModelFile
    {
        /// <summary>The &lt;Model&gt; element of a model file (zip bytes or plain XML bytes).</summary>
        public static XElement ReadModelXml(byte[] modelFile)
        {
            if (modelFile == null || modelFile.Length == 0)
                throw new InvalidDataException("The model file is empty");
            if (Eco.Runtime.Zip.ZipFile.IsZipFile(modelFile))
            {
                using (var zip = Eco.Runtime.Zip.ZipFile.Read(modelFile))
                {
                    var names = zip.EntryFileNames.Where(n => n.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                        .OrderBy(n => string.Equals(Path.GetFileName(n), "model.xml", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                        .ToList();
                    foreach (var n in names)
                    {
                        XElement root;
                        try { root = XElement.Load(new MemoryStream(zip[n].ToArray())); }
                        catch (Exception) { continue; }
                        if (root.Name.LocalName == "Model") return root;
                    }
                }
                throw new InvalidDataException("The model file holds no model.xml with a <Model> root element");
            }
            try
            {
                XElement root = XElement.Load(new MemoryStream(modelFile));
                if (root.Name.LocalName == "Model") return root;
            }
            catch (Exception e)
            {
                throw new InvalidDataException("The model file is neither a zip nor model XML: " + e.Message, e);
            }
            throw new InvalidDataException("The model XML has no <Model> root element");
        }

        /// <summary>Builds the type system of a &lt;Model&gt; element.</summary>
        public static EcoTypeSystem BuildTypeSystem(XElement model)
        {
            var ts = new EcoTypeSystem();
            var classes = new Dictionary<string, ModelClass>(StringComparer.OrdinalIgnoreCase);
            var pending = model.Elements("Class").ToList();
            // Superclasses first: repeat until every class with a known superclass is made.
            while (pending.Count > 0)
            {
                int before = pending.Count;
                foreach (var c in pending.ToList())
                {
                    string name = (string)c.Attribute("name");
                    string super = (string)c.Attribute("super");
                    if (string.IsNullOrEmpty(name)) throw new InvalidDataException("A <Class> has no name");
                    if (!string.IsNullOrEmpty(super) && !classes.ContainsKey(super)) continue;
                    var mc = ts.AddClass(name, string.IsNullOrEmpty(super) ? null : classes[super]);
                    mc.IsAbstract = (bool?)c.Attribute("abstract") ?? false;
                    classes[name] = mc;
                    pending.Remove(c);
                }
                if (pending.Count == before)
                    throw new InvalidDataException("Unknown superclass '" + (string)pending[0].Attribute("super") + "' of class '" + (string)pending[0].Attribute("name") + "'");
            }
            foreach (var c in model.Elements("Class"))
            {
                var mc = classes[(string)c.Attribute("name")];
                foreach (var a in c.Elements("Attribute"))
                {
                    // value types may hold null only where the file says allowNull="true"
                    bool allowNull = (bool?)a.Attribute("allowNull") ?? false;
                    Type type = TypeForName((string)a.Attribute("type"));
                    var attr = mc.AddAttribute((string)a.Attribute("name"), allowNull ? type : Nullable.GetUnderlyingType(type) ?? type);
                    attr.IsStateAttribute = (bool?)a.Attribute("state") ?? false;
                    attr.IsDerived = (bool?)a.Attribute("derived") ?? false;
                    attr.Persistent = !attr.IsDerived && ((bool?)a.Attribute("persistent") ?? true);
                    attr.AllowNull = allowNull;
                    attr.IsDelayedFetch = (bool?)a.Attribute("delayedFetch") ?? false;
                }
                string doc = (string)c.Element("Documentation");
                if (doc != null) ((TaggedValues)mc.TaggedValues).Set("Documentation", doc);
            }
            foreach (var a in model.Elements("Association"))
            {
                var ends = a.Elements("End").ToList();
                if (ends.Count != 2) throw new InvalidDataException("Association '" + (string)a.Attribute("name") + "' must have two <End> elements");
                ModelClass c0 = ClassOf(classes, ends[0]), c1 = ClassOf(classes, ends[1]);
                // End 0 points at c0 and is a member of c1; end 1 points at c1 and is a member of c0.
                var e0 = c1.AddAssociationEnd((string)ends[0].Attribute("name") ?? c0.Name, c0, IsSingle(ends[0]));
                var e1 = c0.AddAssociationEnd((string)ends[1].Attribute("name") ?? c1.Name, c1, IsSingle(ends[1]));
                e0.OppositeEnd = e1;
                e1.OppositeEnd = e0;
                ModelClass link = null;
                string linkName = (string)a.Attribute("linkClass");
                if (!string.IsNullOrEmpty(linkName) && !classes.TryGetValue(linkName, out link))
                    throw new InvalidDataException("Unknown link class '" + linkName + "'");
                var assoc = new ModelAssociation((string)a.Attribute("name") ?? (c0.Name + c1.Name), e0, e1, link);
                e0.Association = assoc;
                e1.Association = assoc;
                if (link != null)
                {
                    link.Association = assoc;
                    link.AddAssociationEnd(c0.Name, c0, true);
                    link.AddAssociationEnd(c1.Name, c1, true);
                }
            }
            return ts;
        }

        private static ModelClass ClassOf(Dictionary<string, ModelClass> classes, XElement end)
        {
            ModelClass c;
            string name = (string)end.Attribute("class");
            if (name == null || !classes.TryGetValue(name, out c))
                throw new InvalidDataException("Unknown class '" + name + "' in association end");
            return c;
        }

        private static bool IsSingle(XElement end)
        {
            string m = ((string)end.Attribute("multiplicity") ?? "0..1").Trim();
            string upper = m.Contains("..") ? m.Substring(m.IndexOf("..", StringComparison.Ordinal) + 2) : m;
            return upper == "1";
        }

        public static Type TypeForName(string name)
        {
            switch ((name ?? "String").Trim().ToLowerInvariant())
            {
                case "integer": case "int": case "int32": return typeof(int?);
                case "int64": case "long": return typeof(long?);
                case "boolean": case "bool": return typeof(bool?);
                case "double": case "real": return typeof(double?);
                case "decimal": case "currency": return typeof(decimal?);
                case "datetime": case "date": return typeof(DateTime?);
                case "timespan": return typeof(TimeSpan?);
                case "guid": return typeof(Guid?);
                case "blob": case "byte[]": case "image": return typeof(byte[]);
                default: return typeof(string);
            }
        }
    }

    /// <summary>The model of one model file, as an EcoSpace whose type system is that model.</summary>
    public class ModelLayerEcoSpace : EcoSpace
    {
        private readonly EcoTypeSystem typeSystem;

        private ModelLayerEcoSpace(XElement modelXml, EcoTypeSystem typeSystem)
        {
            ModelXml = modelXml;
            this.typeSystem = typeSystem;
            TypeSystemService = new TypeSystemService(typeSystem);
        }

        /// <summary>Reads a model file; throws InvalidDataException with a readable message on a bad file.</summary>
        public static ModelLayerEcoSpace FromModelFile(byte[] modelFile)
        {
            XElement xml = ModelFile.ReadModelXml(modelFile);
            return new ModelLayerEcoSpace(xml, ModelFile.BuildTypeSystem(xml));
        }

        /// <summary>The &lt;Model&gt; element (ViewModels, diagrams and the rest are read from it).</summary>
        public XElement ModelXml { get; }

        /// <summary>A type system service over this model's classes (shared by the EcoSpaces that run it).</summary>
        public new ITypeSystemService CreateTypeSystemService()
        {
            return new TypeSystemService(typeSystem);
        }
    }
}
