/*
 * Runs OclPs queries against the A0 eco space and shows the answers as a grid of cells. It can
 * also run one server-side job by hand for a single root object. OclPS reads variable declarations
 * from text, runs optional pre-action language, and then picks Execute or GetValue from the
 * expression's static type. It then flattens each row's structural features into cells.
 * OclPsFromSS and ExecuteOneJobManuallyAction read a ServerSideViewModel from a borrowed admin eco
 * space, return that space in finally, and pass a filled model on to OclPS or
 * ExecuteOneJobManually. ProduceStatsFile gathers statistics for each class into an XML download.
 */
using AppCompleteGeneric;
using Eco.MVC;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Eco.UmlRt;
using Eco.ObjectRepresentation;
using MDriven.MDrivenServer;
using Eco.Services;
using Eco.Handles;
using Eco.ViewModel.Runtime;
using System.Xml.Linq;

namespace AppCompleteGeneric.Controllers
{
    /// <summary>
    /// Data controller whose provider is replaced with TheA0EcoSpaceProvider after the base
    /// constructor has run.
    /// </summary>
    public class Data_A0Controller : DataController
    {
        public Data_A0Controller()
            : base()
        {
            EcoSpaceProvider = new TheA0EcoSpaceProvider();
        }
        protected override void UpdateInfoAboutConnection()
        {
            // The cast with "as" relies on the constructor having assigned a
            // TheA0EcoSpaceProvider.
            ViewBag.InfoAboutConnection = (EcoSpaceProvider as TheA0EcoSpaceProvider).Info;
        }

        /// <summary>
        /// ValidateInput(false) lets OCL and action-language text containing markup-like characters
        /// pass request validation.
        /// </summary>
        [Authorize, ValidateInput(false)]
        public ActionResult OclPS(OclPSVM model)
        {
            UpdateInfoAboutConnection();

            try
            {
                // Results is created first inside the try, so the catch block can always append
                // its error row.
                model.Results = new List<List<ResultCell>>();
                model.SQL = "";
                var vars = EcoSpace.VariableFactory.CreateVariableList();
                var comments = new List<string>();

                if (model.Variables != null)
                {
                    // Declarations are split only on "\r\n", so lines separated by a bare "\n"
                    // arrive as one line. Empty lines are dropped, and every declaration adds to
                    // vars.
                    var ss = model.Variables.Split(
                        new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (var line in ss)
                    {
                        ViewModel.InterpretStringAsVariableDeclaration(EcoSpace.TypeSystem, line, comments, vars);
                    }
                }

                // The default page size is 100, and MaxPerPage is used only when it is 1 to 999.
                // Page is 1-based: Page 3 with a page size of 50 gives start 100, and a Page of 0
                // or less starts at 0.
                var pageSize = 100;
                if (model.MaxPerPage > 0 && model.MaxPerPage < 1000)
                    pageSize = model.MaxPerPage;
                var start = 0;
                if (model.Page > 0)
                    start = (model.Page - 1) * pageSize;

                model.Header = "No data yet";
                var ms = "";
                IElement result = null;
                // PreEAL runs with the same vars before the query, so it can set variables that
                // the OclPs expression reads.
                if (!string.IsNullOrEmpty(model.PreEAL))
                {
                    EcoSpace.ActionLanguage.Evaluate(null, model.PreEAL, vars);
                    ms = "Action language executed";
                }

                // The static type chooses the path. A collection of a class runs Execute and
                // yields objects with ReturnPlatformQuery's SQL. Anything else runs GetValue with
                // ReturnPlatformQueryValue. Both paths are paged with pageSize and start.
                var res = EcoSpace.OclPs.ExpressionType(model.OclPS, null, false, vars);

                if (res != null && res is ICollectionType && (res as ICollectionType).ElementType is IClass)
                {
                    result = EcoSpace.OclPs.Execute(null, vars, model.OclPS, pageSize, start);
                    ms = "oclps evaluated and vResult updated";
                    string sql = EcoSpace.OclPs.ReturnPlatformQuery(null, vars, model.OclPS);
                    model.SQL = sql;
                }
                else
                {
                    result = EcoSpace.OclPs.GetValue(null, vars, model.OclPS, pageSize, start);
                    ms = "oclps evaluated AS GetValue and vResult updated";

                    string sql = EcoSpace.OclPs.ReturnPlatformQueryValue(null, vars,
                        model.OclPS);
                    model.SQL = sql;
                }
                var isCollection = false;
                var isInspect = false;
                // A null result, or one typed "<nil>", leaves Header as "No data yet" and Results
                // empty.
                if (result != null && result.UmlType != null && result.UmlType.Name != "<nil>")
                {
                    IClassifier collectionType = null;
                    // A single value becomes one row with one cell: its ToString text, or the
                    // literal "null".
                    if (result.UmlType.ClassifierType != ClassifierType.Collection)
                    {
                        //not a collection
                        model.Header = "Value";
                        var l1 = new List<ResultCell>();
                        if (result.AsObject != null)
                            l1.Add(new ResultCell { Value = result.AsObject.ToString() });
                        else
                            l1.Add(new ResultCell { Value = "null" });
                        model.Results.Add(l1);
                    }
                    else
                    {
                        // An IObjectList always gets a "self" link column. Another collection
                        // counts as objects only when its element type is a class, so a collection
                        // of primitives gets no self column.
                        if (result is IObjectList)
                        {
                            isCollection = true;
                            collectionType = (result as IObjectList).UmlClass;
                        }
                        else
                        {
                            collectionType = (result as IElementCollection).UmlCollectionType.ElementType;
                            isCollection = collectionType is IClass;
                        }
                        // A job name, set by OclPsFromSS, adds a RunManually column of Execute
                        // links.
                        if (!string.IsNullOrEmpty(model.ServerSideJobInspected))
                            isInspect = true;

                        // The header is the column names joined by tabs, with the trailing tab
                        // trimmed.
                        var header = "";
                        if (isCollection)
                            header += "self\t";
                        if(isInspect)
                            header += "RunManually\t";
                        foreach (var f in collectionType.Features)
                        {
                            if (f is IStructuralFeature)
                                header += f.Name + "\t";
                        }
                        model.Header = header.TrimEnd(new char[] { '\t' });
                        foreach (object o in (result as ICollection))
                        {
                            var li = new List<ResultCell>();
                            if(isCollection)
                                li.Add(new ResultCell { IsRaw = true, Value = GetValidLinkHtml(o as IObject) });
                            // Links to ExecuteOneJobManuallyAction with the row object's external
                            // id and the URL-encoded job name.
                            if (isInspect)
                                li.Add(new ResultCell { IsRaw = true, Value = "<a href='Data_A0/ExecuteOneJobManuallyAction?id=" + (o as IObject).ExternalId().ToString() + "&view=" + HttpUtility.UrlEncode(model.ServerSideJobInspected) + "'>Execute</a>" });

                            foreach (var f in collectionType.Features)
                            {
                                // Operations, events and exceptions produce neither a cell nor a
                                // header entry.
                                if (!(f is IStructuralFeature)) //Operation or Event or Exception
                                {
                                    //not allowed
                                }
                                else
                                {
                                    // Non-navigable association ends add no cell to the row.
                                    if (f is IAssociationEnd && !(f as IAssociationEnd).IsNavigable)
                                    {
                                        continue;
                                    }
                                    var p = (o as IFeatured).Properties[f.Name];
                                    // Multi-valued members get an empty cell instead of their
                                    // contents.
                                    if (p.UmlType.ClassifierType == ClassifierType.Collection)
                                    {
                                        li.Add(new ResultCell { });
                                        continue;
                                    }
                                    if (p.AsObject == null)
                                        li.Add(new ResultCell { });
                                    else
                                    {
                                        // A single reference becomes a raw link cell built by
                                        // GetValidLinkHtml; any other value becomes its ToString
                                        // text.
                                        if (p is IObjectReference)
                                        {
                                            var cell = new ResultCell { };
                                            li.Add(cell);
                                            cell.Value = GetValidLinkHtml(p as IObjectReference);
                                            cell.IsRaw = true;
                                        }
                                        else
                                        {
                                            li.Add(new ResultCell { Value = p.AsObject.ToString() });
                                        }
                                    }
                                }
                            }
                            model.Results.Add(li);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Rows added before the failure stay, and one row with the exception message is
                // appended after them. Page is reset to 1.
                model.Header = "Error";
                var l1 = new List<ResultCell>();
                model.Results.Add(l1);
                model.Page = 1;
                l1.Add(new ResultCell { Value = ex.Message });
            }
            return View("OclPS", model);
        }
        /// <summary>
        /// Builds an anchor to Data_A0/Display/{external id}?view=MDrAF_{class name}, with the
        /// external id as its text.
        /// </summary>
        private string GetValidLinkHtml(IObject objref)
        {
            return "<a href='Data_A0/Display/" + 
                objref.ExternalId().ToString()
                + "?view=MDrAF_" + objref.UmlClass.Name
                + "'>" + objref.ExternalId().ToString() + "</a>";
        }

        [Authorize]
        public ActionResult InstanceStats(string id, string membername = "")
        {
            // ProduceStatsFile passes a class name in the same position as id.
            var av = AppCompleteGenericPMP.LookUpStatValuesForMember(EcoSpace, id, membername);
            return View(av);
        }

        [Authorize]
        public ActionResult ProduceStatsFile()
        {
            // Builds <root> with one <stat classname count> per class, each holding a <link name
            // max avg> for every multilink.
            XDocument xd = XDocument.Parse("<root/>");
            try
            {
                var statsList = new List<StatsVM>();

                foreach (var c in EcoSpace.TypeSystem.AllClasses)
                {
                    var av = AppCompleteGenericPMP.LookUpStatValuesForMember(EcoSpace, c.Name);
                    statsList.Add(av);
                    var xcs = new XElement("stat");
                    xd.Root.Add(xcs);
                    xcs.Add(new XAttribute("classname", av.ClassName));
                    xcs.Add(new XAttribute("count", av.Count));
                    foreach (var m in av.Multilinks)
                    {
                        var xm = new XElement("link");
                        xcs.Add(xm);
                        xm.Add(new XAttribute("name", m.Name));
                        xm.Add(new XAttribute("max", m.Max));
                        xm.Add(new XAttribute("avg", m.Avg));
                    }
                }
            }
            catch (Exception x)
            {
                // Any failure replaces the whole document with a root holding only the message, so
                // stats already gathered are dropped.
                xd = new XDocument(new XElement("root", "(Evolve DB? Only verified with SQLServer): " + x.Message));
            }
            var filename = $"MDrivenServerDataStats.xml";
            var mimetype = "text/xml";
            // XDocument.ToString writes no XML declaration, and the text is encoded as UTF-16
            // through Encoding.Unicode.
            return File(System.Text.Encoding.Unicode.GetBytes(xd.ToString()), mimetype, filename);
        }

        [Authorize]
        public ActionResult OclPsFromSS(string id)
        {
            var oclPsModel = new OclPSVM();
            // The admin space is returned in finally even if the lookup throws. If no job is
            // found, a blank model goes to OclPS.
            var adminSpace = AppCompleteAdminEcoSpace.Borrow(true);
            try
            {
                var ss = (adminSpace.ExternalIds.ObjectForId(id) as IElement).GetValue<ServerSideViewModel>();

                if (ss != null)
                {

                    oclPsModel.OclPS = ss.OclEffective;

                    // Application-level text comes first and is trimmed, and a separator is added
                    // only when both parts are non-empty. Application "a:Integer" with view
                    // "b:String" gives "a:Integer\r\nb:String". PreEAL parts are joined with
                    // ";\r\n" instead.
                    var vcomb = ss.ACApplication.Variables?.Trim();
                    if (!string.IsNullOrEmpty(vcomb) && !string.IsNullOrEmpty(ss.Variables))
                        vcomb += "\r\n";
                    vcomb += ss.Variables;
                    oclPsModel.Variables = vcomb;

                    var prealcomb = ss.ACApplication.PreEAL?.Trim();
                    if (!string.IsNullOrEmpty(prealcomb) && !string.IsNullOrEmpty(ss.PreEAL))
                        prealcomb += ";\r\n";
                    prealcomb += ss.PreEAL;
                    oclPsModel.PreEAL = prealcomb;
                    // Without MaxAnswers this is 100, and OclPS still clamps the value to the
                    // range 1 to 999.
                    oclPsModel.MaxPerPage = ss.MaxAnswers.HasValue ? ss.MaxAnswers.Value : 100;

                    // Setting the job name switches on the RunManually column in OclPS.
                    oclPsModel.ServerSideJobInspected = ss.Name;
                    oclPsModel.CachedAndAutoUpdated = ss.CachedAndAutoUpdated;
                    oclPsModel.CacheInvalidationEnabled = ss.ACApplication.CacheInvalidationEnabled;
                }
            }
            finally
            {
                AppCompleteAdminEcoSpace.BorrowedReturn(adminSpace);
            }
            // OclPS runs after the admin space has been returned and renders the "OclPS" view by
            // name.
            return OclPS(oclPsModel);
        }

        [Authorize]
        public ActionResult ExecuteOneJobManuallyAction(string id, string view)
        {
            var jobModel = new ExecuteOneJobManuallyM();

            var adminSpace = AppCompleteAdminEcoSpace.Borrow(true);
            try
            {
                ServerSideViewModel ss = null;
                // Linear scan for the first job whose Name equals view. If none matches, only
                // Output is filled in the model that is passed on.
                foreach (ServerSideViewModel i in adminSpace.Extents.AllInstances<ServerSideViewModel>())
                {
                    if (i.Name == view)
                    {
                        ss = i;
                        break;
                    }
                }
                if (ss != null)
                {
                    // Only the job's own Variables and PreEAL are copied, without the
                    // application-level parts that OclPsFromSS adds.
                    jobModel.Variables = ss.Variables;
                    jobModel.PreEAL = ss.PreEAL;
                    jobModel.ServerSideJobInspected = view;
                    jobModel.ServerSideJobRootID = id;
                }
            }
            finally
            {
                AppCompleteAdminEcoSpace.BorrowedReturn(adminSpace);
            }
            return ExecuteOneJobManually(jobModel);
        }


        [Authorize, ValidateInput(false)]
        public ActionResult ExecuteOneJobManually(ExecuteOneJobManuallyM executemodel)
        {
            // Every log line, exception detail and email notice is collected in Output for the
            // view.
            executemodel.Output = new List<string>();

            var vars = EcoSpace.VariableFactory.CreateVariableList();
            var comments = new List<string>();

            if (executemodel.Variables != null)
            {
                var ss = executemodel.Variables.Split(
                    new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var line in ss)
                {
                    ViewModel.InterpretStringAsVariableDeclaration(EcoSpace.TypeSystem, line, comments, vars);
                }
            }

            if (!string.IsNullOrEmpty(executemodel.PreEAL))
            {
                EcoSpace.ActionLanguage.Evaluate(null, executemodel.PreEAL, vars);
            }

            // The root is looked up in the A0 eco space by external id. If it is null, nothing
            // runs and the view shows an empty Output.
            var root = EcoSpace.ExternalIds.ObjectForId(executemodel.ServerSideJobRootID);

            if (root != null)
            {
                try
                {
                    var dirtyCount = 0;
                    var csj = new MDriven.MDrivenServer.CommonServerSideJobActions("ExecuteManually");
                    // Each log adds its text. An exception adds its message and stack trace, and
                    // an inner exception adds only its stack trace.
                    csj.OnLog += (object s, MDriven.MDrivenServer.LogArgs args) =>
                    {
                        executemodel.Output.Add(args.Log);
                        if (args.Exception != null)
                        {
                            executemodel.Output.Add("EXCEPTION");
                            executemodel.Output.Add(args.Exception.Message);
                            executemodel.Output.Add(args.Exception.StackTrace);
                            if (args.Exception.InnerException != null)
                            {
                                executemodel.Output.Add("INNEREXCEPTION");

                                executemodel.Output.Add(args.Exception.InnerException.StackTrace);
                            }
                        }
                    };
                    // Each email request is written to Output as four lines: host, To, Cc and Bcc.
                    csj.OnSendEmail += (object s, MDriven.MDrivenServer.EmailArgs args) =>
                    {
                        executemodel.Output.Add("EmailSend Blocked in ExecuteManually Host:" + args.EmailSettings.Host);
                        executemodel.Output.Add("EmailSend Blocked in ExecuteManually To:" + args.EmailSettings.To);
                        executemodel.Output.Add("EmailSend Blocked in ExecuteManually CC:" + args.EmailSettings.Cc);
                        executemodel.Output.Add("EmailSend Blocked in ExecuteManually Bcc:" + args.EmailSettings.Bcc);
                    };
                    // Runs the named job for this single root against DatabaseIdentity.A0.
                    // dirtyCount is passed by ref and reported afterward.
                    csj.RunOneViewObjectCombination(ref dirtyCount, vars, EcoSpace, executemodel.ServerSideJobInspected, MDriven.MDrivenServer.DatabaseIdentity.A0, root);
                    executemodel.Output.Add("ExecuteManually Done, count dirty:" + dirtyCount);
                }
                finally
                {
                }
            }
            return View("ExecuteOneJobManually", executemodel);
        }

    }
}
