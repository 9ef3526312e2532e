/*
 * Serves the shared A0/A1/A2 persistence Web API for the A0 model, chosen by the "A0" type-name
 * prefix.
 */
using System.Web.Http;
using AppCompleteGeneric.admin;
using AppCompleteGeneric.WebApi;

namespace AppCompleteGeneric.APP_A0
{
    [Route("api/[controller]")]
    public class A0_WebApiController : MDrivenPersistenceControllerCommonForA0A1A2<APP_A0.A0_PMP>
    {
        protected override string TypeNamePrefix()
        {
            return "A0";
        }
    }

}
