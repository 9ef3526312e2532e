// Stand-in for the modelling framework's reports (not available here). A report definition is
// XML in the stand-in's own format: <Report Title="..."><Text>literal</Text>
// <Field Name="Label" Expression="self.Name" /></Report>; LoadReport evaluates the fields on an
// object. Rendering into a WPF FixedDocument (which does not run here) is done through reflection,
// since the stand-in is built without the WPF assemblies: one page, one line per item.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.Services;

namespace Eco.Report
{
    public class ReportTemplate
    {
        public string Title { get; set; } = "";
        /// <summary>The evaluated lines of the report, in order.</summary>
        public List<string> Lines { get; } = new List<string>();
    }

    public static class ReportUtilities
    {
        public static ReportTemplate LoadReport(XDocument definition, EcoSpace ecoSpace, IObject root, IExternalVariableList variables)
        {
            var rt = new ReportTemplate();
            var r = definition?.Root;
            if (r == null) return rt;
            rt.Title = (string)r.Attribute("Title") ?? "";
            foreach (var e in r.Elements())
            {
                if (e.Name.LocalName == "Text")
                    rt.Lines.Add(e.Value);
                else if (e.Name.LocalName == "Field")
                {
                    string label = (string)e.Attribute("Name");
                    object v;
                    try
                    {
                        v = ecoSpace?.GetOclService()?.Evaluate(root, (string)e.Attribute("Expression") ?? "", variables)?.AsObject;
                    }
                    catch (Exception x)
                    {
                        v = x.Message;
                    }
                    if (v is IEcoObject eo) v = eo.AsIObject().DefaultStringRepresentation;
                    rt.Lines.Add(string.IsNullOrEmpty(label) ? (v?.ToString() ?? "") : label + ": " + v);
                }
            }
            return rt;
        }
    }

    public class ReportTemplateRenderer
    {
        /// <summary>Adds one page to the FixedDocument with the title and the lines of the report.</summary>
        public void RenderFixedDoc(ReportTemplate report, object fixedDocument)
        {
            if (report == null || fixedDocument == null) return;
            var asm = fixedDocument.GetType().Assembly;
            Type pageType = asm.GetType("System.Windows.Documents.FixedPage");
            Type contentType = asm.GetType("System.Windows.Documents.PageContent");
            Type panelType = asm.GetType("System.Windows.Controls.StackPanel");
            Type textType = asm.GetType("System.Windows.Controls.TextBlock");
            if (pageType == null || contentType == null || panelType == null || textType == null) return;

            dynamic page = Activator.CreateInstance(pageType);
            dynamic panel = Activator.CreateInstance(panelType);
            foreach (var line in new[] { report.Title }.Concat(report.Lines))
            {
                dynamic tb = Activator.CreateInstance(textType);
                tb.Text = line ?? "";
                panel.Children.Add(tb);
            }
            page.Children.Add(panel);
            dynamic content = Activator.CreateInstance(contentType);
            ((dynamic)content).Child = page;
            ((dynamic)fixedDocument).Pages.Add(content);
        }
    }
}
