using System;
using System.Web;
using System.Web.Hosting;

namespace AppCompleteGenericCommon
{
    /// <summary>
    /// What Common needs from the hosting web application: mapping virtual paths and the url of
    /// the request being served. Installed by CommonServer (Common.InstallAppBridge); Common uses a
    /// plain instance until then.
    /// </summary>
    public class AppBridge
    {
        /// <summary>
        /// The physical path of a virtual path ("~/App_Data"), or null outside a web host.
        /// </summary>
        public virtual string MapPath(string virtualPath)
        {
            try
            {
                if (HostingEnvironment.IsHosted)
                {
                    var p = HostingEnvironment.MapPath(virtualPath);
                    if (!string.IsNullOrEmpty(p))
                        return p;
                }
                var ctx = HttpContext.Current;
                if (ctx != null)
                    return ctx.Server.MapPath(virtualPath);
            }
            catch
            {
                // not hosted: the caller falls back to the base directory
            }
            return null;
        }

        /// <summary>
        /// Scheme, host, port and application path of the request being served, e.g.
        /// "http://localhost:8080/app" (no trailing slash); null when no request is served on this
        /// thread.
        /// </summary>
        public virtual string GetCurrentRequestBaseUrl()
        {
            var ctx = HttpContext.Current;
            if (ctx == null)
                return null;
            HttpRequest request;
            try
            {
                request = ctx.Request;
            }
            catch (HttpException)
            {
                // Application_Start under a host that has no request yet
                return null;
            }
            if (request == null || request.Url == null)
                return null;
            var url = request.Url.GetLeftPart(UriPartial.Authority);
            var appPath = request.ApplicationPath ?? "";
            if (appPath != "/")
                url += appPath;
            return url.TrimEnd('/');
        }
    }
}
