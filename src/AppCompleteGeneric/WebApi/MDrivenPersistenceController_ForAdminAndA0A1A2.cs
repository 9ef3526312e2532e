/*
 * A Web API persistence controller for the admin, A0, A1 and A2 spaces, parameterized by T. It
 * reports its API level with a timestamp. It checks logins against the local generated password or
 * ASP.NET Membership and sets a persistent forms cookie on success. It hands update overrides to
 * admin.CommonServer keyed on typeof(T).
 */
using System;
using MDriven.Persistence.WebApi;
using MDriven.WebApi.Client;
using Eco.Persistence;
using Eco.DataRepresentation;
using System.Web.Http;
using System.Web.Hosting;
using System.Web;
using AppCompleteGenericCommon;

namespace AppCompleteGeneric.WebApi
{
    public class MDrivenPersistenceController_ForAdminAndA0A1A2<T> : MDrivenPersistenceController<T>
    {
        MDriven.WebApi.Client.PersistenceMapperWEBAPIClient _persistenceMapperWEBAPIClient;
        protected override string TypeNamePrefix()
        {
            return "--";
        }

        [HttpGet]
        public new string SupportsWebApi()
        {
            return "MDrivenServer_1_2_" + DateTime.Now.ToString("yyyyMMdd HH:mm:ss.fff");
        }

        protected override bool VerifyLogin(string user, string password)
        {
            AppCompleteGenericCommon.Common.CentralLogging("Verifying login for user '" + user + "'");
            // && binds tighter than ||, so a user named local with the generated password passes
            // without Membership; anyone else goes through Membership.ValidateUser.
            if (user == "local" && password == AppCompleteAdminEcoSpace.GetTheLocalGeneratedPWD() ||
                MembershipValidateUser(user,password))
            {
                System.Web.Security.FormsAuthentication.SetAuthCookie(user, true);
                return true;
            }
            return false;
        }

        bool MembershipValidateUser(string user, string password)
        {
            try
            {
                return System.Web.Security.Membership.ValidateUser(user, password);
            }
            catch (Exception ex)
            {
                // Membership errors are passed to CheckForVistaFileLock and then rethrown
                // unchanged.
                admin.CommonServer.CheckForVistaFileLock(ex.Message);
                throw;
            }
        }


        protected override bool CheckUpdateOverride()
        {
            return admin.CommonServer.CommonCheckOverride(typeof(T));
        }
        protected override void UpdateOverride(IPersistenceMapper originalpmapper, Datablock datablock, UpdatePrecondition precondition, 
            out IdTranslationList translationList, out int version, out SyncVersion syncVersion, out UpdateResult result)
        {
            // _persistenceMapperWEBAPIClient is passed by ref, so CommonUpdateOverride can set it,
            // and the value stays on this controller instance for later updates.
            admin.CommonServer.CommonUpdateOverride(typeof(T), ref _persistenceMapperWEBAPIClient, originalpmapper,
                datablock, precondition,
                out translationList, out version, out syncVersion, out result);
        }



    }
}
