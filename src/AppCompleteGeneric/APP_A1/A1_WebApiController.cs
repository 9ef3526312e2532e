#if AdminServer
using AppCompleteGeneric.admin;
#else
#endif

using AppCompleteGeneric.WebApi;
using System.Web.Http;

namespace AppCompleteGeneric.APP_A1
{
	[Route("api/[controller]")]
	public class A1_WebApiController : MDrivenPersistenceControllerCommonForA0A1A2<APP_A1.A1_PMP>
	{
        protected override string TypeNamePrefix()
        {
            return "A1";
        }
	}
}
