using System;
using System.Collections.Generic;
using System.Linq;
using AppCompleteGeneric;
using AppCompleteGeneric.admin;
using AppCompleteGenericCommon;
using EcoSpaceGenericx;

namespace MDriven.MDrivenServer
{
    /// <summary>
    /// The master/slave part of the background watch, per app slot. The slot's AppSlotSettings
    /// are taken from its ACApplication; a slave slot then fetches the master's commit blocks,
    /// merges them, fetches the master's model when the blocks need another model (or when it
    /// runs none), and pings its peers after new data; a master slot trims its queue of blocks.
    /// The work itself is MDrivenServerSlaveWork's.
    /// </summary>
    public static class SlotSyncWork
    {
        static readonly TimeSpan FetchInterval = TimeSpan.FromSeconds(10);
        static readonly TimeSpan ModelRequestInterval = TimeSpan.FromMinutes(10);
        static readonly TimeSpan TruncInterval = TimeSpan.FromHours(1);
        const int MaxFetchRoundsPerRun = 10;

        class SlotState
        {
            public DateTime LastFetch = DateTime.MinValue;
            public DateTime LastTrunc = DateTime.MinValue;
            public DateTime LastModelRequest = DateTime.MinValue;
            public string LastModelRequested;
            public DateTime? LastPingedFor;
            public bool RunsModel;
        }

        static readonly Dictionary<DatabaseIdentity, SlotState> _states = new Dictionary<DatabaseIdentity, SlotState>();

        static SlotState State(DatabaseIdentity dbid)
        {
            lock (_states)
            {
                SlotState s;
                if (!_states.TryGetValue(dbid, out s))
                {
                    s = new SlotState();
                    _states.Add(dbid, s);
                }
                return s;
            }
        }

        /// <summary>
        /// Copies the master/slave settings of the slot's application into its AppSlotSettings.
        /// </summary>
        public static void UpdateSettingsFromApplication(DatabaseIdentity dbid, ACApplication app)
        {
            var settings = AppSlotSettings.GetAppSlotSettings(dbid);
            if (settings == null || app == null)
                return;
            settings.ServerMode = app.ServerMode;
            settings.MasterWhenSlaveURL = (app.MasterWhenSlaveURL ?? "").Trim().TrimEnd('/');
            settings.MasterWhenSlaveUser = app.MasterWhenSlaveUser;
            settings.MasterWhenSlavePWD = app.MasterWhenSlavePWD;
            settings.MasterWhenSlaveAppSlot = app.MasterWhenSlaveAppSlot;
            settings.MasterQueueLengthInDays = app.MasterQueueLengthInDays;
            settings.ModelIdBeforeHistoryTransformation = app.ModelIdBeforeHistoryTransformation;
            settings.PingServers = (app.PingServers ?? "")
                .Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .ToList();
            State(dbid).RunsModel = app.CurrentVersion != null && app.CurrentVersion.ModlrFile != null && app.CurrentVersion.ModlrFile.Length > 0;
        }

        /// <summary>
        /// One round of master/slave work for the slot (each step at most as often as its interval
        /// allows). Failures are logged and do not stop the watch.
        /// </summary>
        public static void Run(DatabaseIdentity dbid)
        {
            var settings = AppSlotSettings.GetAppSlotSettings(dbid);
            if (settings == null)
                return;
            var state = State(dbid);
            try
            {
                if (settings.IsSlave)
                    RunSlave(dbid, settings, state);
                else if (settings.ServerMode == ServerMode.Master && DateTime.Now - state.LastTrunc > TruncInterval)
                {
                    state.LastTrunc = DateTime.Now;
                    MDrivenServerSlaveWork.TruncMDrivenServerSynkTableIfAvailable(dbid, settings);
                }
            }
            catch (Exception x)
            {
                Common.CentralLogging("SlotSyncWork " + Common.GetDatabaseIdAsString(dbid), x);
            }
        }

        static void RunSlave(DatabaseIdentity dbid, AppSlotSettings settings, SlotState state)
        {
            if (string.IsNullOrEmpty(settings.MasterWhenSlaveURL))
                return;
            if (!state.RunsModel)
            {
                // a slave without a model starts from the master's current one
                RequestModel(settings, state, "");
                return;
            }
            if (DateTime.Now - state.LastFetch < FetchInterval)
                return;
            state.LastFetch = DateTime.Now;
            EnsureSyncTable(dbid);

            bool more = true;
            for (int round = 0; more && round < MaxFetchRoundsPerRun; round++)
            {
                try
                {
                    MDrivenServerSlaveWork.GetMasterCommitBlocksForThisSlave(dbid, settings, out more);
                }
                catch
                {
                    // logged by the fetch, which also holds off the next tries
                    more = false;
                }
            }

            bool modelOutOfSync;
            string neededModelId;
            MDrivenServerSlaveWork.CheckAndPerformMergeInThisSlave(dbid, settings, out modelOutOfSync, out neededModelId);
            if (modelOutOfSync)
                RequestModel(settings, state, neededModelId);

            if (settings.LatestTimeSeenInSlave.HasValue && settings.LatestTimeSeenInSlave != state.LastPingedFor)
            {
                state.LastPingedFor = settings.LatestTimeSeenInSlave;
                MDrivenServerSlaveWork.PingOtherServers(dbid, settings);
            }
        }

        /// <summary>
        /// A slot made a slave after its mapper was created has no MDrivenServerSynk table yet.
        /// </summary>
        static void EnsureSyncTable(DatabaseIdentity dbid)
        {
            var pmdb = CommonServer.GetPMDBForAppSlot(dbid);
            var db = pmdb.RetrieveDatabaseConnection();
            try
            {
                CommonPMPBaseForAppSlots.EnsureSyncTable(db);
            }
            finally
            {
                pmdb.ReturnDatabaseConnection(db);
                CommonServer.ReturnPMDBForAppSlot(dbid, pmdb);
            }
        }

        /// <summary>
        /// Fetches a model from the master and deploys it in the slot; the same model is asked for
        /// at most once per ten minutes.
        /// </summary>
        static void RequestModel(AppSlotSettings settings, SlotState state, string modelId)
        {
            if (state.LastModelRequested == modelId && DateTime.Now - state.LastModelRequest < ModelRequestInterval)
                return;
            state.LastModelRequested = modelId;
            state.LastModelRequest = DateTime.Now;
            Common.CentralLogging("Slave " + settings.DBIdAsString + " fetches model '" + modelId + "' from " + settings.MasterWhenSlaveURL);
            try
            {
                MDrivenServerSlaveWork.InitiateSlaveModelUpdate(settings, modelId);
            }
            catch (Exception x)
            {
                Common.CentralLogging("Slave " + settings.DBIdAsString + " could not fetch the model from the master", x);
            }
        }
    }
}
