/*
 * Admin EcoSpace that persists to the configured SQL database for ACAdminMaster, with a new
 * SyncHandler attached to the mapper before it is installed.
 */
using Eco.Handles;
using Eco.Persistence;

namespace AppCompleteGeneric.admin
{ /// <summary>
  /// EcoSpace when provider is used
  /// </summary>   
    public class AppCompleteAdminEcoSpaceForProviderNoWCF : AppCompleteAdminEcoSpace
    {
        public AppCompleteAdminEcoSpaceForProviderNoWCF()
            : base()
        {
            var pm = CommonPMPBase.GetConfiguredSQLPMapper(MDriven.MDrivenServer.DatabaseIdentity.ACAdminMaster);
            pm.SyncHandler = new SyncHandler();
            PersistenceMapper = pm;
        }
    }
}
