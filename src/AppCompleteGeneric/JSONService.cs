/*
 * Gives callers that pass a database identity string two ecospace operations. Update applies JSON
 * create, change and delete requests inside one undo transaction and then saves them. Query runs
 * an OCL expression and returns the hits as JSON. Both methods borrow an ecospace from
 * ServicesLogic and always hand it back in a finally block, on every exit path. When no ecospace
 * is available they return the text "App not ready" instead of JSON. JSonToEco maps the incoming
 * JSON onto objects, and VMClassSerialize writes the outgoing JSON.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using AppCompleteGeneric;
using Eco.ObjectRepresentation;
using Eco.Services;
using Eco.UmlRt;
using Eco.ViewModel.Runtime;
using System.ServiceModel.Activation;

namespace AppCompleteGeneric
{ 
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class JSONService : IJSONService
    {
        /// <summary>
        /// Returns {'updated':n , 'changedids':[...]} on success, or the exception message when
        /// applying the JSON fails. Either array argument may be null or empty to skip that step.
        /// </summary>
        public string Update(string databaseIdentity, string jsonArrayOfUpdateObjects, string jsonArrayOfDeleteObjects)
        {
            MDriven.MDrivenServer.DatabaseIdentity dbId = AppCompleteGenericCommon.Common.GetDatabaseIdFromString(databaseIdentity);
            EcoSpaceGenericx.RunningModelEcoSpaceBase e = ServicesLogic.GetEcoSpaceX(dbId) as EcoSpaceGenericx.RunningModelEcoSpaceBase;
            if (e == null)
                return "App not ready";

            try
            {
                // Stays null when no update array is given, and then no changed ids are reported.
                Dictionary<string, IEcoObject> keyedEcosUpdate = null;
                // Updates and deletes share one transaction, so a failure in either undoes both
                // before anything is saved.
                e.GetEcoService<IUndoService>().StartTransaction();
                try
                {
                    JSonToEco j2e = new JSonToEco(e);
                    if (!string.IsNullOrEmpty(jsonArrayOfUpdateObjects))
                        j2e.Update(jsonArrayOfUpdateObjects, out keyedEcosUpdate);

                    if (!string.IsNullOrEmpty(jsonArrayOfDeleteObjects))
                        j2e.Delete(jsonArrayOfDeleteObjects);

                    e.GetEcoService<IUndoService>().CommitTransaction();
                }
                catch (Exception ex)
                {
                    // On failure the in-memory changes are rolled back and logged, and the message
                    // goes back as plain text, so UpdateDatabase is never reached.
                    e.GetEcoService<IUndoService>().RollbackTransaction();
                    AppCompleteGenericCommon.Common.CentralLogging(ex);
                    return ex.Message;
                }
                

                // Counted before UpdateDatabase runs, so the reply reports the dirty objects this
                // request is about to save.
                int dirtyCount = e.DirtyList.AllDirtyObjects().Count;
                e.UpdateDatabase();

                string result = "";
                if (keyedEcosUpdate != null)
                {
                    // Return identifiers
                    IExternalIdService i = e.GetEcoService<IExternalIdService>();
                    foreach (var item in keyedEcosUpdate)
                    {
                        if (item.Value != null && item.Value.AsIObject() != null)
                        {
                            // After saving, new objects have real external ids. A client key that
                            // now differs from the object's id is reported, for example
                            // {'myid':'new3', 'newid':<saved id>}. Existing objects keep their key
                            // and are skipped.
                            if (item.Key != i.IdForObject(item.Value.AsIObject()))
                            {
                                // The comma goes only between entries, so one entry gives [{...}]
                                // and none gives [].
                                if (result != "") result += ",";
                                result += "{ 'myid':'" + item.Key + "', 'newid':'" + i.IdForObject(item.Value.AsIObject()) + "'}";
                            }
                        }
                    }
                }


                return "{'updated':" + dirtyCount.ToString() + " , 'changedids':[" + result +  "]}";
            }
            finally
            {
                ServicesLogic.ReturnEcoSpace(e);
            }
            
        }

        /// <summary>
        /// maxans and offset are passed through to page the OCL query. An empty viewmodel writes
        /// each object's own attributes and stored single links instead of view-model columns.
        /// </summary>
        public string Query(string databaseIdentity, string ocl, string viewmodel, int maxans, int offset)
        {
            MDriven.MDrivenServer.DatabaseIdentity dbId = AppCompleteGenericCommon.Common.GetDatabaseIdFromString(databaseIdentity);
            EcoSpaceGenericx.RunningModelEcoSpaceBase e = ServicesLogic.GetEcoSpaceX(dbId) as EcoSpaceGenericx.RunningModelEcoSpaceBase;
            if (e == null)
                return "App not ready";

            try
            {
                VMClassSerialize vms = new VMClassSerialize();
                vms.SkipEnableAndVisibleAttributes();
                return vms.QueryResultAsJson(ocl, viewmodel, maxans, offset, e);
            }
            finally
            {
                ServicesLogic.ReturnEcoSpace(e);
            }
        }
    }
}
