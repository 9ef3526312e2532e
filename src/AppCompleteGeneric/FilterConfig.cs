/*
 * Registers MVC's HandleErrorAttribute as a global filter applied to every controller action.
 */
using System.Web;
using System.Web.Mvc;

namespace AppCompleteGeneric
{
    public class FilterConfig
    {
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            filters.Add(new HandleErrorAttribute());
        }
    }
}
