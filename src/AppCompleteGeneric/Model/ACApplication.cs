using System;
using System.Collections.Generic;
using System.Linq;
using AppCompleteGenericCommon;
using Eco.ObjectRepresentation;
using Eco.Services;
using Eco.UmlRt;
using Eco.UmlRt.Impl;
using DatabaseIdentity = MDriven.MDrivenServer.DatabaseIdentity;

namespace AppCompleteGeneric
{
    /// <summary>
    /// An app slot of the server (DatabaseIdentity "A0", "A1" or "A2") and the application running
    /// in it: its uploaded model versions, the current one, its server-side jobs, XML export
    /// groups, e-mail settings, variables and PreEAL shared by its jobs, its database connection
    /// and the master/slave settings of the slot. Only a Started application runs.
    /// </summary>
    public class ACApplication : CommonSuperclass
    {
        /// <summary>
        /// The states of ACApplication.
        /// </summary>
        public static class Eco_StateMachineConsts
        {
            public static readonly IState Started = new ModelState("Started");
            public static readonly IState Stopped = new ModelState("Stopped");
        }

        private ACApplicationVersion _currentVersion;

        public ACApplication(IEcoServiceProvider serviceProvider)
            : base(serviceProvider)
        {
            ACApplicationVersion = new AdminModelLinkList<ACApplicationVersion>(this, v => v.ACApplication, (v, o) => v.ACApplication = (ACApplication)o);
            ServerSideViewModel = new AdminModelLinkList<ServerSideViewModel>(this, s => s.ACApplication, (s, o) => s.ACApplication = (ACApplication)o);
            XmlExportGroup = new AdminModelLinkList<XmlExportGroup>(this, g => g.ACApplication, (g, o) => g.ACApplication = (ACApplication)o);
            State = Eco_StateMachineConsts.Started.Name;
            ConnectionType = ConnectionType.Local;
            ServerMode = ServerMode.Normal;
        }

        #region Attributes

        /// <summary>The state (the name of one of Eco_StateMachineConsts).</summary>
        public string State { get; set; }

        /// <summary>The slot: "A0", "A1" or "A2".</summary>
        public string DatabaseIdentity { get; set; }

        public string Name { get; set; }

        /// <summary>Variables ("name:type" per line) given to every server-side job of the slot.</summary>
        public string Variables { get; set; }

        /// <summary>EAL run in the admin space before every server-side job of the slot.</summary>
        public string PreEAL { get; set; }

        public bool CacheInvalidationEnabled { get; set; }

        /// <summary>When the application is going to close (told to its clients, GetScheduledClosing).</summary>
        public DateTime? ScheduledClosingTime { get; set; }

        /// <summary>The message clients show about the scheduled closing.</summary>
        public string ScheduledClosingMessage { get; set; }

        /// <summary>Secret shared with the portal.</summary>
        public string SharedSecret { get; set; }

        // Database of the slot: the embedded database (Local) or AlternateConnectionString.
        public ConnectionType ConnectionType { get; set; }

        public string AlternateConnectionString { get; set; }

        /// <summary>True when the database is not made by the model (it was reverse engineered), so the server never creates or evolves it.</summary>
        public bool? IsReversedDB { get; set; }

        // E-mail for the email* actions of the server-side jobs.
        public string EmailHost { get; set; }

        public int? EmailHostPort { get; set; }

        public bool? EmailHostSSL { get; set; }

        public string EmailHostPWD { get; set; }

        public string EmailFrom { get; set; }

        public string EmailFromPresentation { get; set; }

        public bool EmailUseDefaultCredentials { get; set; }

        // Master and slave settings of the slot (copied into AppSlotSettings by the watch loop).
        public ServerMode ServerMode { get; set; }

        public string MasterWhenSlaveURL { get; set; }

        public string MasterWhenSlaveUser { get; set; }

        public string MasterWhenSlavePWD { get; set; }

        public string MasterWhenSlaveAppSlot { get; set; }

        /// <summary>Urls pinged after each merge, separated by ';' or new lines.</summary>
        public string PingServers { get; set; }

        public int? MasterQueueLengthInDays { get; set; }

        public string ModelIdBeforeHistoryTransformation { get; set; }

        #endregion

        #region Links

        /// <summary>The uploaded versions, oldest first.</summary>
        public IEcoList<ACApplicationVersion> ACApplicationVersion { get; private set; }

        /// <summary>The version that runs (null when it has been deleted).</summary>
        public ACApplicationVersion CurrentVersion
        {
            get
            {
                if (_currentVersion != null && _currentVersion.AsIObject().Deleted)
                    _currentVersion = null;
                return _currentVersion;
            }
            set { _currentVersion = value; }
        }

        public IEcoList<ServerSideViewModel> ServerSideViewModel { get; private set; }

        public IEcoList<XmlExportGroup> XmlExportGroup { get; private set; }

        #endregion

        #region Triggers

        public void Start()
        {
            State = Eco_StateMachineConsts.Started.Name;
            Touch();
        }

        public void Stop()
        {
            State = Eco_StateMachineConsts.Stopped.Name;
            Touch();
        }

        #endregion

        private byte[] _checksumOf;
        private string _checksum;

        /// <summary>
        /// Identifies the model that runs in the slot: the slot, '_' and the checksum of the
        /// current version's model file, e.g. "A0_3f2a..."; "" without a current version. The
        /// running-model pool is keyed by it.
        /// </summary>
        public string GetCurrentCheckSumstring()
        {
            var version = CurrentVersion;
            if (version == null)
                return "";
            var modlr = version.ModlrFile;
            if (!ReferenceEquals(modlr, _checksumOf))
            {
                _checksum = Common.ChecksumOfBytes(modlr);
                _checksumOf = modlr;
            }
            return SlotText() + "_" + _checksum;
        }

        /// <summary>The next free version number of this application.</summary>
        internal int NextVersionNumber(ACApplicationVersion except)
        {
            var max = 0;
            foreach (var v in ACApplicationVersion)
            {
                if (!ReferenceEquals(v, except) && v.VersionNumber.HasValue && v.VersionNumber.Value > max)
                    max = v.VersionNumber.Value;
            }
            return max + 1;
        }

        private string SlotText()
        {
            return Common.GetDatabaseIdAsString(Common.GetDatabaseIdFromString(DatabaseIdentity));
        }

        #region Lookup in an admin space

        /// <summary>
        /// The application of the slot in the given admin space, or null when there is none.
        /// </summary>
        public static ACApplication GetFromDatabaseIdentity(IEcoServiceProvider ecoSpace, DatabaseIdentity dbid)
        {
            return AllOfSlot(ecoSpace, dbid).FirstOrDefault();
        }

        /// <summary>
        /// The application of the slot; made (Started, named after the slot) when there is none.
        /// The caller saves.
        /// </summary>
        public static ACApplication EnsureApp(IEcoServiceProvider ecoSpace, DatabaseIdentity dbid)
        {
            var app = GetFromDatabaseIdentity(ecoSpace, dbid);
            if (app == null)
            {
                var slot = Common.GetDatabaseIdAsString(dbid);
                app = new ACApplication(ecoSpace)
                {
                    DatabaseIdentity = slot,
                    Name = slot,
                };
            }
            return app;
        }

        /// <summary>
        /// The application of the slot when it is Started and its current version's database is
        /// up to date (the model can run); otherwise null.
        /// </summary>
        public static ACApplication GetStartedAndRunningFromDatabaseIdentity(IEcoServiceProvider ecoSpace, DatabaseIdentity dbid)
        {
            var app = GetFromDatabaseIdentity(ecoSpace, dbid);
            if (app == null || app.State != Eco_StateMachineConsts.Started.Name)
                return null;
            var version = app.CurrentVersion;
            if (version == null || version.ModlrFile == null || version.ModlrFile.Length == 0)
                return null;
            if (version.State != AppCompleteGeneric.ACApplicationVersion.Eco_StateMachineConsts.DatabaseUpdated.Name)
                return null;
            return app;
        }

        /// <summary>
        /// The version of the slot's application that waits for the watch loop to create or evolve
        /// the database (the oldest one when several wait), or null.
        /// </summary>
        public static ACApplicationVersion GetFromDatabaseIdentityOneVersionWithDBChangeState(IEcoServiceProvider ecoSpace, DatabaseIdentity dbid)
        {
            var app = GetFromDatabaseIdentity(ecoSpace, dbid);
            if (app == null)
                return null;
            return app.ACApplicationVersion
                .Where(v => v.HasDBChangeRequest)
                .OrderBy(v => v.VersionNumber ?? 0)
                .FirstOrDefault();
        }

        private static IEnumerable<ACApplication> AllOfSlot(IEcoServiceProvider ecoSpace, DatabaseIdentity dbid)
        {
            if (ecoSpace == null || dbid == MDriven.MDrivenServer.DatabaseIdentity.Invalid)
                return Enumerable.Empty<ACApplication>();
            var extents = ecoSpace.GetEcoService<IExtentService>();
            if (extents == null)
                return Enumerable.Empty<ACApplication>();
            return extents.AllInstances<ACApplication>()
                .Where(a => !a.AsIObject().Deleted && Common.GetDatabaseIdFromString(a.DatabaseIdentity) == dbid)
                .OrderBy(a => a.Createtime);
        }

        #endregion
    }
}
