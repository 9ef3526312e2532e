/*
 * An ASP.NET MVC controller for admin pages, plus the small view models those pages bind to. Most
 * actions build a VMClass from a named view model over the controller's EcoSpace and render the
 * shared "GenericView". Log reads a server log file and shows its newest lines first, optionally
 * keeping only entries for one server-side view model and grouping them by age. WorkInfo lists
 * timing keys, and LogLink and WorkInfoLink forward to Log and WorkInfo with prefilled view
 * models. Data caches class names in static collections shared by all requests, rebuilt under a
 * lock when the running model's checksum changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;
using Eco.Handles;
using Eco.Support;
using Eco.UmlRt;
using Eco.ViewModel.Runtime;
using MDriven;
using MDriven.Persistence;
using MDriven.Runtime.Utils;
using System.Text;
using AppCompleteGeneric.admin;
using AppCompleteGenericCommon;
using EcoSpaceGenericx;
using MDriven.MDrivenServer;
using EcoSpace = Eco.Handles.EcoSpace;
using System.IO;

namespace AppCompleteGeneric.Controllers
{
    public class HomeController : MDSBaseC
    {



        [System.Web.Mvc.Authorize]
        public ActionResult Index()
        {
            this.ViewBag.Title = "";
            return View("Index", new IndexVM() { ServerUrl = Common.GetMDrivenServerUrl() });
        }

        [AllowAnonymous]
        public ActionResult ReturnNodeNameIfOk()
        {
            // NameOfServer is read from the GlobalSettings singleton through OCL. An empty value
            // still gets a 200 reply with placeholder text, and the hide check below is skipped.
            string nodeName = EcoSpace.Ocl.Evaluate("GlobalSettings.oclsingleton.NameOfServer").GetValue<string>();
            if (String.IsNullOrEmpty(nodeName))
                nodeName = "<Missing NameOfServer value>";
            else
            {
                // While HideServerFromLoadBalancerUntil lies in the future, the reply is a 500
                // whose status description is the node name plus a notice, so a caller polling
                // this action sees the node as failing.
                if (EcoSpace.Ocl.Evaluate("GlobalSettings.oclsingleton.HideServerFromLoadBalancerUntil>DateTime.Now").GetValue<bool>())
                {
                    nodeName += " THIS NODE HAS REQUESTED TO BE LEFT ALONE";
                    return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, nodeName);
                }
            }

            return Content(nodeName);

        }
        [System.Web.Mvc.Authorize]
        public ActionResult ModelInfo()
        {
            // Each view model name passed to CreateFromViewModel must match a view model defined
            // in the model, and all these admin pages share the one GenericView.
            VMClass vmc = ViewModelHelper.CreateFromViewModel("AdminViewModel", EcoSpace);
            return View("GenericView", vmc);
        }
        [System.Web.Mvc.Authorize]
        public ActionResult PeriodicActions()
        {
            VMClass vmc = ViewModelHelper.CreateFromViewModel("AdminViewModelPeriodicActions", EcoSpace);
            return View("GenericView", vmc);
        }
        [System.Web.Mvc.Authorize]
        public ActionResult MasterSlave()
        {
            VMClass vmc = ViewModelHelper.CreateFromViewModel("AdminViewModelMasterAndSlave", EcoSpace);
            // When no slot settings exist for A0, the four OCL variables below are not set and
            // keep whatever values the view model gives them.
            var slotSettings = AppSlotSettings.GetAppSlotSettings(DatabaseIdentity.A0);
            if (slotSettings != null)
            {
                // These variable names must exist in the AdminViewModelMasterAndSlave view model.
                vmc.ViewModelClass.ViewModel.SetOclVariableValueFromName("vLatestCountUnmergedInSlave", slotSettings.LatestCountUnmergedInSlave);
                vmc.ViewModelClass.ViewModel.SetOclVariableValueFromName("vLatestTimeMergeInSlave", slotSettings.LatestTimeMergeInSlave);
                vmc.ViewModelClass.ViewModel.SetOclVariableValueFromName("vLatestTimeSeenInSlave", slotSettings.LatestTimeSeenInSlave);
                vmc.ViewModelClass.ViewModel.SetOclVariableValueFromName("vSlaveMergedToTime", slotSettings.SlaveMergedToTime);
            }
            return View("GenericView", vmc);
        }
        [System.Web.Mvc.Authorize]
        public ActionResult Cacheinvalidation()
        {
            VMClass vmc = ViewModelHelper.CreateFromViewModel("AdminViewModelCacheInvalidation", EcoSpace);
            return View("GenericView", vmc);
        }

        [System.Web.Mvc.Authorize]
        public ActionResult Users()
        {
            // Roles are ensured before the view model is built, so the page works on the roles
            // that exist after that call.
            AppCompleteGeneric.admin.CommonServer.EnsureRoles(EcoSpace as AppCompleteAdminEcoSpace);

            VMClass vmc = ViewModelHelper.CreateFromViewModel("UserAndRolesAdmin", EcoSpace);
            return View("GenericView", vmc);
        }

        [System.Web.Mvc.Authorize]
        public ActionResult Admin()
        {
            AppCompleteGeneric.admin.CommonServer.EnsureRoles(EcoSpace as AppCompleteAdminEcoSpace);

            VMClass vmc = ViewModelHelper.CreateFromViewModel("AdminFunc", EcoSpace);
            return View("GenericView", vmc);
        }


        /// <summary>
        /// Static, so these are shared by every request. Data rebuilds them and reads them only
        /// while holding a lock on _classenames.
        /// </summary>
        static List<string> _classenames = new List<string>();
        static HashSet<string> _classesThatWillBeLimited = new HashSet<string>();

        /// <summary>
        /// Checksum of the model the cached class names were built from. A different checksum from
        /// the running model triggers a rebuild, and the initial null means the first call always
        /// builds.
        /// </summary>
        private static string _checksumstring;

        /// <summary>
        /// Makes log text displayable as HTML. The ampersand is replaced first so the entities
        /// produced by the later replacements are not escaped again. Null becomes an empty string.
        /// </summary>
        private static string HtmlSafe(string s)
        {
            if (s == null)
                return "";
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }


        [System.Web.Mvc.Authorize]
        public ActionResult Log(LogVM vm, string submitButton = "")
        {

            // DoMarker writes a MARK line to the central log. When the exceptions log is selected,
            // an Exception is passed as well.
            if (submitButton == "DoMarker")
            {
                if (vm != null && vm.Exceptions)
                {
                    Common.CentralLogging("MARK:MARK:MARK:MARK:MARK:MARK:MARK:MARK:MARK:", new Exception("MARK"));
                }
                else
                    Common.CentralLogging("MARK:MARK:MARK:MARK:MARK:MARK:MARK:MARK:MARK:");
            }
            else if (submitButton == "RunNow")
            {
                // RunNow calls RunASAP on every ServerSideViewModel whose name equals the filter.
                // The "<No filter>" sentinel, set further down, means there is nothing to run.
                if (vm != null && !string.IsNullOrEmpty(vm.FilterOnSSVM) && vm.FilterOnSSVM != "<No filter>")
                {
                    foreach (var ssvm in EcoSpace.Extents.AllInstances<ServerSideViewModel>())
                    {
                        if (ssvm.Name == vm.FilterOnSSVM)
                        {
                            ssvm.RunASAP();
                        }
                    }
                    // Saved, so the watch loop (its own space) sees the request when it refreshes.
                    EcoSpace.UpdateDatabase();
                }
            }

            // When nothing was bound, a fresh model shows the last 300 rows of the normal log.
            if (vm == null)
            {
                vm = new LogVM()
                {
                    RowsFromBottom = 300
                };
            }

            // The dropdown is filled only when the model does not already carry one, and it is
            // sorted by name.
            if (vm.SSVMS == null)
            {
                vm.SSVMS = new List<SelectListItem>();

                foreach (var ssvm in EcoSpace.Extents.AllInstances<ServerSideViewModel>().OrderBy((a, b) => string.Compare(a.Name, b.Name)))
                {
                    vm.SSVMS.Add(new SelectListItem() { Text = ssvm.Name, Value = ssvm.Name });
                }
            }

            if (string.IsNullOrEmpty(vm.FilterOnSSVM))
                vm.FilterOnSSVM = "<No filter>";

            // Picks the log file: the last matching name in enumeration order wins. Names
            // containing ERRORS match when Exceptions is set; other names match otherwise. If none
            // matches, LogName stays unset, the file check fails and LogText is left as bound.
            foreach (var logname in LogUsage.GettheLogfilesOnTheServer())
            {
                if (logname.Contains("ERRORS") && vm.Exceptions)
                    vm.LogName = logname;
                if (!logname.Contains("ERRORS") && !vm.Exceptions)
                    vm.LogName = logname;
            }

            if (System.IO.File.Exists(vm.LogName))
            {

                var sb = new StringBuilder();
                // FileShare.ReadWrite lets the file be opened while the logger still has it open
                // for writing. The whole file is loaded and each line escaped before any
                // filtering.
                using (FileStream fstream = new FileStream(vm.LogName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var logFile = new StreamReader(fstream, Encoding.Default, true))
                {
                    List<string> lines = new List<string>();
                    while (!logFile.EndOfStream)
                    {
                        lines.Add(HtmlSafe(logFile.ReadLine()));
                    }
                    var linesread = 0;
                    var linesshown = 0;

                    var willBeFilteredOnSSVM = vm.FilterOnSSVM != "<No filter>";

                    List<string> continuationRows = new List<string>();

                    string lastGroupdesignator = "";

                    // Lines are walked from the end of the file backwards, so output is newest
                    // first. The walk stops once RowsFromBottom rows are shown or every line has
                    // been read.
                    while ((linesshown < vm.RowsFromBottom) && (linesread < lines.Count))
                    {
                        var row = lines[lines.Count - linesread - 1];

                        if (willBeFilteredOnSSVM)
                        {
                            //Date: 2016-09-01 19:09:34,864

                            var splitted = row.Split(':');
                            // A row splitting on ':' into more than five parts counts as a header
                            // row, with field 4 holding the view model name or MARK. Shorter rows
                            // are treated as continuation lines of the header above them.
                            if (splitted.Length > 5)
                            {
                                if ((splitted[4] == vm.FilterOnSSVM) || (splitted[4] == "MARK"))
                                {
                                    // The first two fields rebuild the timestamp to the minute,
                                    // e.g. "2016-09-01 19" and "09" give "2016-09-01 19:09". If
                                    // parsing fails, the row is still shown but without a group
                                    // heading.
                                    var sn = splitted[0] + ":" + splitted[1];
                                    DateTime date;
                                    if (DateTime.TryParse(sn, out date))
                                    {
                                        var groupdesignator = "";
                                        var ts = (DateTime.Now - date);
                                        // Age buckets: a row 45 minutes old falls in "Less than 60
                                        // minutes ago". Anything from 60 minutes up to two days
                                        // counts as "Yesterday", e.g. one 3 hours old.
                                        if (ts.TotalMinutes < 5)
                                            groupdesignator = "Less than 5 minutes ago";
                                        else
                                        if (ts.TotalMinutes < 10)
                                            groupdesignator = "Less than 10 minutes ago";
                                        else
                                        if (ts.TotalMinutes < 30)
                                            groupdesignator = "Less than 30 minutes ago";
                                        else
                                        if (ts.TotalMinutes < 60)
                                            groupdesignator = "Less than 60 minutes ago";
                                        else
                                        if (ts.TotalDays < 2)
                                            groupdesignator = "Yesterday";
                                        else
                                            groupdesignator = "Older than 2 days";
                                        // A heading is written only when the bucket differs from
                                        // the previous shown header, so consecutive rows of the
                                        // same age share one heading.
                                        if (lastGroupdesignator != groupdesignator)
                                        {
                                            sb.AppendLine("<h2>" + groupdesignator + "</h2><br/>");
                                            lastGroupdesignator = groupdesignator;
                                        }
                                    }
                                    // Only the header row counts toward RowsFromBottom. The
                                    // continuation lines gathered before it lie below it in the
                                    // file, and are appended after it uncounted, restoring file
                                    // order under the header.
                                    sb.AppendLine(row + "<br/>");
                                    linesshown++;
                                    foreach (var line in continuationRows)
                                    {
                                        sb.AppendLine(line + "<br/>");
                                    }
                                }
                                // Cleared after every header row, matching or not, so continuation
                                // lines only ever attach to the header directly above them.
                                continuationRows.Clear();
                            }
                            else
                            {
                                // Inserting at the front keeps the lines in file order while
                                // walking backwards. Past 20, the line furthest below the header
                                // is dropped, so the 20 nearest lines are kept.
                                continuationRows.Insert(0, row);
                                if (continuationRows.Count > 20)
                                    continuationRows.RemoveAt(continuationRows.Count - 1);
                            }
                        }
                        else
                        {
                            // Without a filter, every line, continuation or not, is shown and
                            // counted.
                            sb.AppendLine(row + "<br/>");
                            linesshown++;
                        }
                        linesread++;

                    }
                }
                // Set only when the file exists; otherwise the page shows whatever LogText was
                // bound.
                vm.LogText = sb.ToString();
            }


            return View("LogView", vm);
        }

        [System.Web.Mvc.Authorize]
        public ActionResult WorkInfo(WorkInfoVM vm)
        {
            var filterText = "";
            if (vm != null && !string.IsNullOrEmpty(vm.Filter))
                filterText = vm.Filter;
            // An empty filter splits into a single empty entry, which the check filters[0] != ""
            // treats as no filter. Filter terms are separated by ';' and matched
            // case-insensitively as substrings; any one match includes the key.
            var filters = filterText.Split(';');

            if (vm == null)
                vm = new WorkInfoVM();
            vm.Names = new List<string>();
            vm.LogLinks= new List<string>();
            // Timing keys are listed in sorted order. Keys containing '¤' become links (see
            // LogLink) and all others plain names.
            foreach (var x in LogUsage.Timings.OrderBy(x => x.Key))
            {
                var go = true;
                if (filters.Length > 0 && filters[0] != "")
                {
                    go = false;
                    foreach (var filter in filters)
                    {
                        // Each term is a case-insensitive substring match. For example, filter
                        // "sync;mail" keeps any key containing either "sync" or "mail".
                        if (x.Key.ToLower().IndexOf(filter.ToLower()) != -1)
                            go = true;
                    }
                }
                if (go)
                {
                    if (x.Key.Contains("¤"))
                        vm.LogLinks.Add(x.Key);
                    else
                        vm.Names.Add(x.Key);
                }
            }

            return View("WorkInfoView", vm);
        }


        [System.Web.Mvc.Authorize]
        public ActionResult MemoryInfo(MemoryInfoVM vm)
        {
            // Nothing is computed here. Because MemoryInfoVM setters write process-wide static
            // switches, binding posted values to this model changes tracking for the whole
            // process.
            return View("MemoryInfoView", vm);
        }

        [System.Web.Mvc.Authorize]
        public ActionResult LogLink(string item)
        {
            LogVM vm = new LogVM();
            // The text after the first '¤' becomes the view model filter. An item without '¤'
            // makes the index 1 access throw.
            vm.FilterOnSSVM = item.Split('¤')[1];
            // Log is called without a submitButton, so it only displays and never writes a marker
            // or runs anything.
            return Log(vm);
        }

        [System.Web.Mvc.Authorize]
        public ActionResult WorkInfoLink(string item)
        {
            // The whole item becomes the filter, so any ';' in it splits it into several terms.
            return this.WorkInfo(new WorkInfoVM() { Filter = item });
        }

        [System.Web.Mvc.Authorize]
        public ActionResult Data()
        {
            // Null means no model has been started in A0, and an empty class list is shown.
            var z = ACApplication.GetStartedAndRunningFromDatabaseIdentity(EcoSpace, DatabaseIdentity.A0);
            if (z == null) // no model running in A0 yet
                return View("DataView", new VMClassesInA0OrAdmin() { Classenames = new List<string>(), ClassesThatWillBeLimited = new HashSet<string>(), Header = "No model running in A0", DB = "A0" });

            // An EcoSpace for the running model is borrowed by checksum, with the lambda supplying
            // the model file, and handed back in the finally block below.
            var newEs = RunningModelEcoSpaceBase.Borrow(z.GetCurrentCheckSumstring(), () => z.CurrentVersion.ModlrFile, "", MapPathService.GetDataDirectory(), null);
            lock (_classenames)
            {
                if (z.GetCurrentCheckSumstring() != _checksumstring)
                {
                    _checksumstring = z.GetCurrentCheckSumstring();

                    _classenames.Clear();
                    _classesThatWillBeLimited.Clear();
                    foreach (IClass o in newEs.TypeSystem.AllClasses)
                    {
                        // Only concrete, non-implicit, persistent classes are listed. A class with
                        // more than 30 structural features, counting all that
                        // AllStructuralFeatures returns, is also marked as limited.
                        if (!o.IsAbstract && (!o.IsImplicit) && (o.Persistent))
                        {
                            _classenames.Add(o.Name);
                            if (o.AllStructuralFeatures.Count > 30)
                                _classesThatWillBeLimited.Add(o.Name);
                        }
                    }
                    _classenames.Sort();
                }
            }

            try
            {
                // The view gets copies, taken under the lock, of the shared static collections.
                VMClassesInA0OrAdmin vmc;
                // The view gets copies taken under the lock, so a rebuild by another request
                // cannot change the lists while the view renders.
                lock (_classenames)
                    vmc = new VMClassesInA0OrAdmin() { Classenames = new List<string>(_classenames), ClassesThatWillBeLimited = new HashSet<string>(_classesThatWillBeLimited) };
                vmc.Header = "Classes in A0";
                vmc.DB = "A0";
                vmc.ShowQueryWinLink = true;
                return View("DataView", vmc);
            }
            finally
            {
                RunningModelEcoSpaceBase.ReturnEcoSpace(newEs);
            }

        }

        [System.Web.Mvc.Authorize]
        public ActionResult DataAdmin()
        {

            List<string> classenames = new List<string>();
            HashSet<string> ClassesThatWillBeLimited = new HashSet<string>();
            // Unlike Data, this is rebuilt on every call from the admin EcoSpace's own type system
            // and does not require classes to be persistent.
            foreach (IClass o in EcoSpace.TypeSystem.AllClasses)
            {
                if (!o.IsAbstract && (!o.IsImplicit))
                {
                    classenames.Add(o.Name);
                    if (o.AllStructuralFeatures.Count > 30)
                        ClassesThatWillBeLimited.Add(o.Name);
                }
            }
            classenames.Sort();

            VMClassesInA0OrAdmin vmc = new VMClassesInA0OrAdmin() { Classenames = classenames, ClassesThatWillBeLimited = new HashSet<string>() };
            vmc.Header = "Classes in Admin";
            vmc.DB = "Admin";
            return View("DataView", vmc);
        }
        private void RefreshAutoFormCacheIfNeeded(ACApplication z)
        {
        }
    }

    public class VMClassesInA0OrAdmin
    {
        public List<string> Classenames { get; set; }
        public HashSet<string> ClassesThatWillBeLimited { get; set; }

        public string Header { get; internal set; }

        public string DB { get; internal set; }

        public bool ShowQueryWinLink { get; internal set; }
    }

    public class WorkInfoVM
    {
        public string Filter { get; set; }

        public List<string> Names { get; set; }
        public List<string> LogLinks { get; set; }
    }
    public class MemoryInfoVM
    {

        /// <summary>
        /// A plain property, not tied to any static state.
        /// </summary>
        public bool UseDisposeFunctionality { get; set; }

        /// <summary>
        /// Reads and writes the static MemoryTracking setting, so setting it on any instance
        /// affects the whole process.
        /// </summary>
        public bool TrackDisposeLifecycle
        {
            get { return MemoryTracking.TrackDisposeLifecycle; }
            set
            {
                MemoryTracking.TrackDisposeLifecycle = value;
            }
        }

        public bool CollectInstantiationStackTrace
        {
            get { return MemoryTracking.CollectInstantiationStackTrace; }
            set { MemoryTracking.CollectInstantiationStackTrace = value; }
        }

        /// <summary>
        /// The getter reports only the Datablock flag, while the setter sets the flag for all eight
        /// types together, so they stay in step only when changed through this property.
        /// </summary>
        public bool RunProperDisposeForAll
        {
            get { return Eco.Support.FinalizationDebugger<Eco.DataRepresentation.Datablock>.RunProperDispose; }
            set
            {
                Eco.Support.FinalizationDebugger<Eco.DataRepresentation.Datablock>.RunProperDispose = value;
                Eco.Support.FinalizationDebugger<Eco.DataRepresentation.ObjectContents>.RunProperDispose = value;
                Eco.Support.FinalizationDebugger<Eco.DataRepresentation.ObjectIdCollection>.RunProperDispose = value;
                Eco.Support.FinalizationDebugger<Eco.DataRepresentation.SingleAssociationEnd>.RunProperDispose = value;
                Eco.Support.FinalizationDebugger<Eco.DataRepresentation.IndirectSingleAssociationEnd>.RunProperDispose = value;
                Eco.Support.FinalizationDebugger<Eco.DataRepresentation.MultiAssociationEnd>.RunProperDispose = value;
                Eco.Support.FinalizationDebugger<Eco.DataRepresentation.IndirectMultiAssociationEnd>.RunProperDispose = value;
                Eco.Support.FinalizationDebugger<Eco.DataRepresentation.ObjectIdList>.RunProperDispose = value;
            }
        }

        /// <summary>
        /// Each read returns a new Process object, refreshed so its memory and time counters are
        /// current.
        /// </summary>
        public Process CurrentProcess
        {
            get
            {
                Process cp = Process.GetCurrentProcess();
                cp.Refresh();
                return cp;
            }
        }

        /// <summary>
        /// Reading this property also turns on CollectReport on the shared singleton, a side effect
        /// that stays in place after the page renders.
        /// </summary>
        public ReportingRecyclableMemoryStreamManager ReportingRecyclableMemoryStreamManager
        {
            get
            {
                ReportingRecyclableMemoryStreamManager.Singleton.CollectReport = true;
                return ReportingRecyclableMemoryStreamManager.Singleton; }
        }


        public Microsoft.IO.RecyclableMemoryStreamManager RecyclableMemoryStreamManager
        {
            get { return ReportingRecyclableMemoryStreamManager.MemoryStreamManager; }
        }
    }



    public class LogVM
    {

        public bool Exceptions { get; set; }
        public string LogText { get; set; }
        public string LogName { get; internal set; }
        public List<SelectListItem> SSVMS { get; internal set; }
        public string FilterOnSSVM { get; set; }

        /// <summary>
        /// Same default of 300 as the model built in Log when none is bound.
        /// </summary>
        public int RowsFromBottom { get; set; } = 300;
    }


    public class IndexVM
    {
        public string ServerUrl { get; set; }
    }


}
