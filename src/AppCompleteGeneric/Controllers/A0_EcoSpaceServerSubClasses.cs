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

        static string _cs;

        public IEcoSpaceCacheWrapper BorrowAgain(IEcoSpaceCacheWrapper ecoSpaceWrapperInterface)
        {
            throw new Exception("not implemented");
        }

        public IEcoSpaceCacheWrapper BorrowEcoSpace(EcoSpaceRequestInfo requestInfo)
        {
            var result = new ESWrapper();

			var acas = AppCompleteAdminEcoSpace.Borrow(true);
			try
            {
                var runningversion = ACApplication.GetStartedAndRunningFromDatabaseIdentity(acas, DatabaseIdentity.A0);
                DefaultEcoSpace z = EcoSpaceGenericx.RunningModelEcoSpaceBase.Borrow(runningversion.GetCurrentCheckSumstring(), () => runningversion.CurrentVersion.ModlrFile, "", MapPathService.GetDataDirectory(), null);
                Info = runningversion.DatabaseIdentity + " v:" + runningversion.CurrentVersion.VersionNumber + " Uploader:" + runningversion.CurrentVersion.UploadedBy + " cs:" + runningversion.GetCurrentCheckSumstring();

				result.EcoSpace = z;

                if (_cs != runningversion.GetCurrentCheckSumstring())
                {
                    _cs = runningversion.GetCurrentCheckSumstring();
                    MvcRazorPartialView.AllViewModelsHasChangedUseNewHash(_cs);
                }
            }
            finally
            {
				AppCompleteAdminEcoSpace.BorrowedReturn(acas);
			}
           

            return result;
        }

        public void ReturnEcoSpace(IEcoSpaceCacheWrapper ecoSpaceWrapperInterface)
        {
            EcoSpaceGenericx.RunningModelEcoSpaceBase.ReturnEcoSpace(ecoSpaceWrapperInterface.EcoSpace);
        }

    }

}
