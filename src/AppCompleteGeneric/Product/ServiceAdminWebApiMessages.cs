using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace AppCompleteGeneric
{
    // Request and answer bodies of ServiceAdmin_WebApiController. The Web API form of IServiceAdmin
    // takes one argument object per call (GetArgsFromRequest<T>) and answers with one result object
    // (ReturnAsStream); the slave side (MDrivenServerSlaveWork) sends the same classes through
    // WEBAPIProxy.GenericSend. The DataMember names are the wire names, so renaming a property
    // changes what the other side receives.

    /// <summary>
    /// Asks a master for the commit blocks of one app slot that come after a VersionId.
    /// </summary>
    [DataContract]
    public class MDrivenSyncBlockArgs
    {
        /// <summary>
        /// The slot on the master, "A0", "A1" or "A2".
        /// </summary>
        [DataMember]
        public string Appslot { get; set; }

        /// <summary>
        /// The highest VersionId the slave already holds; -1 asks from the very start.
        /// </summary>
        [DataMember]
        public int CursorVersionId { get; set; }
    }

    [DataContract]
    [KnownType("GetKnownTypes")]
    public class MDrivenSyncBlockResult
    {
        [DataMember]
        public MDrivenSyncBlock[] Blocks { get; set; }

        /// <summary>
        /// True when the master held back blocks beyond the batch size; the slave asks again from
        /// the last VersionId it got.
        /// </summary>
        [DataMember]
        public bool ThereAreMoreBlocks { get; set; }

        static System.Collections.Generic.IEnumerable<Type> GetKnownTypes()
        {
            return KnownTypesHelper.GetKnownTypes(null);
        }
    }

    /// <summary>
    /// ExtractAdminDBCopy takes no input; the empty body keeps the call shape of the other methods.
    /// </summary>
    [DataContract]
    public class ExtractAdminDBCopyArgs
    {
    }

    [DataContract]
    public class ExtractAdminDBCopyResult
    {
        /// <summary>
        /// The bytes of the admin database snapshot, or null when no snapshot file exists.
        /// </summary>
        [DataMember]
        public byte[] DownloadedDB { get; set; }

        /// <summary>
        /// What was found and sent, as text for the caller.
        /// </summary>
        [DataMember]
        public string Info { get; set; }
    }

    [DataContract]
    public class InjectAdminDBArgs
    {
        /// <summary>
        /// The bytes of an admin database file; the server swaps it in at its next restart.
        /// </summary>
        [DataMember]
        public byte[] Newdb { get; set; }
    }

    [DataContract]
    public class InjectAdminDBResult
    {
        [DataMember]
        public string Result { get; set; }
    }

    [DataContract]
    public class SubmitNewModelArgs
    {
        /// <summary>
        /// The model file (zip) to deploy or check.
        /// </summary>
        [DataMember]
        public byte[] Modlrcontent { get; set; }

        [DataMember]
        public string AppSlot { get; set; }

        [DataMember]
        public bool AutomatedDeploy { get; set; }

        /// <summary>
        /// Needed only when the server's GlobalSettings ask for two-factor verification of uploads.
        /// </summary>
        [DataMember]
        public string TwoFactorUploadCode { get; set; }
    }

    [DataContract]
    public class SubmitNewModelResult
    {
        /// <summary>
        /// "ok" after a deploy, the change report after a check-only call, or the reason of a
        /// refusal.
        /// </summary>
        [DataMember]
        public string Result { get; set; }
    }

    [DataContract]
    public class UpdateServerSideJobsArgs
    {
        [DataMember]
        public string AppSlot { get; set; }

        /// <summary>
        /// Replaces every server-side job of the slot.
        /// </summary>
        [DataMember]
        public ServerSideJobDefinition[] Jobs { get; set; }
    }

    [DataContract]
    public class UpdateServerSideJobsResult
    {
        [DataMember]
        public string Result { get; set; }
    }
}
