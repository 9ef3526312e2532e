/*
 * Exposes admin operations for app slots as a WCF service. Every public operation starts with
 * CheckSecurityContext, which is skipped when AuthenticatedOutside is set. Slot strings such as A0
 * are turned into database identities. An unrecognised slot throws in the model download and
 * submit methods, but CurrentStatus and UpdateServerSideJobs return a message instead. Model reads
 * borrow an admin eco space, activate it, resolve the app with EnsureApp and give the space back
 * in a finally block. SubmitNewModel either passes the upload to the common server or, for a
 * check-only request, simulates the database evolve and returns a text report of what would
 * change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ServiceModel.Activation;
using EcoSpaceGenericx;

// ReSharper disable once CheckNamespace
namespace AppCompleteGeneric
{
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class ServiceAdmin : IServiceAdmin
    {
        /// <summary>
        /// When true, the caller counts as already authenticated and the common server's security
        /// check is not run.
        /// </summary>
        internal bool AuthenticatedOutside { get; set; }

        /// <summary>
        /// Guard called first by every public operation; it throws through the common server check
        /// unless AuthenticatedOutside is set.
        /// </summary>
        internal void CheckSecurityContext()
        {
            if (AuthenticatedOutside)
                return;
            admin.CommonServer.CheckSecurityContext();
        }

        public void GetSyncBlocksFromCursorTime(string appslot, int aCursorVersionId, out MDrivenSyncBlock[] blocks, out bool thereAreMoreBlocks)
        {
            CheckSecurityContext();
            List<MDrivenSyncBlock> tmp;
            // The slot-level lookup fills a list and the more-blocks flag; the flag is passed
            // through unchanged.
            CommonPMPBaseForAppSlots.GetSyncBlocksFromCursorTime(appslot, aCursorVersionId, out tmp, out thereAreMoreBlocks);
            // The list is copied to an array because the service contract exposes blocks as an
            // array.
            blocks = tmp.ToArray();
        }

        /// <summary>
        /// Looks for the first stored version whose ModelId matches exactly and returns its model
        /// file. If none matches it falls back to the current version's file, and it returns null
        /// when there is no current version either.
        /// </summary>
        public byte[] DownloadModelWithModelId(string appSlot, string modelid)
        {
            CheckSecurityContext();
            var dbid = AppCompleteGenericCommon.Common.GetDatabaseIdFromString(appSlot);
            // An unknown slot is an exception here, not a returned message.
            if (dbid == MDriven.MDrivenServer.DatabaseIdentity.Invalid)
                throw new Exception("Not recongnised appSlot - valid is A0,A1,A2");
            // The borrowed admin space must be returned in the finally block so it goes back even
            // when the lookup throws.
            AppCompleteAdminEcoSpace es = AppCompleteAdminEcoSpace.Borrow();
            try
            {
                // The space is activated before EnsureApp reads or creates objects in it.
                es.Active = true;
                var acapp = ACApplication.EnsureApp(es, dbid);

                foreach (var ver in acapp.ACApplicationVersion)
                {
                    if (ver.ModelId == modelid)
                        return ver.ModlrFile;
                }
                // Reached only when no version matched modelid.
                if (acapp.CurrentVersion != null)
                {
                    //last reasonable guess is the current model
                    return acapp.CurrentVersion.ModlrFile;
                }
                return null;
            }
            finally
            {
                AppCompleteAdminEcoSpace.BorrowedReturn(es);
            }
        }

        public byte[] DownloadCurrentModel(string appSlot)
        {
            CheckSecurityContext();
            var dbid = AppCompleteGenericCommon.Common.GetDatabaseIdFromString(appSlot);
            if (dbid == MDriven.MDrivenServer.DatabaseIdentity.Invalid)
                throw new Exception("Not recongnised appSlot - valid is A0,A1,A2");
            AppCompleteAdminEcoSpace es = AppCompleteAdminEcoSpace.Borrow();
            try
            {
                es.Active = true;
                var acapp = ACApplication.EnsureApp(es, dbid);

                // Both the app and its current version may be absent, and either case gives null.
                if ((acapp != null) && (acapp.CurrentVersion != null))
                {
                    return acapp.CurrentVersion.ModlrFile;
                }
                return null;
            }
            finally
            {
                AppCompleteAdminEcoSpace.BorrowedReturn(es);
            }
        }


        /// <summary>
        /// With isOnlyCheckRequested the upload is only simulated and a report string comes back.
        /// Otherwise the bytes, slot, deploy flag, current user name and two-factor code are handed
        /// to the common server, whose string result is returned.
        /// </summary>
        public string SubmitNewModel(byte[] modlrcontent, string appSlot, bool automatedDeploy, bool isOnlyCheckRequested = false, string twoFactorUploadCode = "")
        {
            CheckSecurityContext();
            var dbid = AppCompleteGenericCommon.Common.GetDatabaseIdFromString(appSlot);
            if (dbid == MDriven.MDrivenServer.DatabaseIdentity.Invalid)
                throw new Exception("Not recongnised appSlot - valid is A0,A1,A2");

            if (isOnlyCheckRequested)
            {
                return GetChangesThatWillHappenIfTheModelIsSubmitted(modlrcontent, dbid);
            }

            // UserName is cast with as, so a non-string user value is passed on as null.
            return admin.CommonServer.SubmitNewModel(modlrcontent, dbid, automatedDeploy, Eco.Ocl.Support.EcoEnvironment.UserName as string, "", twoFactorUploadCode);
        }

        /// <summary>
        /// Simulates submitting the model. It builds a running space from the uploaded bytes in a
        /// temp folder for the app, asks the slot's configured SQL mapper for an evolutor against
        /// that type system, and collects the evolve errors, warnings and script into one text
        /// report.
        /// </summary>
        private string GetChangesThatWillHappenIfTheModelIsSubmitted(byte[] modlrcontent, MDriven.MDrivenServer.DatabaseIdentity dbid)
        {
            AppCompleteAdminEcoSpace es = AppCompleteAdminEcoSpace.Borrow();
            try
            {
                es.Active = true;
                var acapp = ACApplication.EnsureApp(es, dbid);
                // With no stored versions the slot has never had a model, so the report is just
                // the recreate notice and no simulation is run.
                if (acapp.ACApplicationVersion.Count == 0)
                {
                    return "If you upload Database will be Recreated";
                }

                //Run a simulation of the evolve and return that info

                var tempDir = AppCompleteGenericCommon.Common.DirectoryForTempAss();
                // Each app identity gets its own subfolder under the temp directory for the model
                // build.
                var acappDir = tempDir + System.IO.Path.DirectorySeparatorChar.ToString() + acapp.DatabaseIdentity;
                var cm = RunningModelEcoSpaceBase.GetModelLayerForACApplicationVersion(modlrcontent, acappDir, acapp.ServerMode);
                // Null when the app has no current version, which makes the later checksum
                // comparison always differ.
                string oldModelId = acapp.CurrentVersion?.ModelId;

                var bld = new StringBuilder();
                var hadErrors = false;
                // The dummy checksum forces a fresh running space built from the uploaded model;
                // hadErrors comes back true when that model fails to build, and bld then holds the
                // messages.
                var newES = RunningModelEcoSpaceBase.PrototypeRunGetNewRunningModelEcoSpace_Typed("DUMMYCHECKSUMTOGETNEW", cm, acappDir, bld, ref hadErrors, acapp.DatabaseIdentity);
                // The model-layer space is deactivated once the running space has been built from
                // it, before the build errors are checked.
                cm.Active = false;
                if (hadErrors)
                {
                    return "Model has errors: " + bld.ToString();
                }
                // The evolutor compares the new running space's type system with the database of
                // this slot's configured SQL mapper.
                var prov = CommonPMPBase.GetConfiguredSQLPMapper(dbid);
                var evo = prov.GetEvolutor(newES.TypeSystemService);

                //get changes
                var newCheckSum = newES.TypeSystemService.TypeSystem.CheckSum.ToString();
                evo.CalculateScript(); //just to get the verification started

                var evoScript = evo.GenerateDbScript();
                var evoWarnings = evo.GenerateWarnings();
                var evoErrors = evo.GenerateErrors();

                // The report lists errors first, then warnings, then statements, and each section
                // appears only if it has entries.
                var rapport = new StringBuilder();

                if (evoErrors.Length > 0)
                {
                    rapport.AppendLine("Upload Model will not evolve due to these errors:");
                    foreach (var er in evoErrors)
                    {
                        rapport.AppendLine(er);
                    }
                }
                if (evoWarnings.Length > 0)
                {
                    rapport.AppendLine("Upload Model will give these Warnings:");
                    foreach (var war in evoWarnings)
                    {
                        rapport.AppendLine(war);
                    }

                }
                if (evoScript.Length > 0)
                {
                    rapport.AppendLine("Upload Model will Exceute these statements:");
                    foreach (var stm in evoScript)
                    {
                        rapport.AppendLine(stm);
                    }
                }

                // The new type-system checksum is compared with the current version's ModelId. If
                // they differ and the report is still empty, one line explains the difference. If
                // they match and nothing was found, an empty string is returned.
                if (newCheckSum != oldModelId)
                {
                    if (rapport.Length == 0)
                        rapport.AppendLine("No DB changes detected - but checksum differs (" + newCheckSum + "<>" + oldModelId + ") and this indicated changes to methods, non stored associationends or derivations");
                }

                return rapport.ToString();
            }
            finally
            {
                // This method uses the destructing return variant, unlike the other methods here,
                // which use BorrowedReturn.
                AppCompleteAdminEcoSpace.BorrowedReturnAndDestruct(es);
            }
        }

        /// <summary>
        /// Builds a status line from the app state and, when a current version exists, appends its
        /// number, state, uploader and change time. The code-dressing status and the create/evolve
        /// log follow on separate CRLF lines. Error cases come back as text rather than exceptions.
        /// </summary>
        public string CurrentStatus(string appSlot)
        {
            CheckSecurityContext();
            var dbid = AppCompleteGenericCommon.Common.GetDatabaseIdFromString(appSlot);
            if (dbid == MDriven.MDrivenServer.DatabaseIdentity.Invalid)
                return "Not recongnised appSlot - valid is A0,A1,A2";
            AppCompleteAdminEcoSpace es = AppCompleteAdminEcoSpace.Borrow();
            try
            {
                es.Active = true;
                var acapp = ACApplication.EnsureApp(es, dbid);

                // Checked here because the text result reports a missing app instead of failing.
                if (acapp == null)
                    return "Appslot not instansiated";
                var rapp = "";
                rapp += "Current state: " + acapp.State;
                if (acapp.CurrentVersion == null)
                {
                    rapp += " - No current version";
                    return rapp;
                }
                rapp += " - Current Version " + acapp.CurrentVersion.VersionNumber + " " + acapp.CurrentVersion.State +
                        " uploader:" + acapp.CurrentVersion.UploadedBy + " at " +
                        acapp.CurrentVersion.Changetime + "\r\n" + acapp.CurrentVersion.CodeDressingStatus + "\r\n" +
                        acapp.CurrentVersion.ServerDBCreateAndEvolveLog;

                return rapp;
            }
            finally
            {
                AppCompleteAdminEcoSpace.BorrowedReturn(es);
            }
        }

        /// <summary>
        /// Validates the slot, then passes the job definitions to the common server and returns its
        /// result string.
        /// </summary>
        public string UpdateServerSideJobs(string appSlot, ServerSideJobDefinition[] jobs)
        {
            CheckSecurityContext();
            MDriven.MDrivenServer.DatabaseIdentity dbid = AppCompleteGenericCommon.Common.GetDatabaseIdFromString(appSlot);
            if (dbid == MDriven.MDrivenServer.DatabaseIdentity.Invalid)
                return "Not recongnised appSlot - valid is A0,A1,A2";
            return admin.CommonServer.UpdateServerSideJobsInternal(dbid, jobs);
        }

        /// <summary>
        /// The admin database bytes come through the out parameter of the common server call, and
        /// its return value becomes infostr.
        /// </summary>
        public byte[] ExtractAdminDBCopy(out string infostr)
        {
            CheckSecurityContext();
            byte[] lb;
            infostr = admin.CommonServer.GetAdminDBAsByteArray(out lb);
            return lb;
        }

        /// <summary>
        /// Hands the uploaded admin database bytes to the common server and returns its message.
        /// </summary>
        public string InjectAdminDB(byte[] newdb)
        {
            CheckSecurityContext();
            return admin.CommonServer.InjectAdminDB(newdb);
        }

        /// <summary>
        /// Delegates to the common server after the security check and returns its message.
        /// </summary>
        public string SnapshotAdminDB()
        {
            CheckSecurityContext();
            return admin.CommonServer.SnapshotAdminDB();
        }
    }
}
