/*
 * Runs a periodic supervision lap over three application slots, using one shared admin object
 * space that holds each slot's application record. Every tenth call to Watch refreshes that space
 * and then checks each slot in turn. A slot check applies any pending database create or evolve
 * request, and reloads the slot's running model when the model checksum changed or its persistence
 * mapper recorded errors. The results go into per-slot entries in _systems. After a full pass has
 * created the admin space, each call also runs the server-side view models whose interval has
 * passed, plus slot sync work. A failure that reaches Watch's handler releases the admin space and
 * clears all slot entries, so the next full pass starts from scratch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using AppCompleteGeneric.admin;
using EcoSpaceGenericx;
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.Services;
using Eco.Persistence;
using Eco.ViewModel.Runtime;
using Eco.Wcf.Server;
namespace AppCompleteGeneric
{
    /// <summary>
    /// All members and state are static, so the whole process shares one watcher. Its lap counter
    /// only advances when Watch is called again.
    /// </summary>
    public class PeriodicActionWatcherAndHealth
    {
        /// <summary>
        /// Admin object space shared by the methods here. It is created lazily on a full pass and
        /// read by the periodic-action check, the e-mail and KPI actions and the log truncation.
        /// Only ShutdownAdminEcoSpace sets it back to null.
        /// </summary>
        static AppCompleteAdminEcoSpace _ecoSpace = null;
        /// <summary>
        /// Backing fields for LastWatchStarted and LastWatchFinished. They are written on every
        /// call that gets past the URL checks, including calls that skip the full pass, and
        /// GetStatusString shows them.
        /// </summary>
        private static DateTime _lastWatchStarted;
        private static DateTime _lastWatchFinished;

        /// <summary>
        /// A new password for the admin user "a" (read from App_Data/PwdReset.txt at start by
        /// PeriodicActionSupervisor); the next full watch lap sets it and clears this.
        /// </summary>
        public static string PwdReset { get; set; }

        public static void Watch()
        {

            // An empty server URL leaves nothing to supervise. The admin space and all slot state
            // are released, and the call ends without touching the timestamps or the lap counter.
            if (AppCompleteGenericCommon.Common.GetMDrivenServerUrl() == "")
            {
                ShutdownAdminEcoSpace();
                return;

            }
            if (_ecoSpace!=null)
            {
                string inuse, expected;
                _ecoSpace.GetTheUsedUrl(out inuse, out expected);

                // If the live admin space was built for a different server URL than the one now
                // configured, the mismatch is remembered for the status page and the space is
                // discarded. The counter is reset to 0, so this same call makes a full pass with a
                // new space.
                if (expected != AppCompleteGenericCommon.Common.GetMDrivenServerUrl())
                {
                    AppCompleteGenericCommon.Common.RememberThisError("Expected "+AppCompleteGenericCommon.Common.GetMDrivenServerUrl()+" but got "+ expected);
                    ShutdownAdminEcoSpace();
                    _lapcount = 0;
                }

            }
            LastWatchStarted = DateTime.Now;
            // The heavy pass runs only when the counter is 0, 10, 20 and so on; calls 1 to 9 go
            // straight to the periodic actions. If the pass throws, the increment below is
            // skipped. The counter then stays on a multiple of ten, so the next call retries the
            // full pass.
            try
            {
// ReSharper disable InconsistentNaming
                if (_lapcount % 10 == 0)
// ReSharper restore InconsistentNaming
                {
                    // A new admin space is made when none exists, which is on the first full pass
                    // and after any shutdown.
                    if (_ecoSpace == null)
                    {
                        _ecoSpace = new AppCompleteAdminEcoSpace();
                        _ecoSpace.Active = true;
                        AppCompleteGenericCommon.Common.CentralLogging("Getting new Admin EcoSys ");
                    }
                    var es = _ecoSpace;
                    // A space that reports itself inactive is treated as broken. The throw sends
                    // control to the catch, which destroys the space so the next full pass builds
                    // a new one.
                    if (es != null && es.Active == false)
                    {
                        throw new Exception("Main EcoSpace not Active so it will be recreated");
                    }
                    if (es != null)
                    {
                        // The refresh comes first, so the password reset and all three slot checks
                        // work on the refreshed space.
                        es.Refresh();
                        if (!string.IsNullOrEmpty(PwdReset))
                            DoPwdReset(es);
                        bool systemHadErrors;
                        var haderrsinaddingsystem = false;
                        var hadmodlrfilecrcerrors = false;

                        // The slots are checked in a fixed order, and an error in one does not
                        // stop the others. The pass is aborted only after all three have run, if
                        // any of them reported an error.
                        Watch(MDriven.MDrivenServer.DatabaseIdentity.PServer40, es, out systemHadErrors, out hadmodlrfilecrcerrors);
                        if (systemHadErrors) haderrsinaddingsystem = true;

                        Watch(MDriven.MDrivenServer.DatabaseIdentity.PServer41, es, out systemHadErrors, out hadmodlrfilecrcerrors);
                        if (systemHadErrors) haderrsinaddingsystem = true;

                        Watch(MDriven.MDrivenServer.DatabaseIdentity.PServer42, es, out systemHadErrors, out hadmodlrfilecrcerrors);
                        if (systemHadErrors) haderrsinaddingsystem = true;

                        if (haderrsinaddingsystem) throw new Exception("Errors in Watch so Main EcoSpace will be recreated");
                    }
                }
// ReSharper disable InconsistentNaming
                _lapcount++;
// ReSharper restore InconsistentNaming
                if (_ecoSpace!=null)
                {
                    // The diagnostics get the id and start time fixed when this class was first
                    // used, the process's paged memory and the number of slots now tracked.
                    LogUsage.UpdateDiagnostics(_createGuid, _createTime,Process.GetCurrentProcess().PagedMemorySize64,_systems.Count);
                    // The queued timings are counted each lap; the count goes to the portal at most every 15 minutes.
                    var typeSystemA0 = RunningModelEcoSpaceBase.GetTypeSystemServiceForDBId(MDriven.MDrivenServer.DatabaseIdentity.A0);
                    // When slot A0 has no type system service yet, zero classes are reported, but
                    // its view model names are still counted.
                    LogUsage.PeriodiclyConsolidateTransactionCounts(typeSystemA0 == null ? 0 : typeSystemA0.TypeSystem.AllClasses.Count,
                        ViewModelDefinitionsInApplication.ViewModelNames(RunningModelEcoSpaceBase.GetTypeFromDBId(MDriven.MDrivenServer.DatabaseIdentity.A0)).Count);
                    // These run on every call once an admin space exists, not only on full passes.
                    // Inside CheckPeriodicActions, a slot that has no entry in _systems or is
                    // marked ShutDown is skipped.
                    CheckPeriodicActions(MDriven.MDrivenServer.DatabaseIdentity.PServer40);
                    CheckPeriodicActions(MDriven.MDrivenServer.DatabaseIdentity.PServer41);
                    CheckPeriodicActions(MDriven.MDrivenServer.DatabaseIdentity.PServer42);
                    MDriven.MDrivenServer.SlotSyncWork.Run(MDriven.MDrivenServer.DatabaseIdentity.PServer40);
                    MDriven.MDrivenServer.SlotSyncWork.Run(MDriven.MDrivenServer.DatabaseIdentity.PServer41);
                    MDriven.MDrivenServer.SlotSyncWork.Run(MDriven.MDrivenServer.DatabaseIdentity.PServer42);
                }
            }
            catch (Exception x)
            {

                // Any failure lands here, including the exceptions thrown on purpose above. It
                // releases the admin space and every slot entry, and LastWatchFinished is still
                // set afterwards.
                AppCompleteGenericCommon.Common.CentralLogging(x);
                ShutdownAdminEcoSpace();
            }
            LastWatchFinished = DateTime.Now;

        }

        /// <summary>
        /// Sets PwdReset as the password of ASP_User "a" through the membership provider (which
        /// stores it hashed) and clears PwdReset, whether it worked or not.
        /// </summary>
        private static void DoPwdReset(AppCompleteAdminEcoSpace es)
        {
            // PwdReset is cleared before any work starts, so a failing reset is attempted once and
            // not repeated on every later full pass.
            var newpwd = PwdReset;
            PwdReset = null;
            try
            {
                // Only the first ASP_User whose name is exactly 'a' is used.
                var user = es.Ocl.Evaluate("ASP_User.allinstances->select(name='a')->first").GetValue<Eco.Web.AspProviders.ASP_User>();
                if (user == null)
                {
                    AppCompleteGenericCommon.Common.CentralLogging("PwdReset: there is no ASP_User 'a' - password not set");
                    return;
                }
                // The provider is built here and bound to the admin space passed in. Its
                // initialization settings are empty and its application name is set to "/" before
                // any password call.
                var provider = new Eco.Web.AspProviders.EcoMembershipProvider();
                provider.InjectEcoSpaceFromOutSide(es);
                provider.Initialize("EcoMembershipProvider", new System.Collections.Specialized.NameValueCollection());
                provider.ApplicationName = "/";
                // ResetPassword returns a newly generated password, which is passed straight on as
                // the old password to ChangePassword. done is false when the provider refuses the
                // change.
                var done = provider.ChangePassword("a", provider.ResetPassword("a", null), newpwd);
                es.UpdateDatabase();
                AppCompleteGenericCommon.Common.CentralLogging("PwdReset: password of ASP_User 'a' " + (done ? "set" : "NOT set"));
            }
            catch (Exception x)
            {
                AppCompleteGenericCommon.Common.CentralLogging("PwdReset: setting the password of ASP_User 'a' failed", x);
            }
        }

        /// <summary>
        /// Runs the due server-side view models of one slot against that slot's running model. It
        /// needs the slot entry and model bytes stored by the last recreate in the per-slot Watch.
        /// </summary>
        private static void CheckPeriodicActions(MDriven.MDrivenServer.DatabaseIdentity dbid)
        {
            using (new PersistenceTiming("BorPredPeriodicActionCheck_" + AppCompleteGenericCommon.Common.GetDatabaseIdAsString(dbid)))
            {

                OneSystem onesys;
                // Nothing runs for a slot that the last full pass did not register, or that it
                // marked ShutDown.
                if (_systems.TryGetValue(dbid, out onesys) && !onesys.ShutDown)
                {
                    var app = ACApplication.GetFromDatabaseIdentity(_ecoSpace, dbid);
                    // The slot's application record in the admin space must also be in the Started
                    // state.
                    if (app != null && app.AsIObject().StateMachine.IsInState(ACApplication.Eco_StateMachineConsts.Started))
                    {

                        RunningModelEcoSpaceBase rmes = null;
                        try
                        {
                            // The running model space is borrowed with the checksum and model
                            // bytes stored at the last recreate. Actions therefore run against the
                            // model that was last loaded, even if a newer version has been
                            // uploaded since.
                            rmes = RunningModelEcoSpaceBase.Borrow(onesys.LastCheckCheckSumstring, () => onesys.Modlr, AppCompleteGenericCommon.Common.GetDatabaseIdAsString(dbid), AppCompleteGenericCommon.Common.GetFilePathToAppData(), null);
                        }
                        catch (Exception x)
                        {
                            AppCompleteGenericCommon.Common.CentralLogging("CheckPeriodicActions " + AppCompleteGenericCommon.Common.GetDatabaseIdAsString(dbid) + "Problem RunningModelEcoSpaceBase.Borrow", x);
                            // A borrow failure stops this slot's actions until a later full pass
                            // resets ShutDown.
                            onesys.ShutDown = true;
                            return;
                        }

                        try
                        {

                            // The borrowed space is activated lazily, by the first view model that
                            // is due. If none is due, the space goes back unactivated. Once set,
                            // mayRun stays true for the rest of the loop.
                            bool firstinloop = true;
                            bool mayRun = false;

                            foreach (var serversidevm in onesys.ServerSideViewModels)
                            {
                                // Asking records the run time at once. A view model therefore
                                // counts as run even when its Ocl is empty or its execution
                                // throws.
                                if (onesys.StartServerSideViewModelRunQuestion(serversidevm))
                                {
                                    try
                                    {

                                        if (firstinloop)
                                        {
                                            rmes.Active = true;
                                            firstinloop = false;
                                            mayRun = true;
                                        }

                                        if (mayRun)
                                        {


                                            // View models without an Ocl are skipped silently.
                                            if (!string.IsNullOrEmpty(serversidevm.Ocl))
                                            {
                                                using (PersistenceTiming pt2 = new PersistenceTiming("BorPredPeriodicActionCheck_" + AppCompleteGenericCommon.Common.GetDatabaseIdAsString(dbid)))
                                                {
                                                    AppCompleteGenericCommon.Common.CentralLogging("BEFORE EXECUTE Periodic Action " + AppCompleteGenericCommon.Common.GetDatabaseIdAsString(dbid) + serversidevm.Name);
                                                    // The returned list is null when the view model has
                                                    // no application. In that case the query below runs
                                                    // with no variables.
                                                    var variablelistserv = HandleCreationOfVariablesExecutionOfPreEALEtc(_ecoSpace, rmes, serversidevm);

                                                    // The OCL is run as a persistent-storage query in
                                                    // the running space, capped at MaxAnswers objects.
                                                    // Each returned object then goes to the job actions,
                                                    // and dirtyCount is shared by reference across all
                                                    // objects of this one query.
                                                    IObjectList ol = rmes.OclPs.Execute(null, serversidevm.Ocl, variablelistserv, serversidevm.MaxAnswers.Value);
                                                    var jobActions = new MDriven.MDrivenServer.CommonServerSideJobActions("Watch");
                                                    var dirtyCount = 0;
                                                    foreach (IEcoObject ie in ol)
                                                    {
                                                        jobActions.RunOneViewObjectCombination(ref dirtyCount, variablelistserv, rmes, serversidevm.Name, dbid, ie);
                                                    }
                                                    AppCompleteGenericCommon.Common.CentralLogging("AFTER EXECUTE Periodic Action " + AppCompleteGenericCommon.Common.GetDatabaseIdAsString(dbid) + " " + serversidevm.Ocl+" "+ol.Count.ToString());
                                                }
                                            }

                                        }
                                    }
                                    catch (Exception x)
                                    {
                                        // An error in one view model is logged, and the loop moves
                                        // on to the next.
                                        AppCompleteGenericCommon.Common.CentralLogging("Serverside viewmodel " + serversidevm.Name, x);
                                    }

                                }
                            }



                        }
                        finally
                        {
                            // The borrowed space is returned on every path, including when an
                            // exception escapes the loop.
                            RunningModelEcoSpaceBase.ReturnEcoSpace(rmes);
                        }
                    }


                }
            }
        }

        /// <summary>
        /// Gives each target variable the value of every source variable that has the same name and
        /// the same type name. Variables present in only one list are left alone. For example, a
        /// source 'x: Integer' holding 5 sets a target 'x: Integer' to 5, but leaves a target 'x:
        /// String' unchanged.
        /// </summary>
        internal static void MergeVariablesBasedOnNameFromFirstToSecond(IModifiableVariableList sourcelist, IExternalVariableList targetlist)
        {
            foreach (IExternalVariable ext in sourcelist)
            {
                foreach (IExternalVariable et in targetlist)
                {

                    if (ext.Name == et.Name && ext.StaticUmlType.Name == et.StaticUmlType.Name)
                        et.Element.Assign(ext.Element);
                }
            }
        }

        /// <summary>
        /// Builds the variable list for one server-side view model in two levels. The
        /// application-wide level lives in the admin space and the view-model level lives in the
        /// running space. Returns null when the view model or its application is missing.
        /// </summary>
        private static IModifiableVariableList HandleCreationOfVariablesExecutionOfPreEALEtc(AppCompleteAdminEcoSpace serverModelEs, RunningModelEcoSpaceBase appModelEs, ServerSideViewModel serversidevm)
        {
            if (serversidevm != null && serversidevm.ACApplication != null)
            {
                var varserv = serverModelEs.GetEcoService<IVariableFactoryService>();
                var variablelistserv = varserv.CreateVariableList();
                // Application-wide variables are declared from the application's text, then filled
                // by the application's PreEAL. That PreEAL runs in the admin space, which is saved
                // right after.
                FromTextToVars(varserv, variablelistserv, serversidevm.ACApplication.Variables);
                if (string.IsNullOrEmpty(serversidevm.ACApplication.PreEAL) == false)
                {
                    serverModelEs.GetEcoService<IActionLanguageService>().Execute(serversidevm.ACApplication.PreEAL, variablelistserv);
                    serverModelEs.UpdateDatabase();
                }


                var varappms = appModelEs.GetEcoService<IVariableFactoryService>();
                // The list and its variables come from the running space factory.
                var variableappms = varappms.CreateVariableList();
                // The view model's own variables are declared next. Any that match an application
                // variable by name and type name take its value, so the view model's PreEAL below
                // sees values set by the application's PreEAL.
                FromTextToVars(varappms, variableappms, serversidevm.Variables);
                MergeVariablesBasedOnNameFromFirstToSecond(variablelistserv, variableappms);



                // No save follows the view model's PreEAL here, so its changes stay in the running
                // space.
                if (string.IsNullOrEmpty(serversidevm.PreEAL) == false)
                    appModelEs.GetEcoService<IActionLanguageService>().Execute(serversidevm.PreEAL, variableappms);


                return variableappms;

            }

            return null;
        }
        /// <summary>
        /// Declares one null variable per 'name: Type' line. For example, 'a: Integer\r\nb: String'
        /// splits at '\r' into 'a: Integer' and '\nb: String'; Trim removes the newline, giving
        /// variables a and b. A line with no colon or with more than one colon is skipped. Lines
        /// separated by '\n' alone stay one line and are usually skipped for having several colons.
        /// </summary>
        private static void FromTextToVars(IVariableFactoryService varserv, IModifiableVariableList varlistserv, string variablestext)
        {
            if (string.IsNullOrEmpty(variablestext) == false)
            {
                var alllines = variablestext.Split('\r');
                foreach (var oneline in alllines)
                {
                    var parts = oneline.Split(':');

                    if (parts.Count() == 2)
                    {
                        var varname = parts[0].Trim();
                        var vartype = parts[1].Trim().Replace("\n", "");

                        var v1 = varserv.CreateVariable(vartype);
                        v1.AsObject = null;
                        varlistserv.Add(varname, v1);
                    }
                }
            }
        }

        /// <summary>
        /// Runs every enabled action column of a root view model class on that class's content,
        /// inside one undo transaction. It then saves all dirty objects of the running space and
        /// returns how many there were. Any action failure rolls back the whole transaction and
        /// returns 0.
        /// </summary>
        internal static int ExecuteAllRootClassActionsOnViewModel(EcoSpace rmes, VMClass vmc,MDriven.MDrivenServer.DatabaseIdentity dbid)
        {
            var infoaboutlastaction = "";

            rmes.GetEcoService<IUndoService>().StartTransaction();
            try
            {

                // Columns are visited in declared order. infoaboutlastaction holds the text for
                // the latest action, and the rollback log line uses it.
                foreach (var onec in vmc.VMClassDescriptor.ViewModelClass.Columns)
                {
                    if (onec.IsAction)
                    {
                        if (infoaboutlastaction != "")
                            infoaboutlastaction+="\r\n";
                        try
                        {
                            infoaboutlastaction = onec.ViewModel.RootViewModelClass.Name+"."+ onec.ViewModel.RootViewModelClass.Name + "." + onec.Name;

                            bool doit;
                            // Any override text other than the empty string replaces
                            // ExpressionForEnable. The evaluated result is cast straight to bool,
                            // so the expression must yield a Boolean.
                            if (onec.EnableExpressionOverrideFromAbstractAction != "")
                                doit = (bool)OclServiceHelper.GetOclService(vmc.Sp).Evaluate(vmc.Content, onec.EnableExpressionOverrideFromAbstractAction, onec.ViewModel.GetIExternalVariableList()).AsObject;
                            else
                                doit = (bool)OclServiceHelper.GetOclService(vmc.Sp).Evaluate(vmc.Content, onec.ExpressionForEnable, onec.ViewModel.GetIExternalVariableList()).AsObject;

                            var content = vmc.Content;

                            if (doit)
                            {

                                
                                infoaboutlastaction += " executed on ";
                                if (content != null)
                                    infoaboutlastaction += (content as IObject).DefaultStringRepresentation;
                                else
                                    infoaboutlastaction += "null";

                                // Names are compared lower-cased by prefix, and the first match
                                // wins. 'EmailReport' with an empty Expression sends an e-mail;
                                // with an Expression it passes all prefix tests and runs that
                                // Expression generically, unless it is a seek action. 'KpiTotals'
                                // is a KPI action whether or not it has an Expression.
                                var comp = onec.Name.ToLower();
                                if (comp.StartsWith("email") && string.IsNullOrEmpty(onec.Expression))
                                {
                                    infoaboutlastaction += " THIS IS AN EMAIL ACTION ";
                                    DoEmailAction(vmc, dbid, ref infoaboutlastaction);
                                }
                                else if (comp.StartsWith("savefile") && string.IsNullOrEmpty(onec.Expression))
                                {
                                    infoaboutlastaction += " THIS IS A SAVEFILE ACTION ";
                                    DoSaveFileAction(vmc, dbid, ref infoaboutlastaction);
                                }
                                else if (comp.StartsWith("kpi"))
                                {
                                    infoaboutlastaction += " THIS IS A KPI ACTION ";
                                    DoKPIAction(vmc, dbid, ref infoaboutlastaction);
                                }
                                else if (comp.StartsWith("sqlimport"))
                                {
                                    infoaboutlastaction += " THIS IS A SQLIMPORT ACTION ";
                                    DoSQLImportAction(vmc, dbid, ref infoaboutlastaction);
                                }
                                else if (onec.IsSeekAction())
                                {
                                    DoSeekAction(vmc, onec, dbid, ref infoaboutlastaction);
                                }
                                else
                                {
                                    infoaboutlastaction += " THIS IS A GENERIC ACTION";
                                    vmc.Sp.GetActionLanguageService().Execute(content, onec.Expression, onec.ViewModel.GetIExternalVariableList());
                                }
                                
                            }
                            else
                            {
                                infoaboutlastaction += " Skipped ";
                                if (content != null)
                                    infoaboutlastaction += (content as IObject).DefaultStringRepresentation;
                                else
                                    infoaboutlastaction += "null";

                                infoaboutlastaction += " due to enable==false";
                            }

                            // This counts every dirty object in the running space so far, not only
                            // those this one action touched.
                            var nouserdirtyobjects = vmc.Sp.GetDirtyListService().AllDirtyObjects().Count;
                            AppCompleteGenericCommon.Common.CentralLogging("Execute: "+infoaboutlastaction+" " + onec.ViewModel.RootViewModelClass.Name + " touched " + nouserdirtyobjects.ToString() + " objects");
                          
                            
                        }
                        catch (Exception x)
                        {
                            AppCompleteGenericCommon.Common.CentralLogging("Execute: "+ infoaboutlastaction, x);
                            // The rethrow reaches the outer catch, which rolls back the whole
                            // transaction, including actions that succeeded earlier in the loop.
                            throw;
                        }

                    }
                }
                // The transaction is committed before saving. The count is taken before
                // UpdateDatabaseWithList, so it is the number of objects sent to be saved.
                rmes.GetEcoService<IUndoService>().CommitTransaction();
                var nodirt = vmc.Sp.GetDirtyListService().AllDirtyObjects().Count;
                vmc.Sp.GetPersistenceService().UpdateDatabaseWithList<IObjectInstance>(vmc.Sp.GetDirtyListService().AllDirtyObjects());
                if (nodirt > 0)
                    AppCompleteGenericCommon.Common.CentralLogging("Execute: " + infoaboutlastaction + " saved "  + nodirt.ToString() + " objects");
                return nodirt;
            }
            catch (Exception x)
            {
                AppCompleteGenericCommon.Common.CentralLogging("Rolling back " + infoaboutlastaction + " Error as follows ");
                rmes.GetEcoService<IUndoService>().RollbackTransaction();
                AppCompleteGenericCommon.Common.CentralLogging(x);
                return 0;
            }
        }

        /// <summary>
        /// Imports rows returned by an SQL query into objects through a named view model. The
        /// connection settings come from attribute columns on the root class. Failures are
        /// rethrown, which rolls back the caller's transaction.
        /// </summary>
        private static void DoSQLImportAction(VMClass vmc, MDriven.MDrivenServer.DatabaseIdentity dbid, ref string info)
        {
            string constr = "";
            string query = "";
            string key = "";
            string viewmodelname = "";
            foreach (var onec in vmc.VMClassDescriptor.ViewModelClass.Columns)
            {
                if (onec.IsAction == false)
                {
                    // Only non-action, natively typed columns named connectionstring, query, key
                    // or viewmodel are read, in any letter case. If two columns share a name, the
                    // later one wins.
                    if (vmc[onec.Name] is VMNativeTypeAttribute)
                    {
                        switch (onec.Name.ToLower())
                        {
                            case "connectionstring":
                                constr = (string)((vmc[onec.Name] as VMNativeTypeAttribute).Value);
                                break;
                            case "query":
                                query = (string)((vmc[onec.Name] as VMNativeTypeAttribute).Value);
                                break;
                            case "key":
                                key = (string)((vmc[onec.Name] as VMNativeTypeAttribute).Value);
                                break;
                            case "viewmodel":
                                viewmodelname = (string)((vmc[onec.Name] as VMNativeTypeAttribute).Value);
                                break;
                        }

                    }
                }

            }

            // The key is optional; a missing connection string, query or view model name only logs
            // a hint and imports nothing.
            if (string.IsNullOrEmpty(constr) || string.IsNullOrEmpty(query) || string.IsNullOrEmpty(viewmodelname))
            {
                AppCompleteGenericCommon.Common.CentralLogging("SQLImport requires 'connectionstring' and 'query' and 'viewmodel' as attributes on root class - optionally also 'key'");
            }
            else
            {
                AppCompleteGenericCommon.Common.CentralLogging("SQLImport " + query + "\\" + viewmodelname + "\\Key=" + key);
                try
                {
                    // All rows are read into memory before any import, with every value turned
                    // into a string. Database nulls come back as DBNull, whose ToString gives an
                    // empty string.
                    List<string[]> sq = new List<string[]>();
                    using (var conn = new System.Data.SqlClient.SqlConnection())
                    {

                        conn.ConnectionString = constr;
                        conn.Open();
                        using (var command = new System.Data.SqlClient.SqlCommand(query, conn))
                        {
                            using (var r = command.ExecuteReader())
                            {

                                while (r.Read())
                                {
                                    var ol = new List<string>();
                                    for (int i = 0; i < r.FieldCount; i++)
                                    {
                                        var val = r.GetValue(i);
                                        if (val == null)
                                            ol.Add("");
                                        else
                                            ol.Add(val.ToString());

                                    }
                                    sq.Add(ol.ToArray());
                                }
                            }
                        }
                    }
                    AppCompleteGenericCommon.Common.CentralLogging("SQLImport #Rows in QueryResult " + sq.Count.ToString());
 
                    // With zero rows, no template view model is built and nothing is imported.
                    if (sq.Count > 0)
                    {
                        var ecosys = vmc.Sp.GetEcoSpaceService() as EcoSpace;
                        var templateviewmodelclas = ViewModelHelper.CreateFromViewModel(viewmodelname, ecosys, null);

                        var sl = new List<string>();

                        foreach (var oen in templateviewmodelclas.AsDictionary.Keys)
                        {
                            sl.Add(oen);
                        }
                        // The header row holds the template view model's member names in
                        // dictionary key order and goes above the data rows. A non-empty key is
                        // passed both as the flag and as the key name.
                        sq.Insert(0, (sl.ToArray()));
                        Eco.ViewModel.Runtime.ImportTabSeperated.ImportTabSep(sq, viewmodelname, !string.IsNullOrEmpty(key), key, ecosys, false);
                    }
                    AppCompleteGenericCommon.Common.CentralLogging("SQLImport done");
                }
                catch (Exception x)
                {
                    AppCompleteGenericCommon.Common.CentralLogging("Error during SQLImport" + x.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// Runs the view model's search, capped at MaxFetch results. For example, a tagged value of
        /// '250' gives 250, while a missing tag or 'abc' keeps the default of 100.
        /// </summary>
        private static void DoSeekAction(VMClass vmc, ViewModelColumn viewmodelcol, MDriven.MDrivenServer.DatabaseIdentity dbid, ref string info)
        {
            var nirrelevant=0;
            var irr = new List<object>();
            List<ViewModelClass> mostrelevantvms;
            const int maxnooffetch = 100;
            int maxf = maxnooffetch;
            var tv = viewmodelcol.TaggedValues.GetItemByTag("MaxFetch");
            if (tv != null)
            {
                int limit;
                if (tv.Value != null && int.TryParse(tv.Value, out limit))
                {
                    maxf = limit;
                }
            }
            info += " THIS IS A SEEK ACTION; limit " + maxf.ToString()+" use tagged value MaxFetch on ActionColumn to change";
// ReSharper disable UnusedVariable
            SearchLogic.ExecuteSearch(vmc.Sp, viewmodelcol.ViewModel,vmc.Element, ref nirrelevant, ref irr, out mostrelevantvms, maxf);
// ReSharper restore UnusedVariable
        }

        /// <summary>
        /// Records one KPI value for each qualifying column of the root class and appends a line to
        /// info for each column whose name starts with kpi.
        /// </summary>
        private static void DoKPIAction(VMClass vmc, MDriven.MDrivenServer.DatabaseIdentity dbid, ref string info)
        {
            // The Integer classifier is looked up once, then used to test each column's expression
            // result type.
            var inttype = vmc.Element.GetTypeSystemService().TypeSystem.GetClassifierByType(typeof(int));
            foreach (var onec in vmc.VMClassDescriptor.ViewModelClass.Columns)
            {
                var comp = onec.Name.ToLower();
                if (comp.StartsWith("kpi") && onec.IsAction == false)
                {
                    
                    // A qualifying column is a non-action column whose name starts with kpi, whose
                    // expression result conforms to Integer and which holds a native value. The
                    // action column, also named kpi..., is left out by the IsAction test.
                    if (onec.ExpressionResultType != null && onec.ExpressionResultType.ConformsTo(inttype) && vmc[onec.Name] is VMNativeTypeAttribute)
                    {
                        var prim = vmc[onec.Name] as VMNativeTypeAttribute ;
                        if (prim.Value != null)
                        {
                            // Each value is saved at once in the admin space, so values recorded
                            // before a later failure stay stored even though the running space is
                            // rolled back.
                            RecordKPIValue(AppCompleteGenericCommon.Common.GetDatabaseIdAsString(dbid), vmc.VMClassDescriptor.Name, onec.Name, (int)prim.Value, DateTime.Now);
                            info += "\r\nKPI Recorded  " + AppCompleteGenericCommon.Common.GetDatabaseIdAsString(dbid) + "." + vmc.VMClassDescriptor.Name + "." + onec.Name + " value:" + prim.Value.ToString();
                        }
                        else
                        {
                            info += "\r\nKPI NOT Recorded  due to null result " + AppCompleteGenericCommon.Common.GetDatabaseIdAsString(dbid) + "." + vmc.VMClassDescriptor.Name + "." + onec.Name;
                        }
                    }
                    else
                    {
                        info += "\r\nColumn named " + comp + " is NOT a valid KPI, Expression must give an integer result";
                    }
                }
            }
            
        }

        /// <summary>
        /// Creates one KPIValue in the admin space and saves it immediately. It relies on _ecoSpace
        /// being set.
        /// </summary>
        private static void RecordKPIValue(string kpisys, string kpigroup, string kpiname, int value, DateTime time)
        {
            KPIValue kv = new KPIValue(_ecoSpace);
            kv.Time = time;
            kv.Value = value;
            kv.DatabaseIdentity = kpisys;
            kv.GroupName = kpigroup;
            kv.Name = kpiname;
            _ecoSpace.UpdateDatabase();
        }

        /// <summary>
        /// Writes the root class content as XML to a file, optionally transformed by XSLT. The
        /// settings come from columns named filename, path and xslt, in any letter case.
        /// </summary>
        private static void DoSaveFileAction(VMClass vmc, MDriven.MDrivenServer.DatabaseIdentity dbid, ref string info)
        {
            string filename = "";
            string path = "";
            string xslt = "";

            foreach (var onec in vmc.VMClassDescriptor.ViewModelClass.Columns)
            {
                var comp = onec.Name.ToLower();
                if (comp == "filename")
                    filename = (string)((vmc[onec.Name] as VMNativeTypeAttribute).Value);
                if (comp == "path")
                    path = (string)((vmc[onec.Name] as VMNativeTypeAttribute).Value);
                if (comp == "xslt")
                    xslt = (string)((vmc[onec.Name] as VMNativeTypeAttribute).Value);

            }

            // The path and filename are joined with the platform separator. For example, path
            // 'C:\out' and filename 'a.xml' give 'C:\out\a.xml' on Windows.
            if (string.IsNullOrEmpty(filename) || string.IsNullOrEmpty(path))
            {
                AppCompleteGenericCommon.Common.CentralLogging("Saving file requires path and filename as attributes on root class ");
            }
            else
            {
                AppCompleteGenericCommon.Common.CentralLogging("Saving file to " + path+"\\"+filename);
                try
                {

                    Dictionary<string, string> helpdict;
                    var doc = ViewModelXMLUtils.GetDataAsXml(vmc.ViewModelClass.ViewModel.EcoSpace, vmc.Content as IEcoObject, vmc.ViewModelClass.ViewModel.GetIExternalVariableList(), vmc.ViewModelClass.Name, out helpdict);
                    // When xslt holds text, it is loaded as a stylesheet and its output goes
                    // straight into the file that File.CreateText creates or overwrites.
                    if (xslt != "")
                    {
                        using (TextWriter tr = File.CreateText(path+Path.DirectorySeparatorChar+filename))
                        {
                            var xs = new System.Xml.Xsl.XslCompiledTransform();
                            xs.Load(System.Xml.XmlReader.Create(new StringReader(xslt)));
                            AppCompleteGenericCommon.Common.CentralLogging("Applying XSLT Transform");
                            xs.Transform(doc.CreateReader(), null, tr);
                            AppCompleteGenericCommon.Common.CentralLogging("XSLT Transform applied, File saved");
                        }
                    }
                    else
                    {
                        // Without XSLT, the XML is written indented by two spaces with each
                        // attribute on its own line. CheckCharacters is off, so the writer does
                        // not reject characters that are invalid in XML.
                        using (System.Xml.XmlWriter w = System.Xml.XmlWriter.Create(path + Path.DirectorySeparatorChar + filename, new System.Xml.XmlWriterSettings() { Async = false, CheckCharacters = false, CloseOutput = true, ConformanceLevel = System.Xml.ConformanceLevel.Document, NewLineOnAttributes = true, Indent = true, IndentChars = "  " }))
                        {
                            doc.Save(w);
                            w.Flush();
                            w.Close();
                        }
                    }
                    AppCompleteGenericCommon.Common.CentralLogging("File saved");
                }
                catch (Exception x)
                {
                    AppCompleteGenericCommon.Common.CentralLogging("Error during SaveFile "+x.Message);
                    // The rethrow sends the failure to the caller, which rolls back its
                    // transaction.
                    throw;
                }
            }
        }

        /// <summary>
        /// Sends one e-mail built from the slot's application settings and the root class columns.
        /// The application's From and FromPresentation are defaults that columns named from or
        /// frompresentation override. To, ToPresentation, Body and Subject come only from columns.
        /// </summary>
        private static void  DoEmailAction(VMClass vmc, MDriven.MDrivenServer.DatabaseIdentity dbid, ref string info)
        {
            MDriven.MDrivenServer.EmailSettings setts = new MDriven.MDrivenServer.EmailSettings();

            var app = ACApplication.GetFromDatabaseIdentity(_ecoSpace, dbid);

            // The application's SSL flag and port are read with .Value, so both must be set on the
            // record.
            setts.HostSsl = app.EmailHostSSL.Value;
            setts.Host = app.EmailHost;
            setts.HostPort = app.EmailHostPort.Value;
            setts.HostPwd = app.EmailHostPWD;
            setts.From = app.EmailFrom;
            setts.FromPresentation = app.EmailFromPresentation;
            
            foreach (var onec in vmc.VMClassDescriptor.ViewModelClass.Columns)
            {
                var comp=onec.Name.ToLower();
                if (comp == "to")
                    setts.To = (string)((vmc[onec.Name] as VMNativeTypeAttribute).Value);
                else
                    if (comp == "topresentation")
                        setts.ToPresentation = (string)((vmc[onec.Name] as VMNativeTypeAttribute).Value);
                    else
                        if (comp == "from")
                            setts.From = (string)((vmc[onec.Name] as VMNativeTypeAttribute).Value);
                        else
                            if (comp == "frompresentation")
                                setts.FromPresentation = (string)((vmc[onec.Name] as VMNativeTypeAttribute).Value);
                            else
                                if (comp == "body")
                                    setts.Body = (string)((vmc[onec.Name] as VMNativeTypeAttribute).Value);
                                else
                                    if (comp == "subject")
                                        setts.Subject = (string)((vmc[onec.Name] as VMNativeTypeAttribute).Value);
            }
            AppCompleteGenericCommon.Common.CentralLogging("Sending Email "+setts.To+" "+setts.Subject);
            MDriven.MDrivenServer.CommonServerSideJobActions.SendEmail(setts);
        }

        // ReSharper disable CyclomaticComplexity
        private static void Watch(MDriven.MDrivenServer.DatabaseIdentity databaseIdentity, AppCompleteAdminEcoSpace ecoSpace, out bool haderrors, out bool hadModlrFileCRCerrors)
        // ReSharper restore CyclomaticComplexity
        {
            // Checks one slot on a full pass. It makes sure the slot has an entry, applies any
            // pending database change, and decides whether to shut the slot down or reload its
            // running model. Errors are caught and reported through haderrors, so the caller
            // aborts the pass only after all slots have run.
            using (new PersistenceTiming("Watch_" + AppCompleteGenericCommon.Common.GetDatabaseIdAsString(databaseIdentity))) 
            {
                haderrors = false;

                hadModlrFileCRCerrors = false;
                // Each stage writes its name into progress before it starts, so the log line in
                // the catch names the last stage entered.
                var progress = "watchprogress=start";
                try
                {
                    var needtorecreate = true;

                    OneSystem onesys;
                    // Access to _systems is locked here because GetStatusString and
                    // ShutdownAdminEcoSpace also use the dictionary.
                    lock (_systems)
                    {
                        if (_systems.TryGetValue(databaseIdentity, out onesys) == false)
                        {
                            onesys = new OneSystem();
                            _systems.Add(databaseIdentity, onesys);
                        }
                    }
                    progress = "watchprogress=havesys";
                    onesys.LastWatchStarted = DateTime.Now;





                    string tempfoldercurr = AppCompleteGenericCommon.Common.DirectoryForTempAss();

                    progress = "watchprogress=preGetFromDatabaseIdentity";
                    var CurrentApp = ACApplication.GetFromDatabaseIdentity(ecoSpace, databaseIdentity);
                    // Slot sync settings are updated on every full pass, even when the slot has no
                    // application record.
                    MDriven.MDrivenServer.SlotSyncWork.UpdateSettingsFromApplication(databaseIdentity, CurrentApp);

                    progress = "watchprogress=preGetFromDatabaseIdentityOneVersionWithDBChangeState";
                    // This is non-null only when some version of this application is waiting for a
                    // server-side database create or evolve.
                    var versiondbchange = ACApplication.GetFromDatabaseIdentityOneVersionWithDBChangeState(ecoSpace, databaseIdentity);

                    progress = "watchprogress=preInitAlternateConnection";
                    if (CurrentApp != null)
                        AppCompleteGenericPMP.InitAlternateConnection(AppCompleteGenericCommon.Common.GetDatabaseIdFromString(CurrentApp.DatabaseIdentity),CurrentApp.AlternateConnectionString, CurrentApp.ConnectionType);



                    progress = "watchprogress=preCheckVersion";
                    // The version check downloads at most once an hour, whatever the slot.
                    CheckVersion();
                    progress = "watchprogress=postversion";
                    if (versiondbchange != null)
                    {
                        progress = "watchprogress=preEvolve";
                        onesys.LastDBChangeStarted = DateTime.Now;
                        DoDBCreateOrEvolve(versiondbchange, ecoSpace);
                        onesys.LastDBChangeFinished = DateTime.Now;
                    }

                    if (CurrentApp != null)
                    {
                        progress = "watchprogress=checkneedtorecreate";
                        // A changed checksum triggers a recreate, and so does a slot seen for the
                        // first time, whose stored checksum is still null.
                        needtorecreate = onesys.LastCheckCheckSumstring != CurrentApp.GetCurrentCheckSumstring();

                        if (CurrentApp.CurrentVersion != null)
                        {



                            onesys.ShutDown = false;
                            // The slot is shut down unless the application is Started and its
                            // current version is DatabaseUpdated. A shutdown clears the recreate
                            // decision, but the mapper health check below still runs.
                            if (CurrentApp.State != ACApplication.Eco_StateMachineConsts.Started.Name || CurrentApp.CurrentVersion.State != ACApplicationVersion.Eco_StateMachineConsts.DatabaseUpdated.Name)
                            {
                                onesys.ShutDown = true;
                                needtorecreate = false;
                            }
                        }
                        progress = "watchprogress=recreate";
                        if (needtorecreate == false)
                        {
                            CheckHealthOfPMP(databaseIdentity, out needtorecreate);
                        }
                        // A recreate needs a current version. Without one, the slot keeps its
                        // stored model and view model list.
                        if (needtorecreate == true && CurrentApp.CurrentVersion != null)
                        {
                            onesys.LastReCreateStarted = DateTime.Now;

                            AppCompleteGenericCommon.Common.CentralLogging("Watch "+AppCompleteGenericCommon.Common.GetDatabaseIdAsString(databaseIdentity)+" Recreate");
                            onesys.LastReCreateStarted = DateTime.Now;
                            var dbid = AppCompleteGenericCommon.Common.GetDatabaseIdFromString(CurrentApp.DatabaseIdentity);
                            RunningModelEcoSpaceBase rmes = null;
                            try
                            {
                                // The new model is borrowed with the application's current
                                // checksum, which shows whether it loads before any slot state
                                // changes.
                                rmes = RunningModelEcoSpaceBase.Borrow(CurrentApp.GetCurrentCheckSumstring(), () => CurrentApp.CurrentVersion.ModlrFile, AppCompleteGenericCommon.Common.GetDatabaseIdAsString(dbid), AppCompleteGenericCommon.Common.GetFilePathToAppData(), null);
                            }
                            catch (Exception x)
                            {
                                AppCompleteGenericCommon.Common.CentralLogging("Watch " + AppCompleteGenericCommon.Common.GetDatabaseIdAsString(dbid) + "Problem RunningModelEcoSpaceBase.Borrow", x);
                                onesys.ShutDown = true;
                                // On a borrow failure, the slot is shut down and the method
                                // returns, leaving its LastWatchFinished unchanged.
                                return;
                            }
                            try
                            {
                                onesys.ShutDown = false;

                                onesys.Modlr = CurrentApp.CurrentVersion.ModlrFile;

                                onesys.LastCheckCheckSumstring = CurrentApp.GetCurrentCheckSumstring();
                                onesys.ServerSideViewModels.Clear();

                                switch (dbid)
                                {
                                    case MDriven.MDrivenServer.DatabaseIdentity.PServer40:
                                        // Releases the slot's mapper provider singleton, so the
                                        // slot no longer uses the mapper built for the previous
                                        // model.
                                        Eco.Persistence.PersistenceMapperProvider.ReleaseInstance<A0_PMP>();
                                        break;
                                    case MDriven.MDrivenServer.DatabaseIdentity.PServer41:
                                        Eco.Persistence.PersistenceMapperProvider.ReleaseInstance<A1_PMP>();
                                        break;
                                    case MDriven.MDrivenServer.DatabaseIdentity.PServer42:
                                        Eco.Persistence.PersistenceMapperProvider.ReleaseInstance<A2_PMP>();
                                        break;
                                }
                                foreach (var ssvm in CurrentApp.ServerSideViewModel)
                                {

                                    // Only server-side view models that the loaded model defines
                                    // are kept. Names the model lacks are left out silently.
                                    if (ViewModelDefinitionsInApplication.HasViewModel(ssvm.Name, rmes.GetType()))
                                    {
                                        onesys.ServerSideViewModels.Add(ssvm);
                                    }

                               }



                            }
                            finally
                            {
                                RunningModelEcoSpaceBase.ReturnEcoSpace(rmes);
                            }
                            onesys.LastReCreateFinished = DateTime.Now;
                        }


                    }
                    onesys.LastWatchFinished = DateTime.Now;
                }
                catch (Exception exc)
                {
                    AppCompleteGenericCommon.Common.CentralLogging("Exception in Watch " + progress, exc);
                    haderrors = true;
                    // The CRC flag is set only when the exception message contains 'CRC error:'.
                    hadModlrFileCRCerrors = exc.Message.Contains("CRC error:");
                }
            }

        }

        /// <summary>
        /// Asks the slot's mapper provider whether its server recorded exceptions. If it did, they
        /// are logged and cleared, and recreate is set. An unknown slot identity gives no provider
        /// and leaves recreate false.
        /// </summary>
        private static void CheckHealthOfPMP(MDriven.MDrivenServer.DatabaseIdentity databaseIdentity, out bool recreate)
        {
            recreate = false;
            PersistenceMapperProvider pmp=null;
            switch (databaseIdentity)
            {
                case MDriven.MDrivenServer.DatabaseIdentity.PServer40:
                    pmp = A0_PMP.Instance;
                    break;
                case MDriven.MDrivenServer.DatabaseIdentity.PServer41:
                    pmp = A1_PMP.Instance;
                    break;
                case MDriven.MDrivenServer.DatabaseIdentity.PServer42:
                    pmp = A2_PMP.Instance;
                    break;
            }
            if (pmp != null)
            {
                var encounteredExceptions = pmp.GetWCFServerEncounteredExceptions;
                if (encounteredExceptions.Length > 0)
                {
                    AppCompleteGenericCommon.Common.CentralLogging("**************************");
                    AppCompleteGenericCommon.Common.CentralLogging("**************************");
                    AppCompleteGenericCommon.Common.CentralLogging("**************************");
                    AppCompleteGenericCommon.Common.CentralLogging("PMP Errors in "+AppCompleteGenericCommon.Common.GetDatabaseIdAsString(databaseIdentity));
                    foreach (PersistenceMapperProvider.WCFServerEncounteredException exception in encounteredExceptions)
                    {
                        AppCompleteGenericCommon.Common.CentralLogging(exception.When.ToLongDateString()+" "+ exception.ExceptionTypeAndMessage);

                    }
                    AppCompleteGenericCommon.Common.CentralLogging("PMP Errors STOP, RECREATION Initiated " + AppCompleteGenericCommon.Common.GetDatabaseIdAsString(databaseIdentity));
                    AppCompleteGenericCommon.Common.CentralLogging("**************************");
                    AppCompleteGenericCommon.Common.CentralLogging("**************************");
                    AppCompleteGenericCommon.Common.CentralLogging("**************************");
                    // The exceptions are cleared, so one batch of errors triggers a single
                    // recreate.
                    pmp.ClearWCFServerEncounteredExceptions();
                    recreate = true;
                }
            }
        }

        /// <summary>
        /// Stays '???' until an hourly version download succeeds and holds a root 'date' element.
        /// </summary>
        static string _versionvalue = "???";
        public static string GetLatestVersionInfo()
        {
            return _versionvalue;
        }
// ReSharper disable once DeclareTypesInNamespace
        public class OneSystem
        {
            /// <summary>
            /// Model bytes and checksum stored at the last recreate. CheckPeriodicActions borrows
            /// its running space with exactly these.
            /// </summary>
            public byte[] Modlr;
            public string LastCheckCheckSumstring;
            /// <summary>
            /// Last run time for each server-side view model. It lives only as long as this
            /// OneSystem, so clearing _systems makes every view model run on its next check.
            /// </summary>
            readonly Dictionary<ServerSideViewModel, DateTime> _whenrunDict= new Dictionary<ServerSideViewModel, DateTime>();

            /// <summary>
            /// Decides whether a view model is due and, if so, records now as its run time. A view
            /// model seen for the first time runs at once. Otherwise it runs once Interval seconds
            /// have fully passed: with Interval 60 and a last run at 12:00:00, a check at 12:00:59
            /// says no and one at 12:01:01 says yes.
            /// </summary>
            internal bool StartServerSideViewModelRunQuestion(ServerSideViewModel ssvm)
            {
                // A run asked for by a user (RunASAP, saved in the admin database) starts now.
                if (ssvm.TakeRunASAPRequest())
                {
                    _whenrunDict[ssvm] = DateTime.Now;
                    if (_ecoSpace != null)
                        _ecoSpace.UpdateDatabase();
                    return true;
                }
                if (_whenrunDict.ContainsKey(ssvm))
                {
                    var lastrun = _whenrunDict[ssvm];
                    var runagain = lastrun + TimeSpan.FromSeconds(ssvm.Interval.Value);
                    if (runagain < DateTime.Now)
                    {
                        _whenrunDict[ssvm] = DateTime.Now;
                        return true;
                    }
                    return false;
                }
                _whenrunDict.Add(ssvm, DateTime.Now);
                return true;
            }

            public DateTime LastWatchStarted { get; set; }

            public DateTime LastReCreateStarted { get; set; }

            public DateTime LastReCreateFinished { get; set; }

            public DateTime LastDBChangeStarted { get; set; }

            public DateTime LastDBChangeFinished { get; set; }

            public DateTime LastWatchFinished { get; set; }

            /// <summary>
            /// Starts true, so a new slot runs no periodic actions until a full pass finds its
            /// application Started and its version DatabaseUpdated.
            /// </summary>
            public bool ShutDown = true;
            
            public List<ServerSideViewModel> ServerSideViewModels = new List<ServerSideViewModel>();

            
        }

        // ReSharper disable InconsistentNaming
        static Dictionary<MDriven.MDrivenServer.DatabaseIdentity, OneSystem> _systems = new Dictionary<MDriven.MDrivenServer.DatabaseIdentity, OneSystem>();

        /// <summary>
        /// Counts Watch calls since the last URL mismatch; the full pass runs when it is a multiple
        /// of ten.
        /// </summary>
        static int _lapcount;
        // ReSharper restore InconsistentNaming

        private static DateTime _createTime = DateTime.Now;

        /// <summary>
        /// This id and _createTime are fixed when the class is first used and passed to the
        /// diagnostics on every lap.
        /// </summary>
        private static Guid _createGuid = Guid.NewGuid();

        /// <summary>
        /// Starts a background download of version info at most once an hour. The first call always
        /// downloads because _latestcheck starts at its default value. The result arrives later in
        /// wb_DownloadStringCompleted.
        /// </summary>
        private static void CheckVersion()
        {
            if (DateTime.Now.Subtract(_latestcheck).TotalHours > 1.0)
            {
                WebClient wb = new WebClient();
                wb.DownloadStringCompleted += wb_DownloadStringCompleted;
                wb.DownloadStringAsync(new Uri("http://www.updates.example/xdownloads/BorPredVersion.xml", System.UriKind.Absolute));
                _latestcheck = DateTime.Now;
            }
        }

        private static DateTime _latestcheck;
        static void wb_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            // A cancelled or failed download keeps the previous version value.
            if (e.Cancelled || e.Error != null)
                return;
            XDocument r;
            // DTD processing is prohibited and no resolver is set, so the downloaded document
            // cannot pull in external entities.
            using (var reader = System.Xml.XmlReader.Create(new StringReader(e.Result), new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null }))
                r = XDocument.Load(reader);
            if (r.Root != null && r.Root.Element("date") != null)
                _versionvalue = r.Root.Element("date").Value;
        }
        /// <summary>
        /// Carries out a requested database create or evolve for one application version. The
        /// outcome and log go into the version's record in the admin space, which is saved.
        /// Exceptions are logged, not thrown.
        /// </summary>
        private static void DoDBCreateOrEvolve(ACApplicationVersion appVersion, AppCompleteAdminEcoSpace ecoSpace)
        {
            using (new PersistenceTiming("BorPredEvolve_" + appVersion.ACApplication.DatabaseIdentity))
            {
                AppCompleteGenericCommon.Common.CentralLogging("Inside DoDBCreateOrEvolve  " + appVersion.ACApplication.DatabaseIdentity);
                try
                {

                // The model layer is built in a temporary folder named after the application.
                string tempfoldercurr = AppCompleteGenericCommon.Common.DirectoryForTempAss() + Path.DirectorySeparatorChar + appVersion.ACApplication.Name;

                var modelLayer = RunningModelEcoSpaceBase.GetModelLayerForACApplicationVersion(appVersion.ModlrFile, tempfoldercurr);

                StringBuilder errorBuilder = new StringBuilder();

                var hadErrors = false;
                RunningModelEcoSpaceBase rmes = RunningModelEcoSpaceBase.PrototypeRunGetNewRunningModelEcoSpace_Typed(appVersion.ACApplication.GetCurrentCheckSumstring(), modelLayer, tempfoldercurr, errorBuilder, ref hadErrors, appVersion.ACApplication.DatabaseIdentity);
                // A model that fails to build marks the version EvolveFailed with the collected
                // errors, and no database change is made.
                if (hadErrors)
                {
                    appVersion.ServerDBCreateAndEvolveLog = errorBuilder.ToString();
                    appVersion.EvolveFailed();
                    ecoSpace.UpdateDatabase();
                    return;
                }

                var pm = AppCompleteGenericPMP.GetConfiguredSQLPMapper(AppCompleteGenericCommon.Common.GetDatabaseIdFromString(appVersion.ACApplication.DatabaseIdentity));

                rmes.PersistenceMapper = pm;



                // A reversed database on a non-local connection is marked updated without any
                // schema change.
                if (appVersion.ACApplication.IsReversedDB==true && appVersion.ACApplication.ConnectionType!= ConnectionType.Local)
                {
                    appVersion.ServerDBCreateAndEvolveLog = "Your application has IsReverseDB==true \r\nSo no action is taken.";
                    appVersion.ServerHasUpdatedDatabase();
                    ecoSpace.UpdateDatabase();
                    return;
                }




                if (appVersion.State == ACApplicationVersion.Eco_StateMachineConsts.RequestServerCreateDatabase.Name)
                {
                    try
                    {
                        pm.CreateDatabaseSchema(rmes.TypeSystemService, new DefaultCleanPsConfig(true));
                        appVersion.ServerDBCreateAndEvolveLog = "Database (re)created";
                        appVersion.ServerHasUpdatedDatabase();
                    }
                    catch (Exception x)
                    {
                        appVersion.ServerDBCreateAndEvolveLog = "Database (re)created failed:\r\n" + x.Message;
                        appVersion.EvolveFailed();
                    }
                }
                else
                {
                    // A version in neither request state gets no database action, but the admin
                    // space is still saved below.
                    if (appVersion.State == ACApplicationVersion.Eco_StateMachineConsts.RequestServerEvolveModel.Name)
                    {
                        appVersion.ServerDBCreateAndEvolveLog = "Evolve started\r\n";
                        try
                        {
                            var evo = pm.GetEvolutor(rmes);
                            
                            
                            evo.CalculateScript();
                            var createscript = evo.GenerateDbScript();
                            var mappingscript = evo.GenerateMappingScript();
                            var warnings = evo.GenerateWarnings();
                            var errors = evo.GenerateErrors();
                            if (errors.Length > 0)
                                AddServerDBLog(appVersion, "Errors", errors);
                            if (warnings.Length > 0)
                                AddServerDBLog(appVersion, "Warnings", warnings);
                            if (createscript.Length > 0)
                                AddServerDBLog(appVersion, "Script", createscript);
                            
                            // The evolutor's errors are logged but do not stop the script from
                            // running. Only an exception marks the evolve as failed.
                            evo.ExecuteScript();
                            var executed = evo.GenerateExecutedStatements();
                            AddServerDBLog(appVersion, "ExecutedStatements", executed);
                            
                            appVersion.ServerHasUpdatedDatabase();
                            appVersion.ServerDBCreateAndEvolveLog+="Evolve success";
                        }
                        catch (Exception x)
                        {
                            // A failure replaces the whole log, including any sections already
                            // written, with the failure message.
                            appVersion.ServerDBCreateAndEvolveLog = "Evolve Database failed:\r\n" + x.Message;
                            appVersion.EvolveFailed();
                        }
                    }


                }

                ecoSpace.UpdateDatabase();
                }
                catch (Exception x)
                {
                    AppCompleteGenericCommon.Common.CentralLogging("Inside DoDBCreateOrEvolve  " + appVersion.ACApplication.DatabaseIdentity, x);
                }
            }
        }

        /// <summary>
        /// Appends a titled section to the version's log. For example, header 'Errors' with rows
        /// ['e1'] adds '\r\nErrors\r\n======================\r\ne1\r\n'.
        /// </summary>
        private static void AddServerDBLog(ACApplicationVersion aCApplicationVersion, string header, string[] rows)
        {
            aCApplicationVersion.ServerDBCreateAndEvolveLog += "\r\n" + header + "\r\n======================\r\n";
            foreach (var oneu in rows)
            {
                aCApplicationVersion.ServerDBCreateAndEvolveLog += oneu + "\r\n";
            }
        }

        /// <summary>
        /// When the log file passes 500000 bytes, it is rewritten to keep only its last 250000
        /// bytes, and old admin log rows are purged. For example, a 600000-byte file keeps bytes
        /// 350000 to 599999. The caller's stream is replaced by the new one, positioned after the
        /// kept bytes.
        /// </summary>
        internal static void TruncLogFile(string strFileName, ref FileStream fs)
        {
            if (fs.Length > 500000)
            {
                using (new PersistenceTiming("BorPredTruncLogFile"))
                {

                    byte[] lof = new byte[fs.Length];

                    fs.Read(lof, 0, (int)fs.Length);
                    fs.Close();
                    var efs = new FileStream(strFileName, FileMode.Create);

                    // do not truncate hard - we need some debug if fun action
                    efs.Write(lof, lof.Length - 250000, 250000);
                    efs.Flush();
                    fs = efs;
                    // Log rows stored in the database are pruned at the same time as the file.
                    TruncDBLog();
                }
            }
        }

        /// <summary>
        /// Deletes admin LogRow objects older than the retention set in GlobalSettings. It does
        /// nothing when no active admin space exists, and it logs any error.
        /// </summary>
        private static void TruncDBLog()
        {
            if (_ecoSpace!=null && _ecoSpace.Active == true)
            {
                try
                {
                    var globs = GetGlobalSettings(_ecoSpace);

                    var v = _ecoSpace.GetVariableFactoryService().CreateVariableList();
                    v.AddConstant("q", DateTime.Now.AddDays((-1 * globs.KeepLogForDays)));
                    // With KeepLogForDays set to 7, q is now minus seven days, and every row
                    // created at or before that moment is deleted.
                    var ol = _ecoSpace.GetOclPsService().Execute(null, "LogRow.Allinstances->select(a|a.createtime<=q)", v);

                    // ReSharper disable RedundantEnumerableCastCall - for ARM bug
                    foreach (var ei in ol.Cast<IObjectInstance>().ToArray()) // make an array implicitly as we slaughter the origins
                    // ReSharper restore RedundantEnumerableCastCall
                    {
                        // The rows are copied to an array first, so deleting them does not disturb
                        // the list being iterated.
                        ei.Delete();
                    }
                    _ecoSpace.UpdateDatabase();
                }
                catch (Exception x)
                {
                    AppCompleteGenericCommon.Common.CentralLogging(x);
                }
            }
        }

        /// <summary>
        /// Fetches the GlobalSettings singleton. The finally saves the admin space even when
        /// evaluation throws, so any change made during the lookup is stored.
        /// </summary>
        private static GlobalSettings GetGlobalSettings(AppCompleteAdminEcoSpace ecoSpace)
        {
            try
            {
                return ecoSpace.GetOclService().Evaluate("GlobalSettings.oclSingleton()").AsObject as GlobalSettings;
            }
            finally
            {
                ecoSpace.UpdateDatabase();
            }

        }

        public static DateTime LastWatchStarted
        {
            get { return _lastWatchStarted; }
            set { _lastWatchStarted = value; }
        }

        public static DateTime LastWatchFinished
        {
            get { return _lastWatchFinished; }
            set { _lastWatchFinished = value; }
        }

        /// <summary>
        /// Builds an HTML status text with the overall lap times, the times of each tracked slot,
        /// the remembered errors and the URL history. Slots with no entry in _systems are left out.
        /// </summary>
        internal static string GetStatusString()
        {
            var ret = "Latest Overall Watch loop started " +LastWatchStarted.ToLongTimeString() + " and finished " + LastWatchFinished.ToLongTimeString()+"<br/>";
            lock (_systems)
            {
                var databaseIdentities = AppCompleteGenericCommon.Common.GetDBIdentitiesAsArray();
                foreach (var db in databaseIdentities)
                {
                    if(_systems.TryGetValue(db, out var sys))
                    {
                        ret += "<br/>";
                        ret += "LastWatch for " + AppCompleteGenericCommon.Common.GetDatabaseIdAsString(db) + " started " + sys.LastWatchStarted.ToLongTimeString() + " and ended " + sys.LastWatchFinished.ToLongTimeString() + "<br/>";
                        ret += "LastDBChange for " + AppCompleteGenericCommon.Common.GetDatabaseIdAsString(db) + " started " + sys.LastDBChangeStarted.ToLongTimeString() + " and ended " + sys.LastDBChangeFinished.ToLongTimeString() + "<br/>";
                        ret += "LastReCreate for " + AppCompleteGenericCommon.Common.GetDatabaseIdAsString(db) + " started " + sys.LastReCreateStarted.ToLongTimeString() + " and ended " + sys.LastReCreateFinished.ToLongTimeString() + "<br/>";
                    }
                }
                ret += "<br/>===SPECIALERRORTRACKING=========<br/>";
                foreach (var he in AppCompleteGenericCommon.Common.GetRememberdErros())
                {
                    ret += "<br/>" + he;
                    ret += "<br/>==============================<br/>";
                }
                ret += "<br/>===SPECIALURLTRACKING=========<br/>";
                foreach (var he in AppCompleteGenericCommon.Common.GetUrlHistory())
                {
                    ret += "<br/>" + he;
                    ret += "<br/>==============================<br/>";
                }
            }
            return ret;
        }

        /// <summary>
        /// Releases the admin space and all slot state, the same as ShutdownAdminEcoSpace.
        /// </summary>
        internal static void ZapInTheHead()
        {
            ShutdownAdminEcoSpace();
        }

        /// <summary>
        /// Drops every slot's model bytes and view model list, empties _systems and destroys the
        /// admin space, all under the same lock. The next full pass rebuilds slot entries with
        /// ShutDown true and no checksum, so every slot is recreated and its view models run at
        /// once.
        /// </summary>
        internal static void ShutdownAdminEcoSpace()
        {
            lock (_systems)
            {
                foreach (var s in _systems.Values)
                {
                    s.Modlr = null;
                    s.ServerSideViewModels.Clear();
                }
                _systems.Clear();
                if (_ecoSpace!=null)
                    AppCompleteAdminEcoSpace.BorrowedReturnAndDestruct(_ecoSpace);
                _ecoSpace = null;

                // Free admin spaces are destroyed as well, so the next full pass builds a new
                // space.
                AppCompleteAdminEcoSpace.DestructAllFree();
            }
        }
    }
}
