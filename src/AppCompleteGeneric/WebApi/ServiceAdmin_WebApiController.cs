#if AdminServer
using AppCompleteGeneric.admin;
#endif

using System.Web.Http;
using MDriven.WebApi.Client;
using System.Net.Http;
using MDriven.Net.Http;
using MDriven.Persistence.WebApi;
using System.Net.Http.Headers;

namespace AppCompleteGeneric.WebApi
{
#if AdminServer
	[Route("api/[controller]")]
	public class ServiceAdmin_WebApiController : MDrivenPersistenceController_ForAdminAndA0A1A2<AppCompleteGenericPMP>
	{
		ServiceAdmin _ServiceAdmin = null;
		public ServiceAdmin_WebApiController()
		{
			_ServiceAdmin = new ServiceAdmin();
			_ServiceAdmin.AuthenticatedOutside = true;
		}

		public string CurrentStatus(string appSlot)
		{
			VerifyAuthentication();
			return _ServiceAdmin.CurrentStatus(appSlot);
		}


		[HttpPost]
		public byte[] DownloadCurrentModel(string appSlot)
		{
			VerifyAuthentication();
			return _ServiceAdmin.DownloadCurrentModel(appSlot);
		}


		[HttpPost]
		public byte[] DownloadModelWithModelId(string appSlot, string modelid)
		{
			VerifyAuthentication();
			return _ServiceAdmin.DownloadModelWithModelId(appSlot,modelid);
		}


		#region  GetSyncBlocksFromCursorTime
		[HttpPost]
		public HttpResponseMessage GetSyncBlocksFromCursorTime()
		{
			VerifyAuthentication();
			var args = GetArgsFromRequest<MDrivenSyncBlockArgs>();
			var appslot = args.Appslot;
			var cursorVersionId = args.CursorVersionId;
			
			//sync blocks
			MDrivenSyncBlock[] thisresult = null;
			bool thereAreMoreBlocks;
			_ServiceAdmin.GetSyncBlocksFromCursorTime(appslot, cursorVersionId, out thisresult, out thereAreMoreBlocks);


			var result = new MDrivenSyncBlockResult();
			result.Blocks = thisresult;
			result.ThereAreMoreBlocks = thereAreMoreBlocks;
			return ReturnAsStream(result);
		}
		#endregion

		[HttpPost]public HttpResponseMessage ExtractAdminDBCopy()
		{
			VerifyAuthentication();
			var args = GetArgsFromRequest<ExtractAdminDBCopyArgs>();

			string info = "";
			var result = _ServiceAdmin.ExtractAdminDBCopy(out info);

			var returnres=new ExtractAdminDBCopyResult();
			returnres.DownloadedDB = result;
			returnres.Info = info;
			return ReturnAsStream(returnres);
		}

		[HttpPost]public HttpResponseMessage InjectAdminDB()
		{
			VerifyAuthentication();
			var args = GetArgsFromRequest<InjectAdminDBArgs>();
			
			var result= _ServiceAdmin.InjectAdminDB(args.Newdb);
			var returnres = new InjectAdminDBResult();
			returnres.Result=result;
			return ReturnAsStream(returnres);
		}

		[HttpPost]public string PortalPush(PortalPushConfiguration configuration)
		{
			ServiceAdminTurnkey serviceturn = new ServiceAdminTurnkey();
			var result = serviceturn.PortalPush(configuration);
			return result;
		}

		[HttpPost]public string SnapshotAdminDB()
		{
			VerifyAuthentication();
			return _ServiceAdmin.SnapshotAdminDB();
		}

		[HttpPost]
		public HttpResponseMessage SubmitNewModel()
		{
			VerifyAuthentication();
			var args = GetArgsFromRequest<SubmitNewModelArgs>();
			var result = _ServiceAdmin.SubmitNewModel(args.Modlrcontent, args.AppSlot, args.AutomatedDeploy, false/*onlycheck*/, args.TwoFactorUploadCode);

			var res = new SubmitNewModelResult();
			res.Result = result;

            return ReturnAsStream(res);
        }

        [HttpPost]
		public HttpResponseMessage SubmitNewModelOnlyCheck()
		{
			VerifyAuthentication();
			var args = GetArgsFromRequest<SubmitNewModelArgs>();
			string result =_ServiceAdmin.SubmitNewModel(args.Modlrcontent, args.AppSlot, args.AutomatedDeploy, true/*onlycheck*/,"");

			if (!string.IsNullOrEmpty(result))
				result = "These changes will be applied WHEN you upload the model\r\n" +
                    "========================================================\r\n" +
                    result;
			else
				result = "No db changes detected, you may have changes to actions and ViewModels still";

			var res = new SubmitNewModelResult();
			res.Result = result;

			return ReturnAsStream(res);
		}

		[HttpPost]
		public HttpResponseMessage UpdateServerSideJobs()
		{
			VerifyAuthentication();
			var args = GetArgsFromRequest<UpdateServerSideJobsArgs>();
			var result = _ServiceAdmin.UpdateServerSideJobs(args.AppSlot, args.Jobs);

			var res = new UpdateServerSideJobsResult();
			res.Result = result;

			return ReturnAsStream(res);
		}

		protected override string TypeNamePrefix()
		{
			return "admin";
		}
	}
#endif
}
