// Stand-in for the modelling framework's web support (not available here): the EcoSpace pool that
// pages and providers borrow from (an application can install an override that hands out its own
// spaces), the strategy handler a page's GetEcoSpace handler gets, and the AutoForm page base
// (a plain generated form: the classes, the objects of the chosen class, the chosen object).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.Services;
using Eco.UmlRt;

namespace Eco.Web
{
    /// <summary>What a page's GetEcoSpace handler is told: the manager and the EcoSpace type it wants.</summary>
    public class EcoSpaceStrategyHandler
    {
        public EcoSpaceStrategyHandler(Control manager, Type ecoSpaceType)
        {
            Manager = manager;
            EcoSpaceType = ecoSpaceType;
        }

        public Control Manager { get; }
        public Type EcoSpaceType { get; }
    }

    /// <summary>Hands out EcoSpaces by type: through the installed override, else new instances.</summary>
    public class EcoSpacePool
    {
        private IEcoSpacePoolOverride poolOverride;

        public void InstallPoolOverride(IEcoSpacePoolOverride value)
        {
            poolOverride = value;
        }

        public EcoSpace GetEcoSpace(Type ecoSpaceType)
        {
            if (ecoSpaceType == null) return null;
            var o = poolOverride;
            if (o != null)
            {
                var es = o.GetEcoSpace(ecoSpaceType);
                if (es != null) return es;
            }
            if (ecoSpaceType.IsAbstract || ecoSpaceType.GetConstructor(Type.EmptyTypes) == null) return null;
            var created = Activator.CreateInstance(ecoSpaceType) as EcoSpace;
            if (created != null) created.Active = true;
            return created;
        }

        public void ReturnEcoSpace(EcoSpace ecoSpace)
        {
            if (ecoSpace == null) return;
            var o = poolOverride;
            if (o != null)
                o.ReturnEcoSpace(ecoSpace);
        }
    }

    public static class PoolHandler
    {
        private static readonly EcoSpacePool pool = new EcoSpacePool();

        public static EcoSpacePool GetPool() { return pool; }
    }

    /// <summary>
    /// Page base of a generated form. The page tells which EcoSpace to use (RetrieveEcoSpace /
    /// EcoSpace / DoneWithEcoSpace) and where to put the form (ParentControl); query parameters
    /// "class" and "id" pick the class and the object.
    /// </summary>
    public abstract class AutoForm : Page
    {
        protected virtual EcoSpace EcoSpace => null;
        protected virtual Control ParentControl => Form;

        protected virtual void RetrieveEcoSpace() { }
        protected virtual void DoneWithEcoSpace() { }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            RetrieveEcoSpace();
            if (EcoSpace != null && ParentControl != null)
                BuildForm(ParentControl, EcoSpace);
        }

        protected override void OnUnload(EventArgs e)
        {
            DoneWithEcoSpace();
            base.OnUnload(e);
        }

        private void BuildForm(Control parent, EcoSpace es)
        {
            var ts = es.TypeSystem;
            if (ts == null) return;
            string path = Request.Path;
            string extra = string.Join("", Request.QueryString.AllKeys.Where(k => k != null && k != "class" && k != "id")
                .Select(k => "&" + HttpUtility.UrlEncode(k) + "=" + HttpUtility.UrlEncode(Request.QueryString[k])));

            var classes = new BulletedList { DisplayMode = BulletedListDisplayMode.HyperLink };
            foreach (IClass c in ts.AllClasses)
                classes.Items.Add(new ListItem(c.Name, path + "?class=" + HttpUtility.UrlEncode(c.Name) + extra));
            parent.Controls.Add(classes);

            string className = Request.QueryString["class"];
            IClass cls = string.IsNullOrEmpty(className) ? null : ts.GetClassifierByName(className) as IClass;
            if (cls != null)
            {
                parent.Controls.Add(new LiteralControl("<h3>" + HttpUtility.HtmlEncode(cls.Name) + "</h3>"));
                var objects = new BulletedList { DisplayMode = BulletedListDisplayMode.HyperLink };
                var all = es.GetExtentService()?.AllInstances(cls);
                if (all != null)
                    foreach (IObject o in all)
                    {
                        string oid = es.GetExternalIdService()?.IdForObject(o);
                        objects.Items.Add(new ListItem(o.DefaultStringRepresentation ?? oid,
                            path + "?class=" + HttpUtility.UrlEncode(cls.Name) + "&id=" + HttpUtility.UrlEncode(oid) + extra));
                    }
                parent.Controls.Add(objects);
            }

            string id = Request.QueryString["id"];
            IObject obj = string.IsNullOrEmpty(id) ? null : es.GetExternalIdService()?.ObjectForId(id);
            if (obj != null && obj.UmlClass != null)
            {
                var table = new Table();
                foreach (IStructuralFeature f in obj.UmlClass.AllStructuralFeatures)
                {
                    var row = new TableRow();
                    row.Cells.Add(new TableCell { Text = HttpUtility.HtmlEncode(f.Name) });
                    object v = obj.Properties[f]?.AsObject;
                    if (v is IEcoObject eo) v = eo.AsIObject().DefaultStringRepresentation;
                    row.Cells.Add(new TableCell { Text = HttpUtility.HtmlEncode(v?.ToString() ?? "") });
                    table.Rows.Add(row);
                }
                parent.Controls.Add(table);
            }
        }
    }
}
