// Stand-in for the modelling framework's ViewModel generators of the MVC auto-forms (not available
// here): they write a ViewModel definition (see Eco.ViewModel.Runtime.ViewModelDefinitions) for a
// class - its attributes, single links and multi links, a seeker, or its state machine - register
// it for the EcoSpace's type and return its name.
using System;
using System.Linq;
using System.Xml.Linq;
using Eco.Handles;
using Eco.UmlRt;
using Eco.ViewModel.Runtime;

namespace Eco.Web.Providers.ViewModel
{
    internal static class ViewModelXmlWriter
    {
        public static XElement Column(string name, string expression, int x, int y)
        {
            return new XElement("Column", new XAttribute("Name", name), new XAttribute("Expression", expression),
                new XAttribute("X", x), new XAttribute("Y", y), new XAttribute("Presentation", name));
        }

        /// <summary>Value columns for the attributes (at most maxColumns, -1: all), two columns wide.</summary>
        public static void AddAttributes(XElement vm, IClass cls, int maxColumns, ref int y)
        {
            int n = 0;
            foreach (IStructuralFeature f in cls.AllStructuralFeatures)
            {
                if (f is IAssociationEnd) continue;
                if (maxColumns >= 0 && n >= maxColumns) break;
                vm.Add(Column(f.Name, "self." + f.Name, 1, y++));
                n++;
            }
        }

        public static string Register(EcoSpace ecoSpace, XElement vm)
        {
            if (ecoSpace != null)
                ViewModelDefinitionsInApplication.Register(ecoSpace.GetType(), vm);
            return (string)vm.Attribute("Name");
        }
    }

    public class ViewModelXmlSimplifiedBasedOnType
    {
        /// <summary>A detail form: attributes, then single links as values, then multi links as grids.</summary>
        public string CreateAndReturnName(IClass cls, EcoSpace ecoSpace, string viewModelName, bool useTiles, int maxTiles)
        {
            if (cls == null) return viewModelName;
            var vm = new XElement("ViewModel", new XAttribute("Name", viewModelName), new XAttribute("Class", cls.Name));
            int y = 0;
            ViewModelXmlWriter.AddAttributes(vm, cls, useTiles ? maxTiles : -1, ref y);
            foreach (IStructuralFeature f in cls.AllStructuralFeatures)
            {
                var end = f as IAssociationEnd;
                if (end == null || !end.IsNavigable) continue;
                if (end.Multiplicity.IsSingle)
                    vm.Add(ViewModelXmlWriter.Column(f.Name, "self." + f.Name + ".asString", 1, y++));
                else
                {
                    var grid = ViewModelXmlWriter.Column(f.Name, "self." + f.Name, 0, y++);
                    grid.SetAttributeValue("Class", end.OtherEndClass?.Name);
                    grid.SetAttributeValue("ColSpan", 2);
                    grid.Add(ViewModelXmlWriter.Column("Presentation", "self.asString", 0, 0));
                    vm.Add(grid);
                }
            }
            return ViewModelXmlWriter.Register(ecoSpace, vm);
        }

        /// <summary>A list of the objects of one multi link of the class.</summary>
        public string CreateAndReturnNameForMultiLink(IClass cls, EcoSpace ecoSpace, string linkName, string viewModelName)
        {
            if (cls == null) return viewModelName;
            var vm = new XElement("ViewModel", new XAttribute("Name", viewModelName), new XAttribute("Class", cls.Name));
            var end = cls.AllStructuralFeatures.GetItemByName(linkName) as IAssociationEnd;
            var grid = ViewModelXmlWriter.Column(linkName, "self." + linkName, 0, 0);
            grid.SetAttributeValue("Class", end?.OtherEndClass?.Name);
            int y = 0;
            if (end?.OtherEndClass != null)
                ViewModelXmlWriter.AddAttributes(grid, end.OtherEndClass, 10, ref y);
            else
                grid.Add(ViewModelXmlWriter.Column("Presentation", "self.asString", 0, 0));
            vm.Add(grid);
            return ViewModelXmlWriter.Register(ecoSpace, vm);
        }

        /// <summary>The state attributes of the class (the triggers are not known to the stand-in).</summary>
        public string CreateAndReturnNameForStates(IClass cls, EcoSpace ecoSpace, string viewModelName)
        {
            if (cls == null) return viewModelName;
            var vm = new XElement("ViewModel", new XAttribute("Name", viewModelName), new XAttribute("Class", cls.Name));
            int y = 0;
            foreach (var a in cls.AllStructuralFeatures.OfType<IAttribute>().Where(a => a.IsStateAttribute))
                vm.Add(ViewModelXmlWriter.Column(a.Name, "self." + a.Name, 1, y++));
            return ViewModelXmlWriter.Register(ecoSpace, vm);
        }
    }

    public class ViewModelXmlSeekerBasedOnType
    {
        public int MaxFetch { get; set; } = 25;

        /// <summary>A seeker over the class: the result list shows the attributes (at most maxTiles, -1: all).</summary>
        public string GetAutoFormSeekerForTypeReturnName(EcoSpace ecoSpace, IClass cls, string viewModelName, int maxTiles)
        {
            if (cls == null) return viewModelName;
            var vm = new XElement("ViewModel", new XAttribute("Name", viewModelName), new XAttribute("Class", cls.Name),
                new XAttribute("SeekExpression", cls.Name + ".allinstances"));
            vm.Add(new XElement("Variable", new XAttribute("Name", SearchLogic.ResultVariableName), new XAttribute("Type", "Collection(" + cls.Name + ")")));
            vm.Add(new XElement("Column", new XAttribute("Name", "Search"), new XAttribute("Action", "true"), new XAttribute("Seek", "true"),
                new XAttribute("X", 0), new XAttribute("Y", 0), new XElement("Tag", new XAttribute("Name", "MaxFetch"), new XAttribute("Value", MaxFetch))));
            var grid = ViewModelXmlWriter.Column("Result", SearchLogic.ResultVariableName, 0, 1);
            grid.SetAttributeValue("Class", cls.Name);
            int y = 0;
            ViewModelXmlWriter.AddAttributes(grid, cls, maxTiles, ref y);
            vm.Add(grid);
            return ViewModelXmlWriter.Register(ecoSpace, vm);
        }
    }
}
