/*
 * Declares the WCF service contracts for administration: uploading or checking a model per app
 * slot, reading status, updating server-side jobs, downloading current or specific models, paging
 * sync blocks after a version cursor, and extracting, injecting or snapshotting the admin
 * database. A second contract carries one portal push operation.
 */
using MDriven.MDrivenServer;
using MDriven.Persistence;
using System.Web;

namespace AppCompleteGeneric
{
    [System.ServiceModel.ServiceContract(Namespace = "AppCompleteGeneric")]
    [System.ServiceModel.ServiceKnownType("GetKnownTypes", typeof(KnownTypesHelper))]
    public interface IServiceAdmin
    {
        [System.ServiceModel.OperationContract]
        string SubmitNewModel(byte[] modlrcontent, string appSlot, bool automatedDeploy, bool isOnlyCheckRequested = false, string twoFactorUploadCode = "");

        [System.ServiceModel.OperationContract]
        string CurrentStatus(string appSlot);
        [System.ServiceModel.OperationContract]

        string UpdateServerSideJobs(string appSlot, ServerSideJobDefinition[] jobs);
        [System.ServiceModel.OperationContract]
        byte[] DownloadCurrentModel(string appSlot);

        /// <summary>
        /// Both results come back as out parameters, so one call yields the blocks found after the
        /// given cursor plus the more-blocks flag.
        /// </summary>
        [System.ServiceModel.OperationContract]
        void GetSyncBlocksFromCursorTime(
            string appslot,
            int aCursorVersionId,
            out MDrivenSyncBlock[] blocks,
            out bool thereAreMoreBlocks);

        [System.ServiceModel.OperationContract]
        byte[] DownloadModelWithModelId(string appSlot, string modelid);


        [System.ServiceModel.OperationContract]
        byte[] ExtractAdminDBCopy(out string infostr);

        [System.ServiceModel.OperationContract]
        string InjectAdminDB(byte[] newdb);

        [System.ServiceModel.OperationContract]
        string SnapshotAdminDB();

    }


        /// <summary>
        /// Kept as a separate contract, so a host can expose portal push apart from the admin
        /// operations.
        /// </summary>
        [System.ServiceModel.ServiceContract(Namespace = "AppCompleteGeneric")]
    public interface IServiceAdminTurnkey
    {
        [System.ServiceModel.OperationContract]
        string PortalPush(PortalPushConfiguration configuration);
    }
}
