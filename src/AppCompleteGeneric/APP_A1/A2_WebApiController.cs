/*
 * Serves the shared A0/A1/A2 persistence Web API for the A2 model, chosen by the "A2" type-name
 * prefix.
 */
using System.Web.Http;
using AppCompleteGeneric.admin;
using AppCompleteGeneric.WebApi;

namespace AppCompleteGeneric.APP_A1
{
    [Route("api/[controller]")]
    public class A2_WebApiController : MDrivenPersistenceControllerCommonForA0A1A2<APP_A2.A2_PMP>
    {
        protected override string TypeNamePrefix()
        {
            return "A2";
        }
    }
}
