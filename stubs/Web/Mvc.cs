// Stand-in for the modelling framework's MVC support (not available here): the controller base
// that borrows an EcoSpace per request from an EcoSpace provider and shows ViewModels (Display),
// the provider and wrapper interfaces, and the map-path service.
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using System.Web.Mvc;
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.Services;
using Eco.ViewModel.Runtime;

namespace Eco.MVC
{
    /// <summary>Maps virtual paths of the web application to files (the application folder when not hosted).</summary>
    public static class MapPathService
    {
        public static string MapPath(string virtualPath)
        {
            string res = null;
            try
            {
                res = HostingEnvironment.MapPath(virtualPath);
                if (res == null && HttpContext.Current != null)
                    res = HttpContext.Current.Server.MapPath(virtualPath);
            }
            catch (Exception)
            {
                res = null;
            }
            if (res != null) return res;
            string rel = (virtualPath ?? "").TrimStart('~').TrimStart('/', '\\').Replace('\\', '/');
            string root = HostingEnvironment.ApplicationPhysicalPath ?? AppDomain.CurrentDomain.BaseDirectory;
            return rel == "" ? root.TrimEnd('/', '\\') : Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar));
        }

        public static string GetDataDirectory()
        {
            return MapPath("~/App_Data");
        }
    }

    public static class RenderSettings
    {
        public static bool UseCSSGridByDefault { get; set; }
    }

    /// <summary>Keeps the hash that names the current set of ViewModels (cached views use it).</summary>
    public static class MvcRazorPartialView
    {
        public static string CurrentViewModelsHash { get; private set; } = "";

        public static void AllViewModelsHasChangedUseNewHash(string hash)
        {
            CurrentViewModelsHash = hash ?? "";
        }
    }

    public class EcoSpaceRequestInfo
    {
        public EcoSpaceRequestInfo(string controllerName, string actionName, HttpContextBase httpContext)
        {
            ControllerName = controllerName;
            ActionName = actionName;
            HttpContext = httpContext;
        }

        public string ControllerName { get; }
        public string ActionName { get; }
        public HttpContextBase HttpContext { get; }
    }

    public interface IEcoSpaceCacheWrapper
    {
        DefaultEcoSpace EcoSpace { get; }
    }

    public interface IEcoSpaceCacheProvider
    {
        IEcoSpaceCacheWrapper BorrowEcoSpace(EcoSpaceRequestInfo requestInfo);
        IEcoSpaceCacheWrapper BorrowAgain(IEcoSpaceCacheWrapper ecoSpaceWrapperInterface);
        void ReturnEcoSpace(IEcoSpaceCacheWrapper ecoSpaceWrapperInterface);
    }

    /// <summary>
    /// MVC controller over an EcoSpace of type T: the space is borrowed from EcoSpaceProvider on
    /// first use in a request (from the pool when there is no provider) and returned when the
    /// controller is disposed. Display shows a ViewModel for an object.
    /// </summary>
    public abstract class ModelDrivenControllerBase<T> : Controller where T : EcoSpace
    {
        /// <summary>The map-path service, also reachable by simple name inside derived controllers.</summary>
        protected static class MapPathService
        {
            public static string MapPath(string virtualPath) { return Eco.MVC.MapPathService.MapPath(virtualPath); }
            public static string GetDataDirectory() { return Eco.MVC.MapPathService.GetDataDirectory(); }
        }

        private IEcoSpaceCacheWrapper wrapper;
        private EcoSpace pooled;

        public IEcoSpaceCacheProvider EcoSpaceProvider { get; set; }

        public EcoSpace EcoSpace
        {
            get
            {
                if (wrapper == null && pooled == null)
                {
                    if (EcoSpaceProvider != null)
                    {
                        var info = new EcoSpaceRequestInfo(
                            ControllerContext?.RouteData?.Values["controller"] as string,
                            ControllerContext?.RouteData?.Values["action"] as string,
                            ControllerContext?.HttpContext);
                        wrapper = EcoSpaceProvider.BorrowEcoSpace(info);
                    }
                    else
                        pooled = Eco.Web.PoolHandler.GetPool().GetEcoSpace(typeof(T));
                }
                return wrapper != null ? wrapper.EcoSpace : pooled;
            }
        }

        /// <summary>The name of the ViewModel to show for a view name and object; derived controllers may generate one.</summary>
        protected virtual string PlugPointForMVCAutoFormCreation(string targetViewName, IEcoObject ecoObject)
        {
            return targetViewName;
        }

        /// <summary>The ViewModel (by view name) on the object of the external id ("$null$" or empty: no object).</summary>
        protected virtual VMClass GetOnlineVMClass(string viewName, string id)
        {
            var es = EcoSpace;
            if (es == null) return null;
            IEcoObject root = null;
            if (!string.IsNullOrEmpty(id) && id != "$null$")
                root = es.GetExternalIdService()?.ObjectForId(id);
            string vmName = PlugPointForMVCAutoFormCreation(viewName, root);
            return ViewModelHelper.CreateFromViewModel(vmName, es, root);
        }

        /// <summary>Shows the ViewModel: with the view of the ViewModel's name when there is one, else the "Display" view.</summary>
        public virtual ActionResult Display(string view, string id)
        {
            var vmc = GetOnlineVMClass(view, id);
            string vmName = vmc?.ViewModelClass?.ViewModel?.Name ?? view;
            ViewBag.ViewModelName = vmName;
            ViewBag.Id = id;
            string viewName = "Display";
            try
            {
                if (!string.IsNullOrEmpty(vmName) && ViewEngines.Engines.FindView(ControllerContext, vmName, null).View != null)
                    viewName = vmName;
            }
            catch (Exception)
            {
                viewName = "Display";
            }
            return View(viewName, vmc);
        }

        protected void ReturnEcoSpace()
        {
            if (wrapper != null && EcoSpaceProvider != null)
                EcoSpaceProvider.ReturnEcoSpace(wrapper);
            if (pooled != null)
                Eco.Web.PoolHandler.GetPool().ReturnEcoSpace(pooled);
            wrapper = null;
            pooled = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                ReturnEcoSpace();
            base.Dispose(disposing);
        }
    }
}
