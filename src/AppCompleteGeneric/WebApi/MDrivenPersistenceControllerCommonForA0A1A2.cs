using System;
using System.Net.Http;
using System.Web.Http;
using AppCompleteGeneric.APP_A0;
using AppCompleteGeneric.APP_A1;
using AppCompleteGeneric.APP_A2;
using Eco.Web.AspProviders;
using MDriven.MDrivenServer;
using MDriven.Net.Http;
using MDriven.WebApi.Client;
using MDriven.Persistence.WebApi;
using System.Net.Http.Headers;

#if AdminServer
using AppCompleteGeneric.admin;
#else
using AppCompleteGeneric;
#endif

namespace AppCompleteGeneric.WebApi
{
    public class MDrivenPersistenceControllerCommonForA0A1A2<T> : MDrivenPersistenceController_ForAdminAndA0A1A2<T>
    {
        [HttpGet] public string GetScheduledClosing()
        {
            try
            {
                #region your code


                DatabaseIdentity db = AppCompleteGenericCommon.Common.GetDatabaseIdFromString(TypeNamePrefix());

                var app = ServicesLogic.GetACApplicationX(db);
                if (app == null)
                    return "";
                var scheduledClosingTime = app.ScheduledClosingTime;
                var scheduledClosingMessage = app.ScheduledClosingMessage;
                if (scheduledClosingTime == null)
                    return "";
                return "<r><time>" + scheduledClosingTime.Value.ToString("yyyy-MM-dd HH:mm") + "</time><message>" + scheduledClosingMessage + "</message></r>";

                #endregion
            }
            catch (Exception e)
            {
                AppCompleteGenericCommon.Common.CentralLogging("GetScheduledClosing " + TypeNamePrefix() + " ", e);
                return e.Message;
            }
        }


        [HttpGet] public string CompareChecksumReturnDiffData(int checksum)
        {
            VerifyAuthentication();
            try
            {
                #region your code

                DatabaseIdentity db = AppCompleteGenericCommon.Common.GetDatabaseIdFromString(TypeNamePrefix());

                var ecospace = ServicesLogic.GetEcoSpaceX(db);

                if (ecospace == null)
                    return "";

                try
                {

                    if (ecospace.TypeSystem.CheckSum == checksum)
                        return "";

                    if (ecospace.TypeSystem is Eco.UmlRt.Impl.EcoTypeSystem)
                        return (ecospace.TypeSystem as Eco.UmlRt.Impl.EcoTypeSystem).GetCheckSumData();

                    return "Checksum differs but detailed info return only possible for Eco.UmlRt.Impl.EcoTypeSystem";
                }
                finally
                {
                    ServicesLogic.ReturnEcoSpace(ecospace);
                }
                #endregion
            }
            catch (Exception e)
            {
                AppCompleteGenericCommon.Common.CentralLogging("GetChecksum " + TypeNamePrefix() + " ", e);
                return e.Message;
            }
        }
    }
}
