/*
 * A WCF client for IServiceAdmin. CreateServiceAdminClient builds a WSHttpBinding that sends a
 * user name and password as message credentials over a transport-secured channel. Every interface
 * method forwards its arguments unchanged to the channel and returns the service's result.
 */
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace AppCompleteGeneric
{
    ///<summary>
    ///Sample code to use the AdminService
    ///</summary>
    public class ServiceAdminClient : ClientBase<IServiceAdmin>, IServiceAdmin
    {
        //<remarks>Creates a client for the Service Admin endpoint from Binding</remarks>
        public static ServiceAdminClient CreateServiceAdminClient(string remoteAddress, string user, string pwd)
        {
            {
                //Change the binding and address to whatever you need.
                //Things such as maxsize of received message can also be changed here.
                System.ServiceModel.WSHttpBinding binding = new System.ServiceModel.WSHttpBinding { MaxReceivedMessageSize = int.MaxValue };
                // Message size, string content and array length are raised to int.MaxValue, so
                // byte-array payloads such as model files and admin database copies are not cut
                // off by the default quotas.
                binding.ReaderQuotas = new System.Xml.XmlDictionaryReaderQuotas { MaxStringContentLength = int.MaxValue, MaxArrayLength = int.MaxValue };
                // TransportWithMessageCredential needs an address whose scheme provides transport
                // security (https); the user name and password travel in the message headers.
                binding.Security.Mode = System.ServiceModel.SecurityMode.TransportWithMessageCredential;
                binding.Security.Message.ClientCredentialType = System.ServiceModel.MessageCredentialType.UserName;
                // The client is returned unopened. WCF opens the channel on the first call, and
                // the caller owns closing or aborting it.
                var client = new ServiceAdminClient(binding, new System.ServiceModel.EndpointAddress(remoteAddress));
                client.ClientCredentials.UserName.UserName = user;
                client.ClientCredentials.UserName.Password = pwd;
                return client;
            }
        }
        #region implemented interface
        public ServiceAdminClient( Binding binding, EndpointAddress remoteAddress ) : base( binding, remoteAddress ) { }
        //==============================================================================================
        public void GetSyncBlocksFromCursorTime(string appslot, int aCursorVersionId, out MDrivenSyncBlock[] blocks, out bool thereAreMoreBlocks)
        {
            // Both out values are taken straight from the service reply.
            Channel.GetSyncBlocksFromCursorTime(appslot, aCursorVersionId, out blocks, out thereAreMoreBlocks);
        }
        #endregion
        #region methods
        //==============================================================================================
        //<summary>IServiceAdmin.SubmitNewModel</summary>
        public string SubmitNewModel( byte[] modlrcontent, string appSlot, bool automatedDeploy, bool isOnlyCheckRequested = false,string twoFactorUploadCode = "" )
        {
            // The optional parameters default to a full submit with no two-factor code:
            // isOnlyCheckRequested is false and twoFactorUploadCode is empty.
            return Channel.SubmitNewModel(modlrcontent, appSlot, automatedDeploy, isOnlyCheckRequested, twoFactorUploadCode);
        }
        //==============================================================================================
        //<summary>IServiceAdmin.CurrentStatus</summary>
        public string CurrentStatus( string appSlot )
        {
            return Channel.CurrentStatus( appSlot );
        }
        //==============================================================================================
        //<summary>IServiceAdmin.UpdateServerSideJobs</summary>
        public string UpdateServerSideJobs( string appSlot, ServerSideJobDefinition[] jobs )
        {
            return Channel.UpdateServerSideJobs( appSlot, jobs );
        }
        //==============================================================================================
        //<summary>IServiceAdmin.DownloadCurrentModel</summary>
        public byte[] DownloadCurrentModel( string appSlot )
        {
            return Channel.DownloadCurrentModel( appSlot );
        }
        public byte[] DownloadModelWithModelId(string appSlot, string modelid)
        {
            return Channel.DownloadModelWithModelId(appSlot, modelid);
        }
        //==============================================================================================
        public byte[] ExtractAdminDBCopy(out string infostr)
        {
            // The database copy comes back as bytes, and infostr is filled by the service.
            return Channel.ExtractAdminDBCopy(out infostr);
        }
        public string InjectAdminDB(byte[] newdb)
        {
            return Channel.InjectAdminDB(newdb);
        }
        public string SnapshotAdminDB()
        {
            return Channel.SnapshotAdminDB();
        }
        #endregion
    }
}
