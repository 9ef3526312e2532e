/*
 * WCF service that lets clients read a deployed application's model checksum, its checksum details
 * and any scheduled-closing notice, selected by a database identity string. Each operation first
 * checks the security context and then resolves the string to a DatabaseIdentity. Any exception is
 * logged and then rethrown. Operations that borrow an EcoSpace from ServicesLogic hand it back in
 * a finally block, so it is returned even when reading the type system fails.
 */
using System;
using AppCompleteGeneric.admin;
using Eco.Handles;
using Eco.UmlRt;
using Eco.UmlRt.Impl;
using Eco.Persistence;
using System.ServiceModel;
using MDriven.MDrivenServer;
using MDriven.Persistence.WebApi;

namespace AppCompleteGeneric.Services
{
	[System.ServiceModel.ServiceContract(Namespace = "")]
    [System.ServiceModel.Activation.AspNetCompatibilityRequirements(RequirementsMode = System.ServiceModel.Activation.AspNetCompatibilityRequirementsMode.Allowed)]
    public class ModelDocAndChecksum
    {
		[System.ServiceModel.OperationContract]
		public int GetChecksum(string databaseIdentity)
		{
            // Called outside the try, so a failed security check is neither logged here nor passed
            // through the logging handler.
            admin.CommonServer.CheckSecurityContext();
            try
            {

                var db = AppCompleteGenericCommon.Common.GetDatabaseIdFromString(databaseIdentity);

                var ecospace = ServicesLogic.GetEcoSpaceX(db);

                // When no EcoSpace exists for this database, the caller gets 0 rather than an
                // error.
                if (ecospace == null)
                    return 0;

                try
                {

                    return ecospace.TypeSystem.CheckSum;
                }
                finally
                {
                    ServicesLogic.ReturnEcoSpace(ecospace);
                }


            }
		    catch (Exception e)
		    {
		        AppCompleteGenericCommon.Common.CentralLogging("GetChecksum " + databaseIdentity + " ", e);
                // The bare throw rethrows after logging and keeps the original stack trace.
                throw;
		    }

		}

        [System.ServiceModel.OperationContract]
        public string GetChecksumData(string databaseIdentity)
        {
            admin.CommonServer.CheckSecurityContext();
            try
            {

                var db = AppCompleteGenericCommon.Common.GetDatabaseIdFromString(databaseIdentity);

                var ecospace = ServicesLogic.GetEcoSpaceX(db);

                if (ecospace == null)
                    return "";

                try
                {

                    // Detailed checksum data is available only from the EcoTypeSystem
                    // implementation; any other type system gets an explanatory string instead of
                    // an exception.
                    if (ecospace.TypeSystem is Eco.UmlRt.Impl.EcoTypeSystem)
                        return (ecospace.TypeSystem as Eco.UmlRt.Impl.EcoTypeSystem).GetCheckSumData();
                    else
                        return "only possible for Eco.UmlRt.Impl.EcoTypeSystem";
                }
                finally
                {
                    ServicesLogic.ReturnEcoSpace(ecospace);
                }


            }
            catch (Exception e)
            {
                AppCompleteGenericCommon.Common.CentralLogging("GetChecksumData " + databaseIdentity + " ", e);
                throw;
            }

        }


        [System.ServiceModel.OperationContract]
        public string GetDocumentation(string databaseIdentity, string viewmodelIdentity)
        {
            admin.CommonServer.CheckSecurityContext();
            try
            {
                ServicesLogic.DocCache dc = ServicesLogic.GetDocCache(databaseIdentity);
                return "todo";

            }
            catch (Exception e)
            {
                AppCompleteGenericCommon.Common.CentralLogging("GetDocumentation " + databaseIdentity + " " + viewmodelIdentity, e);
                throw;
            }

        }


        [System.ServiceModel.OperationContract]
        public void GetScheduledClosing(string databaseIdentity, out DateTime? scheduledClosingTime, out string scheduledClosingMessage)
        {
            // The out values are set first, so an early return for an unknown application still
            // reports no closing time and an empty message.
            scheduledClosingTime = null;
            scheduledClosingMessage = "";
            admin.CommonServer.CheckSecurityContext();
            try
            {

	            DatabaseIdentity db = AppCompleteGenericCommon.Common.GetDatabaseIdFromString(databaseIdentity);

					var app = ServicesLogic.GetACApplicationX(db);
				    // An unknown application returns silently, which the caller reads as no
				    // scheduled closing.
				    if (app == null)
				        return;
				    scheduledClosingTime = app.ScheduledClosingTime;
				    scheduledClosingMessage = app.ScheduledClosingMessage;

            }
            catch (Exception e)
            {
                AppCompleteGenericCommon.Common.CentralLogging("GetScheduledClosing " + databaseIdentity + " ", e);
                throw;
            }

        }



    }
}
