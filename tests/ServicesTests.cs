using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Web.Mvc;
using AppCompleteGeneric.admin;
using AppCompleteGeneric.Controllers;
using AppCompleteGeneric.WebApi;
using Eco.ObjectRepresentation;
using Eco.Services;
using Eco.Web.AspProviders;
using Xunit;

namespace AppCompleteGeneric.Tests
{
    /// <summary>
    /// PortalPush (J34), the load balancer probe (J5) and the admin database across a restart.
    /// They share the admin database in the test host's App_Data.
    /// </summary>
    [Collection("admindb")]
    public class ServicesTests
    {
        static ServicesTests()
        {
            CommonServer.CreateAdminDB_OnlyIfNoneExists();
            CommonServer.EvolveAdminDB();
        }

        static AppCompleteAdminEcoSpace NewActiveSpace()
        {
            var es = new AppCompleteAdminEcoSpace();
            es.Active = true;
            return es;
        }

        static ASP_User FindUser(AppCompleteAdminEcoSpace es, string name)
        {
            return es.Extents.AllInstances<ASP_User>().FirstOrDefault(u => u.Name == name);
        }

        // J34: settings that would create a user are refused unless signed for the embedded key.
        [Fact]
        public void PortalPushRefusesUnsignedAndWronglySignedSettingsAndChangesNothing()
        {
            string user = "portal" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string settings = "<s><user>" + user + "</user><newpwd>Secret-1</newpwd><valid>2099-01-01</valid></s>";
            var wrong = new byte[128];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(wrong);
            var push = new ServiceAdmin_WebApiController();
            Assert.Equal("Settings not correctly signed by portal", push.PortalPush(new PortalPushConfiguration { PortalSettings = settings, PortalSignatureOfSettings = Convert.ToBase64String(wrong) }));
            Assert.StartsWith("Problem in portalpush", push.PortalPush(new PortalPushConfiguration { PortalSettings = settings }));
            var es = NewActiveSpace();
            try
            {
                Assert.Null(FindUser(es, user));
            }
            finally
            {
                es.Dispose();
            }
        }

        // J5: the probe answers the server name, and 500 while the server is hidden from the
        // load balancer (GlobalSettings.HideServerFromLoadBalancerUntil in the future).
        [Fact]
        public void ReturnNodeNameIfOkAnswersTheNameAnd500WhileHidden()
        {
            string name = "node" + Guid.NewGuid().ToString("N").Substring(0, 6);
            SetProbeSettings(name, null);
            var answer = Probe();
            Assert.Equal(name, Assert.IsType<ContentResult>(answer).Content);

            SetProbeSettings(name, DateTime.Now.AddHours(1));
            answer = Probe();
            Assert.Equal((int)HttpStatusCode.InternalServerError, Assert.IsType<HttpStatusCodeResult>(answer).StatusCode);
            SetProbeSettings(name, DateTime.Now.AddHours(-1));
        }

        static void SetProbeSettings(string name, DateTime? hideUntil)
        {
            var es = NewActiveSpace();
            try
            {
                var gs = GlobalSettings.oclSingleton(es);
                gs.NameOfServer = name;
                gs.HideServerFromLoadBalancerUntil = hideUntil;
                es.UpdateDatabase();
            }
            finally
            {
                es.Dispose();
            }
        }

        static ActionResult Probe()
        {
            // the request's space, as MDSBaseC's level-zero check leaves it: borrowed and active
            var es = AppCompleteAdminEcoSpace.Borrow(true);
            es.Active = true;
            AppCompleteAdminEcoSpace.BorrowedReturn(es);
            using (var home = new HomeController())
                return home.ReturnNodeNameIfOk();
        }
    }
}
