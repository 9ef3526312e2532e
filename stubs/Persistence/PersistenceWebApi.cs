// Stand-in for the modelling framework's Web API persistence controller (not available here): the
// ApiController base that serves the persistence mapper of the provider T over HTTP (Login, Fetch,
// Update; bodies serialized by MDriven.Net.Http.HttpContentSerializer) and gives subclasses the
// helpers for their own actions (VerifyAuthentication, GetArgsFromRequest, ReturnAsStream).
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web.Http;
using Eco.DataRepresentation;
using Eco.Persistence;
using MDriven.Net.Http;
using MDriven.WebApi.Client;

namespace MDriven.Persistence.WebApi
{
    public class MDrivenPersistenceController<T> : ApiController
    {
        /// <summary>Names the data store this controller serves (e.g. "A0", "admin").</summary>
        protected virtual string TypeNamePrefix() => "";

        /// <summary>Not an action here: the product's controllers answer SupportsWebApi themselves.</summary>
        [NonAction]
        public string SupportsWebApi() => "WebApi_1";

        /// <summary>Checks a user's credentials; the default asks the membership provider.</summary>
        protected virtual bool VerifyLogin(string user, string password)
        {
            return System.Web.Security.Membership.ValidateUser(user, password);
        }

        /// <summary>True: Update hands the write to UpdateOverride instead of the provider's mapper.</summary>
        protected virtual bool CheckUpdateOverride() => false;

        protected virtual void UpdateOverride(IPersistenceMapper originalpmapper, Datablock datablock, UpdatePrecondition precondition, out IdTranslationList translationList, out int version, out SyncVersion syncVersion, out UpdateResult result)
        {
            originalpmapper.Update(datablock, precondition, out translationList, out version, out syncVersion, out result);
        }

        [HttpPost]
        public HttpResponseMessage Login()
        {
            var args = GetArgsFromRequest<Login_Args>();
            var ok = args != null && VerifyLogin(args.User, args.Password);
            return ReturnAsStream(new Login_Result { Result = ok ? "ok" : "failed" });
        }

        [HttpPost]
        public HttpResponseMessage Fetch()
        {
            VerifyAuthentication();
            var args = GetArgsFromRequest<Fetch_Args>();
            var provider = Provider;
            var mapper = provider.GetPersistenceMapper(provider.GetTypeSystemService(true));
            try
            {
                mapper.Fetch(args?.IdList ?? new ObjectIdList(), out var datablock, args?.MemberIdList);
                return ReturnAsStream(new Fetch_Result { Datablock = datablock });
            }
            finally
            {
                provider.ReturnPersistenceMapper(mapper);
            }
        }

        [HttpPost]
        public HttpResponseMessage Update()
        {
            VerifyAuthentication();
            var args = GetArgsFromRequest<Update_Args>();
            var provider = Provider;
            var mapper = provider.GetPersistenceMapper(provider.GetTypeSystemService(true));
            try
            {
                IdTranslationList translationList;
                int version;
                SyncVersion syncVersion;
                UpdateResult result;
                if (CheckUpdateOverride())
                    UpdateOverride(mapper, args?.Datablock, args?.Precondition, out translationList, out version, out syncVersion, out result);
                else
                    mapper.Update(args?.Datablock, args?.Precondition, out translationList, out version, out syncVersion, out result);
                return ReturnAsStream(new Update_Result { TranslationList = translationList, Version = version, SyncVersion = syncVersion, Result = result });
            }
            finally
            {
                provider.ReturnPersistenceMapper(mapper);
            }
        }

        private PersistenceMapperProvider Provider =>
            PersistenceMapperProvider.GetInstance(typeof(T)) ?? throw new InvalidOperationException(typeof(T).Name + " is not a persistence mapper provider");

        /// <summary>
        /// Refuses the call (401) unless the caller is logged in (forms cookie from Login) or sends
        /// Basic credentials that VerifyLogin accepts.
        /// </summary>
        protected void VerifyAuthentication()
        {
            if (User?.Identity?.IsAuthenticated == true) return;
            var auth = Request?.Headers?.Authorization;
            if (auth != null && string.Equals(auth.Scheme, "Basic", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(auth.Parameter))
            {
                string pair;
                try { pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Parameter)); }
                catch (FormatException) { pair = ""; }
                var colon = pair.IndexOf(':');
                if (colon > 0 && VerifyLogin(pair.Substring(0, colon), pair.Substring(colon + 1)))
                {
                    // the caller is the signed-in user for the rest of the request
                    var principal = new System.Security.Principal.GenericPrincipal(new System.Security.Principal.GenericIdentity(pair.Substring(0, colon), "Basic"), new string[0]);
                    if (RequestContext != null) RequestContext.Principal = principal;
                    if (System.Web.HttpContext.Current != null) System.Web.HttpContext.Current.User = principal;
                    return;
                }
            }
            throw new HttpResponseException(HttpStatusCode.Unauthorized);
        }

        /// <summary>The argument object the client posted.</summary>
        protected TArgs GetArgsFromRequest<TArgs>()
        {
            return (TArgs)HttpContentSerializer.FromContent(Request?.Content, typeof(TArgs));
        }

        /// <summary>An OK response carrying result (read by WEBAPIProxy.GenericSend).</summary>
        protected HttpResponseMessage ReturnAsStream(object result)
        {
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = HttpContentSerializer.ToContent(result) };
        }
    }
}
