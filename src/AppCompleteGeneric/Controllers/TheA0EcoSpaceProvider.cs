/*
 * Hands out running-model ecospaces for the A0 app slot to the MVC layer. BorrowEcoSpace borrows
 * the admin ecospace just long enough to find the started A0 application and its current version.
 * It then borrows a model ecospace keyed by that version's checksum, records a description in
 * Info, and tells the Razor view cache to rehash when the checksum has moved. ReturnEcoSpace gives
 * the ecospace back to the same pool.
 */
using System;
using System.Web;
using System.Web.Caching;
using AppCompleteGeneric.admin;
using AppCompleteGeneric.APP_A0;
using AppCompleteGeneric.APP_A1;
using AppCompleteGeneric.APP_A2;
using Eco.Handles;
using Eco.MVC;
using MDriven.MDrivenServer;
using System.Web.Routing;

namespace AppCompleteGeneric.Controllers
{
    public class ESWrapperForA0 : IEcoSpaceCacheWrapper
    {
        public DefaultEcoSpace EcoSpace { get; set; }
    }

    public class TheA0EcoSpaceProvider : IEcoSpaceCacheProvider
    {
        public string Info { get; internal set; }

        /// <summary>
        /// Checksum last passed to MvcRazorPartialView. It is static, so all provider instances
        /// share it. It starts null, so the first borrow always announces, and after that only a
        /// change of version does.
        /// </summary>
        static string _lastChecksum;

        public IEcoSpaceCacheWrapper BorrowAgain(IEcoSpaceCacheWrapper ecoSpaceWrapperInterface)
        {
            throw new Exception("not implemented");
        }

        public IEcoSpaceCacheWrapper BorrowEcoSpace(EcoSpaceRequestInfo requestInfo)
        {
            var result = new ESWrapper();

			var adminSpace = AppCompleteAdminEcoSpace.Borrow(true);
			try
            {
                var runningApp = ACApplication.GetStartedAndRunningFromDatabaseIdentity(adminSpace, DatabaseIdentity.A0);
                DefaultEcoSpace ecoSpace = EcoSpaceGenericx.RunningModelEcoSpaceBase.Borrow(runningApp.GetCurrentCheckSumstring(), () => runningApp.CurrentVersion.ModlrFile, "", MapPathService.GetDataDirectory(), null);
                Info = runningApp.DatabaseIdentity + " v:" + runningApp.CurrentVersion.VersionNumber + " Uploader:" + runningApp.CurrentVersion.UploadedBy + " cs:" + runningApp.GetCurrentCheckSumstring();

				result.EcoSpace = ecoSpace;

                if (_lastChecksum != runningApp.GetCurrentCheckSumstring())
                {
                    _lastChecksum = runningApp.GetCurrentCheckSumstring();
                    MvcRazorPartialView.AllViewModelsHasChangedUseNewHash(_lastChecksum);
                }
            }
            finally
            {
				// The admin space goes back even when the lookup or the borrow throws. The model
				// ecospace in result stays borrowed until ReturnEcoSpace.
				AppCompleteAdminEcoSpace.BorrowedReturn(adminSpace);
			}
           

            return result;
        }

        public void ReturnEcoSpace(IEcoSpaceCacheWrapper ecoSpaceWrapperInterface)
        {
            EcoSpaceGenericx.RunningModelEcoSpaceBase.ReturnEcoSpace(ecoSpaceWrapperInterface.EcoSpace);
        }

    }

}
