using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Eco.DataRepresentation;
using Eco.Persistence;
using MDriven.WebApi.Client;
using Xunit;

namespace AppCompleteGeneric.Tests
{
    /// <summary>Persistence over Web API (J29), the realtime hubs (J31), master and slave on one server (J32).</summary>
    [Collection("site")]
    public class ClientAndServerServicesTests
    {
        readonly SiteFixture site;

        public ClientAndServerServicesTests(SiteFixture site)
        {
            this.site = site;
        }

        const string Shop = "<Model name='S'><Class name='Customer'><Attribute name='Name' type='String' /></Class></Model>";
        static string _user;

        /// <summary>A user, and the same model in A0 and A1 (both taken in one lap of the watch).</summary>
        string UserWithShopInA0AndA1()
        {
            if (_user != null)
                return _user;
            using (var browser = site.NewClient())
            {
                Mvc.SetUp(browser);
                _user = Mvc.Register(browser, "Secret-123");
            }
            using (var client = Deploy.BasicClient(site, _user, "Secret-123"))
            {
                var expected = new[] { "A0", "A1" }.ToDictionary(slot => slot, slot =>
                {
                    Assert.Equal("ok", Deploy.Submit(client, slot, Deploy.ModelFile(Shop)));
                    return "Current Version " + Regex.Match(Deploy.CurrentStatus(client, slot), @"Current Version (\d+)").Groups[1].Value + " DatabaseUpdated";
                });
                Deploy.WaitFor(() => expected.All(e => Deploy.CurrentStatus(client, e.Key).Contains(e.Value)), 90);
            }
            return _user;
        }

        static IPersistenceMapper Api(SiteFixture site, string slot, string user, string password)
        {
            return new PersistenceMapperWEBAPIClient { Uri = site.BaseUrl + "api/" + slot + "_WebApi", ServerUserName = user, ServerPassword = password }.GetPersistenceMapper(null);
        }

        /// <summary>Saves a new Customer through the slot's Web API and gives its key.</summary>
        static int NewCustomer(IPersistenceMapper mapper, string name, out int version)
        {
            var customer = new ObjectContents(new ObjectId("new", 0), 1) { ExistenceState = ExistenceState.New };
            customer.SetMember(0, name);
            mapper.Update(new Datablock { customer }, null, out var ids, out version, out _, out var result);
            Assert.True(result.Success, result.Message);
            return (int)ids.Single().NewId.Key;
        }

        // J29: every persistence controller answers SupportsWebApi; a signed-in client creates,
        // fetches and updates an object of A0 (later versions are higher) and renames an
        // application through Admin_WebApi (its enum values sent back as fetched); a wrong password is refused.
        [Fact]
        public void ClientSavesAndFetchesThroughTheSlotsWebApi()
        {
            using (var anonymous = site.NewClient())
                foreach (var controller in new[] { "A0_WebApi", "A1_WebApi", "A2_WebApi", "Admin_WebApi" })
                    Assert.StartsWith("\"MDrivenServer_", WebForm.Text(WebForm.Get(anonymous, "/api/" + controller + "/SupportsWebApi")));
            string user = UserWithShopInA0AndA1();

            var mapper = Api(site, "A0", user, "Secret-123");
            int key = NewCustomer(mapper, "Ann", out int created);
            mapper.Fetch(new ObjectIdList { new ObjectId(key, 0) }, out var block, null);
            Assert.Equal("Ann", block.Single().GetMember(0));
            block[0].SetMember(0, "Bea");
            mapper.Update(block, null, out _, out int changed, out _, out _);
            Assert.True(changed > created);
            Assert.Equal("Bea", Deploy.Scalar(site, "select Name from A0_Customer where ECO_ID=@p0", key));

            var admin = Api(site, "Admin", user, "Secret-123");
            var a1 = new ObjectIdList { new ObjectId(Convert.ToInt32(Deploy.Scalar(site, "select ECO_ID from Admin_ACApplication where DatabaseIdentity=@p0", "A1")), 1) };
            admin.Fetch(a1, out block, null);
            block[0].SetMember(5, "Spare slot"); // ACApplication.Name
            admin.Update(block, null, out _, out _, out _, out var saved);
            Assert.True(saved.Success, saved.Message);
            admin.Fetch(a1, out block, null);
            Assert.Equal("Spare slot", block[0].GetMember(5));

            var refused = Assert.Throws<WebException>(() => Api(site, "A0", user, "Secret-124").Fetch(new ObjectIdList(), out _, null));
            Assert.StartsWith("Login at " + site.BaseUrl + "api/A0_WebApi failed", refused.Message);
        }

        // J32: A1 made a slave of A0 through this server's own URL gets A0's new objects under
        // A0's keys; the slots are put back to normal mode at the end.
        [Fact]
        public void SlaveSlotTakesTheMastersObjectsUnderTheirKeys()
        {
            string user = UserWithShopInA0AndA1();
            WebForm.Sql(site, "update Admin_ACApplication set ServerMode=4 where DatabaseIdentity='A0'");
            try
            {
                WebForm.Sql(site, "update Admin_ACApplication set ServerMode=1, MasterWhenSlaveURL=@p0, MasterWhenSlaveUser=@p1, MasterWhenSlavePWD='Secret-123', MasterWhenSlaveAppSlot='A0' where DatabaseIdentity='A1'", true, site.BaseUrl, user);
                // The slave makes its sync table once the watch has taken the new settings.
                Deploy.WaitFor(() => (long)Deploy.Scalar(site, "select count(*) from sqlite_master where name='A1_MDrivenServerSynk'") == 1);
                WebForm.Sql(site, "update A0_ECO_KEY set NextKey=NextKey+100 where id=0");
                int key = NewCustomer(Api(site, "A0", user, "Secret-123"), "Copied", out _);
                Deploy.WaitFor(() => "Copied".Equals(Deploy.Scalar(site, "select Name from A1_Customer where ECO_ID=@p0", key)));
                string log = Path.Combine(site.AppData, "Logs", "AppCompleteGeneric.log.ERRORS.log");
                string errors = File.Exists(log) ? File.ReadAllText(log) : "";
                Assert.DoesNotContain("database is locked", errors);
                Assert.DoesNotContain("MDrivenServerSynk", errors);
            }
            finally
            {
                WebForm.Sql(site, "update Admin_ACApplication set ServerMode=0, MasterWhenSlaveURL=null where DatabaseIdentity in ('A0', 'A1')", wait: false);
            }
        }

        // J31: one client subscribes to an event, another triggers it and the first receives it;
        // a client's change goes to the other clients of RealtimeStateHub, not back to itself; an unknown hub is not found.
        [Fact]
        public void HubClientsReceiveWhatOthersSend()
        {
            using (var client = site.NewClient())
            {
                string Hub(string query) => WebForm.Text(WebForm.Get(client, "/signalr/hub?" + query));
                foreach (var hub in new[] { "RealtimeEventPushHub", "RealtimeStateHub" })
                    foreach (var id in new[] { "one", "two" })
                        Hub("op=connect&hub=" + hub + "&connectionId=" + id);
                Hub("op=invoke&hub=RealtimeEventPushHub&connectionId=one&method=SubscribeToEvent&arg=ev1&arg=c1");
                Hub("op=invoke&hub=RealtimeEventPushHub&connectionId=two&method=TriggerEvent&arg=ev1&arg=data&arg=false");
                Assert.Equal("[{\"hub\":\"RealtimeEventPushHub\",\"method\":\"ReceiveEvent\",\"args\":[\"ev1\",\"c1\",\"data\"]}]", Hub("op=poll&connectionId=one"));
                Assert.Equal("[]", Hub("op=poll&connectionId=two"));

                Hub("op=invoke&hub=RealtimeStateHub&connectionId=one&method=RealtimeChangeInClient&arg=Customer!7&arg=0&arg=1");
                Assert.Contains("\"method\":\"RealtimeStateUpdate\",\"args\":[\"Customer!7\",0,1]", Hub("op=poll&connectionId=two"));
                Assert.Equal("[]", Hub("op=poll&connectionId=one"));
                Assert.Equal(HttpStatusCode.NotFound, WebForm.Get(client, "/signalr/hub?op=connect&hub=NoSuchHub&connectionId=one").StatusCode);
            }
        }
    }
}
