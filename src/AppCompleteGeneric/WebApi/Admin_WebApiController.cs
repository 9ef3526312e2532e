using System.Web.Http;
using MDriven.WebApi.Client;
using System.Web;
using AppCompleteGeneric.WebApi;

#if AdminServer
using AppCompleteGeneric.admin;
#endif

namespace AppCompleteGeneric.WebApi
{
#if AdminServer
    [Route("api/[controller]")]
    public class Admin_WebApiController : MDrivenPersistenceController_ForAdminAndA0A1A2<AppCompleteGenericPMP>
    {
        protected override string TypeNamePrefix()
        {
            return "admin";
        }
    }
#endif
}
