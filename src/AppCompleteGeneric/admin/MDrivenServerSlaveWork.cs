/*
 * Keeps a slave database in step with a master MDriven server. GetMasterCommitBlocksForThisSlave
 * reads the highest VersionId already copied into the local MDrivenServerSynk table, logs in at
 * the master over HTTP and stores the returned commit blocks as unmerged rows.
 * CheckAndPerformMergeInThisSlave then applies those rows oldest first through the persistence
 * mapper and stamps each with a merge time. When a row carries a model id other than the running
 * model, merging stops and the caller can fetch that model with InitiateSlaveModelUpdate. A failed
 * fetch pauses further fetches for a minute through one shared static timestamp, and
 * TruncMDrivenServerSynkTableIfAvailable prunes old rows in batches.
 */
using AppCompleteGenericCommon;
using Eco.DataRepresentation;
using Eco.Persistence;
using Eco.Persistence.Connection;
using Eco.Persistence.PersistenceMapperDb;
using Eco.Services;
using EcoSpaceGenericx;
using MDriven.MDrivenServer;
using MDriven.WebApi.Client;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace AppCompleteGeneric.admin
{
    public static class MDrivenServerSlaveWork
    {
        /// <summary>
        /// Without a MasterWhenSlaveURL it only logs and returns. During the hold-off window after
        /// a failure it logs the remaining seconds and returns without contacting the master.
        /// </summary>
        public static void GetMasterCommitBlocksForThisSlave(DatabaseIdentity dbid, AppSlotSettings appslotSettings, out bool thereAreMoreBlocks)
        {
            thereAreMoreBlocks = false;
            if (string.IsNullOrEmpty(appslotSettings.MasterWhenSlaveURL))
            {
                Common.CentralLogging("This slave does NOT have a MasterWhenSlaveURL");
                return;
            }
            if (_sinceLastGetSyncBlocksFailedWeWillHoldOfOnNewTriesUntil >= DateTime.Now)
            {
                Common.CentralLogging("Due to earlier problems we let the master rest this many more Seconds: " + (_sinceLastGetSyncBlocksFailedWeWillHoldOfOnNewTriesUntil - DateTime.Now).TotalSeconds.ToString());
                return;
            }
            // A new client is built per call and disposed at method end by the using declaration,
            // so each fetch logs in again.
            using var client = GetMasterMDrivenServerHttpClient(appslotSettings);
            var pmdb = CommonServer.GetPMDBForAppSlot(dbid);
            try
            {
                // Stays -1 when the table is empty or max returns null, so the master is asked for
                // blocks from the very start.
                int VersionId = -1;
                if (pmdb != null)
                {
                    var db = pmdb.RetrieveDatabaseConnection();
                    db.Open();
                    try
                    {
                        var q = db.GetQuery();
                        try
                        {
                            // The cursor is the highest VersionId already copied, so the master is
                            // asked only for blocks after what this slave holds.
                            q.AssignSqlText("select max(VersionId) as maxVersionId from MDrivenServerSynk");
                            q.Open();
                            while (!q.Eof)
                            {
                                var s = q.FieldByName("maxVersionId");
                                if (s != null && s.Value != null)
                                    VersionId = s.AsInt32;
                                q.Next();
                            }
                            q.Close();
                        }
                        finally
                        {
                            db.ReleaseQuery(q);
                        }
                    }
                    finally
                    {
                        // The connection goes back to the pool before the network round trip;
                        // HandleInsertOfBlocks takes its own connection.
                        db.Close();
                        pmdb.ReturnDatabaseConnection(db);
                    }
                    // Login throws on failure, and that call sits outside the inner try, so a
                    // failed login does not start the hold-off period.
                    EnsureLoggedInAtMaster(client, appslotSettings.MasterWhenSlaveUser, appslotSettings.MasterWhenSlavePWD);
                    try
                    {
                        var args = new MDrivenSyncBlockArgs();
                        args.Appslot = appslotSettings.MasterWhenSlaveAppSlot;
                        args.CursorVersionId = VersionId;
                        var result = WEBAPIProxy.GenericSend(client, "GetSyncBlocksFromCursorTime", args, typeof(MDrivenSyncBlockResult)) as MDrivenSyncBlockResult;
                        // An empty result touches no database rows.
                        if (result.Blocks.Count() > 0)
                        {
                            HandleInsertOfBlocks(result.Blocks, pmdb, appslotSettings);
                        }
                    }
                    catch (Exception ex)
                    {
                        _sinceLastGetSyncBlocksFailedWeWillHoldOfOnNewTriesUntil = DateTime.Now.AddMinutes(1); //hold for 1 more minute
                        Common.CentralLogging("Problem in GetMasterCommitBlocksForThisSlave ", ex);
                        // The exception still reaches the caller after logging; any call within
                        // the next minute returns early at the hold-off check.
                        throw;
                    }
                }
            }
            finally
            {
                CommonServer.ReturnPMDBForAppSlot(dbid, pmdb);
            }
        }

        /// <summary>
        /// Shared by every caller in the process. Its initial value is the type initialization
        /// time, so the first call is not held back.
        /// </summary>
        static DateTime _sinceLastGetSyncBlocksFailedWeWillHoldOfOnNewTriesUntil = DateTime.Now;

        /// <summary>
        /// The base address ends with a slash, so relative requests such as those in
        /// InitiateSlaveModelUpdate resolve under ServiceAdmin_WebApi.
        /// </summary>
        static HttpClient GetMasterMDrivenServerHttpClient(AppSlotSettings appslotSettings)
        {
            HttpClient client = new HttpClient();
            var url = appslotSettings.MasterWhenSlaveURL + "/api/ServiceAdmin_WebApi/";
            client.BaseAddress = new Uri(url);
            return client;
        }

        /// <summary>
        /// Any Result other than the exact string ok raises, so callers do not go on with a client
        /// that failed to log in.
        /// </summary>
        static void EnsureLoggedInAtMaster(HttpClient client, string user, string pwd)
        {
            var args = new Login_Args() { User = user, Password = pwd };
            var result = WEBAPIProxy.GenericSend(client, "Login", args, typeof(Login_Result)) as Login_Result;
            if (result.Result != "ok") throw new Exception("Login failed - check url and credentials");
        }

        /// <summary>
        /// All blocks go in one transaction: either every row is inserted, or on any failure the
        /// transaction is rolled back and the exception rethrown. The same exec query is reused,
        /// with its parameters reassigned for each block.
        /// </summary>
        static void HandleInsertOfBlocks(MDrivenSyncBlock[] blocks, PersistenceMapperAdapter pmdb, AppSlotSettings appSlotSettings)
        {
            var db = pmdb.RetrieveDatabaseConnection();
            db.Open();
            try
            {
                db.StartTransaction();

                var q = db.GetExecQuery();
                try
                {
                    try
                    {
                        // Taken once, so every row from this batch shares the same slaveCopyTime.
                        DateTime copyT = DateTime.UtcNow;
                        q.AssignSqlText("insert into MDrivenServerSynk  (Time,CommitBlock,modelid,slaveCopyTime,VersionId) values (:time,:CommitBlock,:modelid,:slaveCopyTime,:VersionId)  ");
                        foreach (var item in blocks)
                        {
                            var paTim = q.ParamByName("time");
                            paTim.DbType = appSlotSettings.CESafeDateTimeDBType;
                            // Time keeps the master's commit time, and the merge later takes rows
                            // in order of it.
                            paTim.Value = item.Time;

                            var paCopyTime = q.ParamByName("slaveCopyTime");
                            paCopyTime.DbType = appSlotSettings.CESafeDateTimeDBType;
                            paCopyTime.Value = copyT;

                            var paBlock = q.ParamByName("CommitBlock");
                            paBlock.DbType = DbType.Binary;
                            //the below is a way to get values re-evaluated in commitblock in Deserialized time (fixing deploy-constants in slave)
                            var sCB = new CommitBlockSerielizable();
                            sCB.Changes = item.CommitBlock.Changes;
                            sCB.OldValues = item.CommitBlock.OldValues;
                            paBlock.Value = BinarySerializer.Serialize(sCB);

                            var paModel = q.ParamByName("modelid");
                            paModel.DbType = DbType.String;
                            paModel.Value = item.ModelId;

                            var paVersionId = q.ParamByName("VersionId");
                            paVersionId.DbType = DbType.Int32;
                            // The VersionId stored here is what the next fetch reads back as its
                            // cursor.
                            paVersionId.Value = item.VersionId;

                            q.ExecSql();
                        }
                        db.Commit();
                    }
                    catch
                    {
                        db.RollBack();
                        throw;
                    }
                }
                finally
                {
                    db.ReleaseExecQuery(q);
                }
            }
            finally
            {
                db.Close();
                pmdb.ReturnDatabaseConnection(db);
            }
        }

        /// <summary>
        /// Merges unmerged MDrivenServerSynk rows into the slave database, one row per transaction
        /// and oldest Time first. It stops when none remain, when a row needs another model, or
        /// after 5000 loop passes. An exception while applying a row rolls that row back and is
        /// rethrown with the row id and the changes still listed, leaving the row unmerged for a
        /// later try.
        /// </summary>
        internal static void CheckAndPerformMergeInThisSlave(DatabaseIdentity dbid, AppSlotSettings appslotSettings, out bool modelOutOfSync, out string modelidForNeededModel)
        {
            modelOutOfSync = false;
            modelidForNeededModel = "";
            var mergeT = DateTime.UtcNow;

            var pmdb = CommonServer.GetPMDBForAppSlot(dbid);
            var db = pmdb.RetrieveDatabaseConnection();
            try
            {
                var pmp = CommonServer.GetPMPInstanceForAppSlot(dbid);
                if (pmdb != null && pmp != null)
                {
                    ITypeSystemService ts = pmp.GetTypeSystemService(true);
                    // The running model's identity is its type system checksum as a string. Each
                    // row's modelid must equal it before the row's changes are applied.
                    string modelId = ts.TypeSystem.CheckSum.ToString();
                    if (appslotSettings.ServerMode == ServerMode.Historic)
                        modelId = appslotSettings.ModelIdBeforeHistoryTransformation;
                    //enters here stating slaveMergeTime to current time
                    //then loops as long as it finds unmerged blocks
                    //if it finds unmergedBlocks with wrong modelid it stops
                    UpdateMergeStatusFields(appslotSettings, db);
                    bool repeat = true;
                    // Caps one call at 5000 passes, so a long backlog is worked off over several
                    // calls.
                    var maxLooping = 5000;
                    int ctr = 0;
                    while (repeat && ctr < maxLooping)
                    {
                        repeat = false;
                        // Each row gets its own merge time, taken just before it is read.
                        mergeT = DateTime.UtcNow;
                        ctr++;

                        db.Open();
                        db.StartTransaction();
                        var q = db.GetQuery();
                        bool usedquery = false;
                        var q2 = db.GetExecQuery();
                        try
                        {
                            // Picks only the single oldest unmerged row, so blocks are applied in
                            // master commit-time order.
                            q.AssignSqlText("select top 1 id,[time],CommitBlock,modelid from MDrivenServerSynk where slavemergetime is null order by [time]");
                            q.Open();
                            usedquery = true;
                            if (!q.Eof)
                            {
                                var xModelid = q.FieldByName("modelid").Value as string;
                                // On any difference nothing is applied: the transaction is
                                // committed empty and the row stays unmerged until the slave runs
                                // the model named in modelidForNeededModel.
                                if (xModelid.CompareTo(modelId) != 0)
                                {
                                    //model out of sync - probably caused by deploy at master side
                                    modelOutOfSync = true;
                                    modelidForNeededModel = xModelid;
                                    q.Close(); usedquery = false;
                                    db.Commit();
                                    break; //the while loop - we are done with merging
                                }
                                repeat = true; //found some unmerged blocks
                                var bytes = q.FieldByName("CommitBlock").Value as byte[];
                                CommitBlockSerielizable cb = null;
                                // An empty CommitBlock leaves cb null; no update runs, yet the row
                                // is still stamped as merged below.
                                if (bytes.Length > 0)
                                    cb = BinarySerializer.Deserialize<CommitBlockSerielizable>(bytes);

                                // The id is read before the query is closed, because the stamping
                                // update needs it afterwards.
                                int Id = (int)q.FieldByName("id").Value;

                                IdTranslationList idTranslationList;
                                int version;
                                SyncVersion mergesyncversion;
                                UpdateResult updateResult;
                                try
                                {
                                    // Example: 10,000 changes go in one Update call. With 60,000,
                                    // items move one by one into slice, and slice is sent whenever
                                    // it exceeds 25,000 items or the source runs empty, giving
                                    // 25,001, 25,001 and 9,998.
                                    int chunkSize = 25000; //split updates into chunks of this size
                                    if (cb != null)
                                    {
                                        if (cb.Changes.Count < chunkSize)
                                            pmdb.Update(cb.Changes,
                                                null,
                                                out idTranslationList,
                                                out version,
                                                out mergesyncversion,
                                                out updateResult);
                                        else
                                        {
                                            // The slice is pre-sized to the whole list and cleared
                                            // after each Update, so one buffer is reused. Moved
                                            // items are removed from cb.Changes, which is why the
                                            // error text below lists only changes not yet moved.
                                            var slice = new Datablock(cb.Changes.List.Count);
                                            while (cb.Changes.List.Count > 0)
                                            {
                                                var item = cb.Changes.List[0];
                                                slice.List.Add(item);
                                                cb.Changes.List.RemoveAt(0);
                                                if (slice.List.Count > chunkSize || cb.Changes.List.Count == 0)
                                                {
                                                    pmdb.Update(slice,
                                                        null,
                                                        out idTranslationList,
                                                        out version,
                                                        out mergesyncversion,
                                                        out updateResult);
                                                    slice.List.Clear();
                                                }
                                            }
                                        }
                                    }

                                    // The read query is closed before the exec query runs on the
                                    // same connection.
                                    q.Close(); usedquery = false;
                                    // Setting slavemergetime takes the row out of the
                                    // "slavemergetime is null" selection, so the next pass picks
                                    // the following row.
                                    q2.AssignSqlText("update MDrivenServerSynk set slavemergetime=:mergetime where id=:id");
                                    var paramDate = q2.ParamByName("mergetime");
                                    paramDate.DbType = appslotSettings.CESafeDateTimeDBType;
                                    paramDate.Value = mergeT;
                                    var paramId = q2.ParamByName("id");
                                    paramId.DbType = DbType.Int32;
                                    paramId.Value = Id;
                                    q2.ExecSql();

                                    db.Commit();
                                }
                                catch (Exception e)
                                {
                                    // usedquery records whether q is still open, so it is closed
                                    // only once.
                                    if (usedquery)
                                        q.Close();
                                    db.RollBack();
                                    //collect problematic ids
                                    string s = "";
                                    if (cb != null)
                                    {
                                        foreach (var item in cb.Changes.List)
                                        {
                                            s += "\r\n" + item.ObjectId.ClassId.ToString() + "-" + item.ObjectId.Key?.ToString() + " " + item.ExistenceState.ToString();
                                        }
                                    }


                                    // The message holds the row id plus one line per listed
                                    // change, as classid-key followed by its existence state.
                                    throw new Exception("SlaveMerge failed id:" + Id.ToString() + s,e);
                                }
                            }//has records
                            else
                            {
                                // With no unmerged rows, repeat stays false and the loop ends.
                                q.Close();
                                db.Commit();
                            }
                        }
                        finally
                        {
                            db.ReleaseExecQuery(q2);
                            db.ReleaseQuery(q);
                        }
                    }//while has unmerged commitblocks
                }//pmdb!=null
            }
            finally
            {
                // Also runs after the early break on a model mismatch, returning the connection
                // and then the mapper for this app slot.
                db.Close();
                pmdb.ReturnDatabaseConnection(db);
                CommonServer.ReturnPMDBForAppSlot(dbid, pmdb);
            }

        }

        /// <summary>
        /// Refreshes four status values on the settings from MDrivenServerSynk: newest Time seen,
        /// newest Time already merged, newest merge stamp, and count of unmerged rows. The max
        /// values are null when no row matches. It is called once before the merge loop, so the
        /// values reflect the table as it was before this run.
        /// </summary>
        static void UpdateMergeStatusFields(AppSlotSettings appslotSettings, IDatabase db)
        {
            var q = db.GetQuery();
            try
            {
                q.AssignSqlText("select max([time])from MDrivenServerSynk");
                q.Open();
                appslotSettings.LatestTimeSeenInSlave= (DateTime?)q[0].Value;
                q.Close();

                q.AssignSqlText("select max([time])from MDrivenServerSynk where not slavemergeTime is null");
                q.Open();
                appslotSettings.SlaveMergedToTime = (DateTime?)q[0].Value;
                q.Close();

                q.AssignSqlText("select max(slavemergeTime) from MDrivenServerSynk");
                q.Open();
                appslotSettings.LatestTimeMergeInSlave = (DateTime?)q[0].Value;
                q.Close();

                q.AssignSqlText("select count(*) from MDrivenServerSynk where slavemergetime is null");
                q.Open();
                appslotSettings.LatestCountUnmergedInSlave= (int?)q[0].Value;
                q.Close();
            }
            finally
            {
                db.ReleaseQuery(q);
            }
        }

        /// <summary>
        /// Starts one asynchronous GET per configured URL and returns without waiting or reading
        /// the responses. Request failures show up only in the completion handler's log entry; the
        /// outer catch covers only errors thrown while starting requests.
        /// </summary>
        public static void PingOtherServers(DatabaseIdentity dbid, AppSlotSettings appslotSettings)
        {
            //Ping other servers
            //Any plugin you like can register to the event OnSlaveDBAdded in the Eco.Web.Providers.EcoWebManager
            //This is most suitable in Init/Startup as part of EcoSpaceGeneric<T>.DynamicRegistrations
            try
            {
                if (appslotSettings.PingServers != null)
                {
                    foreach (var pingurl in appslotSettings.PingServers)
                    {
                        WebClient client = new WebClient();

                        client.DownloadStringCompleted += delegate (object s, DownloadStringCompletedEventArgs e)
                        {
                            if (e.Error != null)
                                Common.CentralLogging("Problem pinging " + pingurl, e.Error);

                        };
                        client.DownloadStringAsync(new Uri(pingurl));
                    }
                }
            }
            catch (Exception ex)
            {
                Common.CentralLogging("PingOtherServers ", ex);
            }

        }

        /// <summary>
        /// Does nothing unless MasterQueueLengthInDays is set and at least 10. Example: with 30,
        /// the cutoff is midnight today minus 30 days. If any row has an older Time, up to 10000 of
        /// the oldest such rows are deleted in one transaction, so a larger backlog needs further
        /// calls.
        /// </summary>
        internal static void TruncMDrivenServerSynkTableIfAvailable(DatabaseIdentity dbid, AppSlotSettings appslotSettings)
        {
            //Trunc MDrivenServerSynk - but only if MasterQueueLengthInDays is set
            if (!appslotSettings.MasterQueueLengthInDays.HasValue || appslotSettings.MasterQueueLengthInDays.Value < 10) return;

            var pmdb = CommonServer.GetPMDBForAppSlot(dbid);
            var db = pmdb.RetrieveDatabaseConnection();
            db.Open();
            try
            {
                var pmp = CommonServer.GetPMPInstanceForAppSlot(dbid);
                if (pmdb != null && pmp != null)
                {
                    var time = DateTime.Today.AddDays(-appslotSettings.MasterQueueLengthInDays.Value);

                    bool hasOldRecords = false;
                    var q = db.GetQuery();
                    try
                    {
                        //any to delete?
                        q.AssignSqlText("SELECT count(*) FROM[MDrivenServerSynk] where [time]<:theTime ");
                        var paramTime = q.ParamByName("theTime");
                        paramTime.DbType = appslotSettings.CESafeDateTimeDBType;
                        paramTime.Value = time;
                        q.Open();

                        if (!q.Eof)
                        {
                            var c = q[0].AsInt32;
                            if (c > 0) hasOldRecords = true;
                        }
                        q.Close();
                    }
                    finally
                    {
                        db.ReleaseQuery(q);
                    }
                    // Returning here still passes through the outer finally, which closes and
                    // returns the connection and the mapper.
                    if (!hasOldRecords) return;

                    //start a TX
                    db.StartTransaction();
                    var q2 = db.GetExecQuery();
                    try
                    {


                        try
                        {
                            q2.AssignSqlText("delete from MDrivenServerSynk where id in (select top 10000 id from MDrivenServerSynk where [time] < :theTime order by [time])");
                            var paramTime = q2.ParamByName("theTime");
                            paramTime.DbType = appslotSettings.CESafeDateTimeDBType;
                            paramTime.Value = time;
                            q2.ExecSql();

                            db.Commit(); //the TX
                        }
                        catch (Exception ex)
                        {
                            // A failed delete is rolled back and logged but not rethrown, unlike
                            // the fetch and merge paths.
                            db.RollBack();
                            Common.CentralLogging("Problem in TruncMDrivenServerSynkTable ", ex);
                        }
                    }
                    finally
                    {
                        db.ReleaseExecQuery(q2);
                    }
                } //pmdb!=null
            }
            finally
            {
                db.Close();
                pmdb.ReturnDatabaseConnection(db);
                CommonServer.ReturnPMDBForAppSlot(dbid, pmdb);
            }
        }

        /// <summary>
        /// With an empty modelid it downloads the master's current model, otherwise the model with
        /// that id. Double quotes are stripped from the response body and the rest is decoded as
        /// base64. A non-success response throws its ReasonPhrase.
        /// </summary>
        public static void InitiateSlaveModelUpdate(AppSlotSettings appslotSettings, string modelidForNeededModel)
        {
            using var client = GetMasterMDrivenServerHttpClient(appslotSettings);
            EnsureLoggedInAtMaster(client, appslotSettings.MasterWhenSlaveUser, appslotSettings.MasterWhenSlavePWD);
            try
            {
                byte[] bytes;
                HttpResponseMessage fileResponse = null;
                if (string.IsNullOrEmpty(modelidForNeededModel))
                {
                     fileResponse = client.PostAsync("DownloadCurrentModel" + "?appSlot=" + appslotSettings.MasterWhenSlaveAppSlot, null).Result;
                }
                else
                {
                     fileResponse = client.PostAsync("DownloadModelWithModelId" + "?appSlot=" + appslotSettings.MasterWhenSlaveAppSlot + "&modelid=" + modelidForNeededModel, null).Result;
                }

                if (fileResponse != null && fileResponse.IsSuccessStatusCode)
                {
                    string fileString = fileResponse.Content.ReadAsStringAsync().Result.Replace("\"", string.Empty);
                    bytes = Convert.FromBase64String(fileString);
                }
                else
                {
                    throw new Exception(fileResponse.ReasonPhrase);
                }
                // The bytes are submitted as a new model for this slave's DBId. The text argument
                // is "Slave" followed by the model id, and the id itself is passed as well.
                if (bytes != null)
                    CommonServer.SubmitNewModel(bytes, appslotSettings.DBId, true, "Slave" + modelidForNeededModel, modelidForNeededModel, "");
            }
            finally
            {
            }
        }
    }
}
