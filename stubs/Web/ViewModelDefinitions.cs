// Stand-in for the modelling framework's ViewModel definitions (not available here): the named
// ViewModels, global actions and reports an EcoSpace type knows about.
//
// Definitions are plain XML in the stand-in's own format (names of elements and attributes are
// matched case-insensitively, so the <ViewModel> elements of a model file can be registered as they are), registered per EcoSpace type with
// ViewModelDefinitionsInApplication.Register(ecoSpaceType, xml) (the admin model registers its
// own; a running model registers the ones of its model file):
//
//   <ViewModels>
//     <ViewModel Name="AdminViewModel" Class="ACApplication" RowHeight="25" ColWidth="100">
//       <Variable Name="vPickedApp" Type="ACApplication" />
//       <Column Name="Name" Expression="self.Name" X="1" Y="0" ColSpan="2" RowSpan="1"
//               Presentation="Name" ReadOnlyExpression="" VisibleExpression="" Style="" />
//       <Column Name="Versions" Expression="self.Versions" Class="ACApplicationVersion" X="0" Y="1">
//         <Column Name="VersionNumber" Expression="self.VersionNumber" />   (nested ViewModel class)
//       </Column>
//       <Column Name="PickedApp" Expression="vPickedApp" PickList="ACApplication.allinstances"
//               PickListPresentation="self.Name" />
//       <Column Name="Export" Action="true" Expression="..." EnableExpression="true" />
//       <Column Name="Open" Action="true" ViewModel="Other" RootExpression="..." />  (brings up Other)
//       <Column Name="Search" Action="true" Seek="true" />
//       <Column Name="Note" Static="true" Presentation="Some text" />
//       <Column ...><Tag Name="MaxFetch" Value="10" /></Column>
//     </ViewModel>
//     <Action Name="NewApp" Presentation="New application" Kind="Global|Class|Context"
//             Class="ACApplication" Expression="..." EnableExpression="..." ViewModel="AdminViewModel"
//             RootExpression="..." Modal="false" Menu="Admin/Apps" SortKey="1" />
//     <Report Name="Doc">...report xml...</Report>
//   </ViewModels>
// Register also takes the <Model> element of a model file (its ViewModel/Action/Report children).
//
// X/Y are the placement in the ViewModel's grid; X="-1" keeps a column out of the layout.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
using Eco.Actions.Runtime;
using Eco.Handles;
using Eco.Services;

namespace Eco.ViewModel.Runtime
{
    /// <summary>The definition of one named ViewModel; creates runtime ViewModels from it.</summary>
    public class ViewModelRTCreator
    {
        public ViewModelRTCreator(XElement definition)
        {
            Definition = definition ?? new XElement("ViewModel");
            Name = Definition.Attr("Name") ?? "";
        }

        public string Name { get; }
        public XElement Definition { get; }
        public string RootClassName => Definition.Attr("Class") ?? "";

        public static ViewModelRTCreator FromXml(string xml)
        {
            return new ViewModelRTCreator(XElement.Parse(xml));
        }
    }

    /// <summary>The ViewModels, actions and reports registered for each EcoSpace type.</summary>
    public static class ViewModelDefinitionsInApplication
    {
        private class Definitions
        {
            public readonly Dictionary<string, ViewModelRTCreator> ViewModels = new Dictionary<string, ViewModelRTCreator>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, string> Reports = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public readonly List<XElement> Actions = new List<XElement>();
            public ActionsRuntime ActionsRuntime;
        }

        private static readonly Dictionary<Type, Definitions> byType = new Dictionary<Type, Definitions>();
        private static readonly object guard = new object();

        /// <summary>Registers the definitions of a &lt;ViewModels&gt; (or single &lt;ViewModel&gt;) document.</summary>
        public static void Register(Type ecoSpaceType, string xml)
        {
            if (ecoSpaceType == null || string.IsNullOrEmpty(xml)) return;
            Register(ecoSpaceType, XElement.Parse(xml));
        }

        public static void Register(Type ecoSpaceType, XElement root)
        {
            if (ecoSpaceType == null || root == null) return;
            lock (guard)
            {
                var defs = Ensure(ecoSpaceType);
                string rootName = root.Name.LocalName;
                bool isList = rootName.Equals("ViewModels", StringComparison.OrdinalIgnoreCase) || rootName.Equals("Model", StringComparison.OrdinalIgnoreCase);
                IEnumerable<XElement> items = isList ? root.Elements() : new[] { root };
                foreach (var e in items)
                {
                    string name = e.Attr("Name") ?? "";
                    switch (XmlNames.Canonical(e.Name.LocalName))
                    {
                        case "ViewModel":
                            defs.ViewModels[name] = new ViewModelRTCreator(e);
                            break;
                        case "Action":
                            defs.Actions.Add(e);
                            defs.ActionsRuntime = null;
                            break;
                        case "Report":
                            defs.Reports[name] = e.HasElements ? e.Elements().First().ToString() : e.Value;
                            break;
                    }
                }
            }
        }

        public static void Register(Type ecoSpaceType, ViewModelRTCreator viewModel)
        {
            if (ecoSpaceType == null || viewModel == null) return;
            lock (guard)
                Ensure(ecoSpaceType).ViewModels[viewModel.Name] = viewModel;
        }

        /// <summary>Forgets everything registered for the type (a new model version).</summary>
        public static void Clear(Type ecoSpaceType)
        {
            lock (guard)
                byType.Remove(ecoSpaceType);
        }

        private static Definitions Ensure(Type t)
        {
            Definitions d;
            if (!byType.TryGetValue(t, out d))
                byType[t] = d = new Definitions();
            return d;
        }

        /// <summary>The definitions of the type, or of its nearest base type that has some.</summary>
        private static Definitions Find(Type t)
        {
            lock (guard)
            {
                for (Type x = t; x != null; x = x.BaseType)
                {
                    Definitions d;
                    if (byType.TryGetValue(x, out d)) return d;
                }
                return null;
            }
        }

        public static ViewModelRTCreator ViewModelFromName(string name, Type ecoSpaceType)
        {
            if (string.IsNullOrEmpty(name) || ecoSpaceType == null) return null;
            var d = Find(ecoSpaceType);
            ViewModelRTCreator res = null;
            if (d != null)
                lock (guard)
                    d.ViewModels.TryGetValue(name, out res);
            return res;
        }

        public static ViewModelRTCreator ViewModelFromName(string name, IEcoServiceProvider ecoSpace)
        {
            var es = EcoSpace.From(ecoSpace);
            return ViewModelFromName(name, es != null ? es.GetType() : ecoSpace?.GetType());
        }

        /// <summary>There is no designer here.</summary>
        public static ViewModelRTCreator ViewModelInDesignTime(string name, string ecoSpaceTypeName, ISite site)
        {
            return null;
        }

        public static bool HasViewModel(string name, Type ecoSpaceType)
        {
            return ViewModelFromName(name, ecoSpaceType) != null;
        }

        public static IList<string> ViewModelNames(Type ecoSpaceType)
        {
            var d = Find(ecoSpaceType);
            if (d == null) return new List<string>();
            lock (guard)
                return d.ViewModels.Keys.ToList();
        }

        public static string ReportXmlDefFromName(string name, Type ecoSpaceType)
        {
            var d = Find(ecoSpaceType);
            string res = null;
            if (d != null && name != null)
                lock (guard)
                    d.Reports.TryGetValue(name, out res);
            return res;
        }

        public static ActionsRuntime GetActionsRuntime(Type ecoSpaceType)
        {
            var d = Find(ecoSpaceType);
            if (d == null) return new ActionsRuntime(new XElement[0]);
            lock (guard)
                return d.ActionsRuntime ?? (d.ActionsRuntime = new ActionsRuntime(d.Actions));
        }
    }

    public class ColumnTaggedValue
    {
        public ColumnTaggedValue(string tag, string value) { Tag = tag; Value = value; }

        public string Tag { get; }
        public string Value { get; }
    }

    /// <summary>The tagged values of a ViewModel column.</summary>
    public class ColumnTaggedValues : IEnumerable<ColumnTaggedValue>
    {
        private readonly List<ColumnTaggedValue> items = new List<ColumnTaggedValue>();

        public void Add(string tag, string value) { items.Add(new ColumnTaggedValue(tag, value)); }

        public ColumnTaggedValue GetItemByTag(string tag)
        {
            return items.FirstOrDefault(t => string.Equals(t.Tag, tag, StringComparison.OrdinalIgnoreCase));
        }

        public string ValueForTag(string tag, string defaultValue = "")
        {
            return GetItemByTag(tag)?.Value ?? defaultValue;
        }

        public IEnumerator<ColumnTaggedValue> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
    }

    /// <summary>Reading the definitions: element and attribute names are matched case-insensitively.</summary>
    internal static class XmlNames
    {
        public static string Attr(this XElement e, string name)
        {
            if (e == null) return null;
            var a = e.Attribute(name) ?? e.Attributes().FirstOrDefault(x => string.Equals(x.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));
            return a?.Value;
        }

        public static IEnumerable<XElement> Kids(this XElement e, string name)
        {
            return e == null ? Enumerable.Empty<XElement>() : e.Elements().Where(x => string.Equals(x.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));
        }

        public static string Canonical(string elementName)
        {
            foreach (var n in new[] { "ViewModel", "Action", "Report" })
                if (string.Equals(n, elementName, StringComparison.OrdinalIgnoreCase)) return n;
            return elementName;
        }
    }
}
