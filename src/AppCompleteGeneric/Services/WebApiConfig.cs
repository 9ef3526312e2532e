using System.Web.Http;
using System.Web.Http.Dispatcher;
using Eco.Web.AspProviders;
using MDriven.Persistence.WebApi;

#if AdminServer
using AppCompleteGeneric.admin;
#endif

namespace AppCompleteGeneric.Services
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
        }
    }
}
