// Stand-in for the modelling framework's ViewModel services (not available here): seekers, the
// XML view of a ViewModel's data, and the tab-separated import through a ViewModel.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.Services;
using Eco.UmlRt;

namespace Eco.ViewModel.Runtime
{
    public static class SearchLogic
    {
        public const string ResultVariableName = "vSeekerResult";

        /// <summary>
        /// Runs the ViewModel's seek expression (its SeekExpression attribute) in the storage with
        /// the ViewModel's variables, at most maxFetch answers, and puts the result in vSeekerResult.
        /// </summary>
        public static void ExecuteSearch(IEcoServiceProvider serviceProvider, ViewModel viewModel, IElement root, ref int totalNumber,
            ref List<object> changedVariables, out List<ViewModelClass> resultListing, int maxFetch)
        {
            resultListing = new List<ViewModelClass>();
            if (viewModel == null || string.IsNullOrEmpty(viewModel.SeekExpression)) return;
            var vars = viewModel.GetIExternalVariableList();
            IElement result = null;
            var ps = serviceProvider?.GetOclPsService();
            if (ps != null)
                result = ps.Execute(root, viewModel.SeekExpression, vars, maxFetch);
            else
                result = serviceProvider?.GetOclService()?.Evaluate(root, viewModel.SeekExpression, vars);
            totalNumber = (result as IElementCollection)?.Count ?? (result?.AsObject == null ? 0 : 1);
            viewModel.SetOclVariableValueFromName(ResultVariableName, result);
            if (changedVariables != null) changedVariables.Add(ResultVariableName);
            resultListing.AddRange(viewModel.AllViewModelClasses.Values.Where(c => c.UsedForSeekerColumns));
        }
    }

    public static class ViewModelXMLUtils
    {
        /// <summary>
        /// The data of the named ViewModel for an element as XML: one element per VMClass, one
        /// child per value column, nested elements for link columns.
        /// </summary>
        public static XDocument GetDataAsXml(IEcoServiceProvider ecoSpace, IEcoObject root, IExternalVariableList variables, string viewModelName, out Dictionary<string, string> helpDictionary)
        {
            helpDictionary = new Dictionary<string, string>();
            var vmc = ViewModelHelper.CreateFromViewModel(viewModelName, ecoSpace, root);
            var doc = new XDocument(new XElement("root"));
            if (vmc == null) return doc;
            if (variables != null)
                foreach (IExternalVariable v in variables)
                    vmc.ViewModelClass.ViewModel.SetOclVariableValueFromName(v.Name, v.Element);
            doc.Root.Add(ToXml(vmc, helpDictionary, 0));
            return doc;
        }

        private static XElement ToXml(VMClass vmc, Dictionary<string, string> help, int depth)
        {
            var x = new XElement(XmlConvert.EncodeLocalName(vmc.VMClassDescriptor.Name));
            if (vmc.Element is IEcoObject eo)
            {
                string id = vmc.Sp?.GetExternalIdService()?.IdForObject(eo);
                if (id != null) x.Add(new XAttribute("id", id));
            }
            if (depth > 20) return x;
            foreach (var m in vmc.AsDictionary.Values)
            {
                string name = XmlConvert.EncodeLocalName(m.Name);
                if (m is VMNativeTypeAttribute a)
                {
                    object v = a.Value;
                    if (v is IEcoObject o) v = o.AsIObject()?.DefaultStringRepresentation;
                    x.Add(new XElement(name, Format(v)));
                    if (!help.ContainsKey(m.Name)) help[m.Name] = m.Column?.PresentationString ?? m.Name;
                }
                else if (m is VMSingleAssociation s)
                {
                    var inner = s.Value;
                    if (inner != null) x.Add(new XElement(name, ToXml(inner, help, depth + 1)));
                }
                else if (m is VMManyAssociation many)
                {
                    var list = new XElement(name);
                    foreach (var item in many) list.Add(ToXml(item, help, depth + 1));
                    x.Add(list);
                }
            }
            return x;
        }

        internal static string Format(object v)
        {
            if (v == null) return "";
            if (v is DateTime d) return d.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            if (v is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return v.ToString();
        }
    }

    public static class ImportTabSeperated
    {
        /// <summary>Imports tab-separated text (first line: column names of the ViewModel).</summary>
        public static void ImportTabSep(Stream data, string viewModelName, bool useKey, string keyColumn, string separator, EcoSpace ecoSpace, bool updateDatabase)
        {
            var rows = new List<string[]>();
            char sep = string.IsNullOrEmpty(separator) ? '\t' : separator[0];
            using (var r = new StreamReader(data, Encoding.UTF8, true))
            {
                string line;
                while ((line = r.ReadLine()) != null)
                    if (line.Trim() != "")
                        rows.Add(line.Split(sep));
            }
            ImportTabSep(rows, viewModelName, useKey, keyColumn, ecoSpace, updateDatabase);
        }

        /// <summary>
        /// Imports rows (row 0: column names of the ViewModel). Each row updates the object of the
        /// ViewModel's class whose key column has the row's key value, or a new object.
        /// </summary>
        public static void ImportTabSep(List<string[]> rows, string viewModelName, bool useKey, string keyColumn, EcoSpace ecoSpace, bool updateDatabase)
        {
            if (rows == null || rows.Count < 2 || ecoSpace == null) return;
            var creator = ViewModelDefinitionsInApplication.ViewModelFromName(viewModelName, ecoSpace);
            if (creator == null)
                throw new Exception("No ViewModel named " + viewModelName);
            var probe = ViewModelHelper.CreateFromViewModel(viewModelName, ecoSpace);
            var cls = probe.ViewModelClass.IClass as IClass;
            if (cls == null)
                throw new Exception("ViewModel " + viewModelName + " has no class to import into");

            string[] header = rows[0].Select(h => h.Trim()).ToArray();
            int keyIndex = useKey ? Array.FindIndex(header, h => string.Equals(h, keyColumn, StringComparison.OrdinalIgnoreCase)) : -1;

            var existing = new Dictionary<string, IObject>();
            if (keyIndex >= 0)
            {
                var all = ecoSpace.GetExtentService()?.AllInstances(cls);
                if (all != null)
                    foreach (IObject o in all)
                    {
                        var vmc = ViewModelHelper.CreateFromViewModel(viewModelName, ecoSpace, o);
                        var k = (vmc[header[keyIndex]] as VMNativeTypeAttribute)?.Value;
                        if (k != null && !existing.ContainsKey(k.ToString())) existing[k.ToString()] = o;
                    }
            }

            for (int i = 1; i < rows.Count; i++)
            {
                string[] row = rows[i];
                IObject target = null;
                if (keyIndex >= 0 && keyIndex < row.Length)
                    existing.TryGetValue(row[keyIndex], out target);
                if (target == null)
                {
                    target = ecoSpace.GetObjectFactoryService()?.CreateNewObject(cls);
                    if (target == null) continue;
                    if (keyIndex >= 0 && keyIndex < row.Length) existing[row[keyIndex]] = target;
                }
                var vm = ViewModelHelper.CreateFromViewModel(viewModelName, ecoSpace, target);
                for (int c = 0; c < header.Length && c < row.Length; c++)
                {
                    var attr = vm[header[c]] as VMNativeTypeAttribute;
                    if (attr == null || attr.Column.ExpressionResultIsImmutable) continue;
                    attr.Value = Convert(row[c], attr.Column.GetNonNullableResultType());
                }
            }
            if (updateDatabase)
                ecoSpace.UpdateDatabase();
        }

        private static object Convert(string text, Type t)
        {
            if (t == null || t == typeof(string)) return text;
            if (string.IsNullOrEmpty(text)) return null;
            if (t.IsEnum) return Enum.Parse(t, text, true);
            if (t == typeof(bool)) return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
            if (t == typeof(DateTime)) return DateTime.Parse(text, CultureInfo.InvariantCulture);
            return System.Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }
    }
}
