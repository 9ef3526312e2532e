using System;
using System.Collections.Generic;
using System.Data;
using AppCompleteGenericCommon;
using MDriven.MDrivenServer;

namespace EcoSpaceGenericx
{
    /// <summary>
    /// Settings and live status of one app slot (A0, A1, A2): one instance per slot for the life
    /// of the process, filled from the slot's application settings and by the slave work.
    /// </summary>
    public class AppSlotSettings
    {
        static readonly Dictionary<DatabaseIdentity, AppSlotSettings> _settings = new Dictionary<DatabaseIdentity, AppSlotSettings>();

        /// <summary>
        /// The settings of the slot; null for an identity that is not an app slot.
        /// </summary>
        public static AppSlotSettings GetAppSlotSettings(DatabaseIdentity dbid)
        {
            if (dbid != DatabaseIdentity.A0 && dbid != DatabaseIdentity.A1 && dbid != DatabaseIdentity.A2)
                return null;
            lock (_settings)
            {
                AppSlotSettings s;
                if (!_settings.TryGetValue(dbid, out s))
                {
                    s = new AppSlotSettings(dbid);
                    _settings.Add(dbid, s);
                }
                return s;
            }
        }

        AppSlotSettings(DatabaseIdentity dbid)
        {
            DBId = dbid;
            ServerMode = ServerMode.Normal;
            PingServers = new List<string>();
        }

        public DatabaseIdentity DBId { get; private set; }

        public string DBIdAsString
        {
            get { return Common.GetDatabaseIdAsString(DBId); }
        }

        public ServerMode ServerMode { get; set; }

        // Where this slot (as slave) reads from: the master server's url, its login and its slot.
        public string MasterWhenSlaveURL { get; set; }
        public string MasterWhenSlaveUser { get; set; }
        public string MasterWhenSlavePWD { get; set; }
        public string MasterWhenSlaveAppSlot { get; set; }

        /// <summary>
        /// Urls pinged after each merge, so other servers learn about new data.
        /// </summary>
        public List<string> PingServers { get; set; }

        /// <summary>
        /// Days of commit blocks a master keeps for its slaves (null or below 10: kept forever).
        /// </summary>
        public int? MasterQueueLengthInDays { get; set; }

        /// <summary>
        /// For ServerMode.Historic: the model id of the model as it was before the history
        /// transformation (the id the master knows).
        /// </summary>
        public string ModelIdBeforeHistoryTransformation { get; set; }

        /// <summary>
        /// Folder holding the assets of the slot's model (set when a new model is first used).
        /// </summary>
        public string AssetsTKPath { get; set; }

        /// <summary>
        /// Parameter type for date-times that every embedded and server database accepts.
        /// </summary>
        public DbType CESafeDateTimeDBType
        {
            get { return DbType.DateTime; }
        }

        // Status of the slave work, shown on the master/slave admin pages.
        public DateTime? LatestTimeSeenInSlave { get; set; }
        public DateTime? SlaveMergedToTime { get; set; }
        public DateTime? LatestTimeMergeInSlave { get; set; }
        public int? LatestCountUnmergedInSlave { get; set; }

        public bool IsSlave
        {
            get { return ServerMode == ServerMode.AppSlave || ServerMode == ServerMode.HistorySlave || ServerMode == ServerMode.Historic; }
        }
    }

    /// <summary>
    /// Raised the first time this process uses a model (by checksum) in a slot: Modlrfile is the
    /// model file, DatabaseID the slot ("A0").
    /// </summary>
    public class OnNewModelIsUsedForFirstTimeArgs : EventArgs
    {
        public byte[] Modlrfile;
        public string DatabaseID;
        public string CheckSum;

        public OnNewModelIsUsedForFirstTimeArgs(byte[] modlrfile, string databaseID, string checkSum)
        {
            Modlrfile = modlrfile;
            DatabaseID = databaseID;
            CheckSum = checkSum;
        }
    }
}
