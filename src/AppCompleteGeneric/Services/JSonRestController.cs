/*
 * Offers a read-only REST query. The shorter Get overloads fill in defaults and pass everything to
 * the seven-argument Get. That method validates the user against the membership provider,
 * optionally checks roles, and runs JSONService.Query with the user set as the current OCL user.
 * The parameterless Get returns plain text that lists the expected parameter names.
 */
using System;
using System.Linq;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using System.Text;
using System.ServiceModel.Web;
using System.ServiceModel.Activation;
using System.Web.Http;

namespace AppCompleteGeneric.Services
{
    public class JSonRestController : ApiController
    {

        public HttpResponseMessage Get()
        {
            byte[] byteArray = Encoding.UTF8.GetBytes("The params are user ,  pwd, db,  ocl,  vm,  maxans,  offset ");
            MemoryStream stream = new MemoryStream(byteArray);
            return new HttpResponseMessage { Content = new StreamContent(stream) };
        }

        [WebInvoke(ResponseFormat = WebMessageFormat.Json,
                   BodyStyle = WebMessageBodyStyle.Wrapped)]
        public string Get(string user, string pwd, string db, string ocl)
        {
            // Defaults are an empty view model, at most 50 answers and offset 0.
            return Get(user, pwd, db, ocl, "", 50, 0);
        }

        [WebInvoke(ResponseFormat = WebMessageFormat.Json,
                   BodyStyle = WebMessageBodyStyle.Wrapped)]
        public string Get(string user, string pwd, string db, string ocl, string vm)
        {
            return Get(user, pwd, db, ocl, vm, 50, 0);
        }

        [WebInvoke(ResponseFormat = WebMessageFormat.Json,
                   BodyStyle = WebMessageBodyStyle.Wrapped)]
        public string Get(string user, string pwd, string db, string ocl, string vm, int maxans)
        {
            return Get(user, pwd, db, ocl, vm, maxans, 0);
        }

        [WebInvoke(ResponseFormat = WebMessageFormat.Json,
                   BodyStyle = WebMessageBodyStyle.Wrapped)]
        public string Get(string user, string pwd, string db, string ocl, string vm, int maxans, int offset)
        {
            // A failed validation returns the text "Not Authenicated" instead of throwing.
            if (Membership.ValidateUser(user, pwd))
            {
                // The user override stays in force while the query runs and is cleared in finally,
                // whether the query succeeds or throws.
                Eco.Ocl.Support.EcoEnvironment.OverrideCurrentUserAndDomainSetting(user, "");
                try 
	            {
                    // Roles are checked only when the app-wide setting requires identification and
                    // a role provider exists; otherwise any validated user may query. The accepted
                    // roles are ServiceUser, SuperAdmin and AppUser.
                    if (ServicesLogic.AppWideSetting_ServicesRequireIdentification)
                    {
                        if (Roles.Provider != null)
                        {
                            string[] roles = Roles.Provider.GetRolesForUser(user);
                            if (roles.Contains("ServiceUser") || roles.Contains("SuperAdmin") || roles.Contains("AppUser"))
                            {
                                // ok
                            }
                            else
                            {
                                AppCompleteGenericCommon.Common.CentralLogging("No REST access for user(Missing Role) " + user);
                                throw new Exception("No REST access for user(Missing Role) " + user);
                            }
                        }
                    }

                    JSONService j = new JSONService();
                    // db is the database identity string, which JSONService resolves to an
                    // ecospace.
                    string result = j.Query(db, ocl, vm, maxans, offset);
                    return result;
	            }
                finally
                {
                    Eco.Ocl.Support.EcoEnvironment.OverrideCurrentUserAndDomainSetting(null, null);
                }
            }
            else
            {
                return "Not Authenicated";
            }
        }

        public void Post([FromBody]string value)
        {
        }

        public void Put(int id, [FromBody]string value)
        {
        }

        public void Delete(int id)
        {
        }
    }
}
