/*
 * Sets up the web application when it starts (log path, Web API and MVC routes, SignalR hubs,
 * global filters, start time, periodic action supervisor), calls the supervisor again on each
 * request, and records the end time when the application stops.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using System.Web.Routing;
using AppCompleteGeneric.admin;
using AppCompleteGeneric.Services;

namespace AppCompleteGeneric
{
    public class Global : HttpApplication
    {
        protected void Application_Start()
        {
            // The file appenders read LogFilePath when they are activated, so it is set before the first log write.
            LogUsage.InitLogPath(AppCompleteGenericCommon.Common.GetFilePathToAppData() + Path.DirectorySeparatorChar + "Logs" + Path.DirectorySeparatorChar + "AppCompleteGeneric.log");
            GlobalConfiguration.Configure(config =>
            {
                // Mapped before WebApiConfig.Register runs, so this route comes first in the route
                // table.
                config.Routes.MapHttpRoute("DefaultApi", "api/{controller}/{action}");
                WebApiConfig.Register(config);
            });
            FilterConfig.RegisterGlobalFilters(GlobalFilters.Filters);
            // Placed before the Default route, which would otherwise take .axd handler requests as
            // controller/action.
            RouteTable.Routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            RouteTable.Routes.MapHubs();
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}/{id}", new { controller = "Home", action = "Index", id = UrlParameter.Optional });
            CommonServer.SetAppStartTime();
            // Starts the supervisor at once rather than waiting for the first request.
            PeriodicActionSupervisor.Singleton(null);
        }

        protected void Application_BeginRequest(object sender, EventArgs e)
        {
            // The supervisor replaces itself here when its timer has gone stale.
            PeriodicActionSupervisor.Singleton(null);
        }

        protected void Application_End()
        {
            CommonServer.SetAppEndTime();
        }
    }
}
