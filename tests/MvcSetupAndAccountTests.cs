using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using Xunit;

namespace AppCompleteGeneric.Tests
{
    static class Mvc
    {
        public static HttpResponseMessage Post(HttpClient client, string url, params string[] nameValues)
        {
            var fields = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < nameValues.Length; i += 2)
                fields.Add(new KeyValuePair<string, string>(nameValues[i], nameValues[i + 1]));
            return client.PostAsync(url, new FormUrlEncodedContent(fields)).Result;
        }

        /// <summary>Browses / as a user would, opening Setup wherever the site sends them, until / no longer leads there.</summary>
        public static void SetUp(HttpClient client)
        {
            for (int round = 0; round < 5; round++)
            {
                string url = "/";
                string next;
                while ((next = WebForm.Target(WebForm.Get(client, url))) != null)
                    url = next;
                if (!url.StartsWith("/Setup", StringComparison.OrdinalIgnoreCase))
                    return;
            }
        }

        /// <summary>Registers a new user through Account/Register (the client is then signed in) and gives the name.</summary>
        public static string Register(HttpClient client, string password)
        {
            string name = "u" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.com";
            var answer = Post(client, "/Account/Register", "Email", name, "Password", password, "ConfirmPassword", password);
            Assert.Equal("/", WebForm.Target(answer));
            return name;
        }
    }

    /// <summary>J1 on a site of its own, so it starts from an App_Data without a database.</summary>
    public class MvcSetupTests : IClassFixture<SiteFixture>
    {
        readonly SiteFixture site;

        public MvcSetupTests(SiteFixture site)
        {
            this.site = site;
        }

        // J1: the sanity gate sends / to Setup, which creates and evolves the admin database,
        // then writes the missing config from the templates; after that / asks for a login.
        [Fact]
        public void BrowsingRootGoesThroughSetupUntilTheLoginIsAsked()
        {
            using (var client = site.NewClient())
            {
                Assert.Equal("/Account/Login?ReturnUrl=%2f", WebForm.Target(WebForm.Get(client, "/")));
                Assert.Equal("/Setup?op=nodatabase", WebForm.Target(WebForm.Get(client, "/Account/Login?ReturnUrl=%2f")));
                Assert.Contains("Evolve success", WebForm.Text(WebForm.Get(client, "/Setup?op=nodatabase")));
                Assert.True(File.Exists(Path.Combine(site.AppData, "DatabaseCompact.sdf")));

                Assert.Equal("/Setup?op=missingconfig", WebForm.Target(WebForm.Get(client, "/Account/Login?ReturnUrl=%2f")));
                Assert.Equal(HttpStatusCode.OK, WebForm.Get(client, "/Setup?op=missingconfig").StatusCode);
                Assert.Equal(File.ReadAllText(Path.Combine(site.AppData, "Webservices_NoSSl.config")),
                    File.ReadAllText(Path.Combine(site.AppData, "WebServices_ActualWFC.Config")));

                var login = WebForm.Get(client, "/Account/Login?ReturnUrl=%2f");
                Assert.Equal(HttpStatusCode.OK, login.StatusCode);
                Assert.Contains("action=\"/Account/Login\"", WebForm.Text(login));
            }
        }
    }

    [Collection("site")]
    public class MvcAccountTests
    {
        readonly SiteFixture site;

        public MvcAccountTests(SiteFixture site)
        {
            this.site = site;
            using (var client = site.NewClient())
                Mvc.SetUp(client);
        }

        // J3: a registered user is signed in, LogOff signs out, and Login with the password signs in again.
        [Fact]
        public void RegisterLogOffAndLogInAgain()
        {
            using (var client = site.NewClient())
            {
                string name = Mvc.Register(client, "Secret-123");
                Assert.Equal(HttpStatusCode.OK, WebForm.Get(client, "/").StatusCode);

                WebForm.Get(client, "/Account/LogOff");
                Assert.StartsWith("/Account/Login", WebForm.Target(WebForm.Get(client, "/")));

                Assert.Equal("/", WebForm.Target(Mvc.Post(client, "/Account/Login", "Email", name, "Password", "Secret-123")));
                Assert.Equal(HttpStatusCode.OK, WebForm.Get(client, "/").StatusCode);
            }
        }

        // J5: the landing page shows a signed-in user the server's URL.
        [Fact]
        public void HomeIndexShowsTheServerUrl()
        {
            using (var client = site.NewClient())
            {
                Mvc.Register(client, "Secret-123");
                Assert.Contains("<span id=\"serverurl\">" + site.BaseUrl.TrimEnd('/') + "</span>", WebForm.Text(WebForm.Get(client, "/")));
            }
        }

        [Fact]
        public void LoginWithAWrongPasswordIsRefused()
        {
            string name;
            using (var client = site.NewClient())
                name = Mvc.Register(client, "Secret-123");
            using (var client = site.NewClient())
            {
                var answer = Mvc.Post(client, "/Account/Login", "Email", name, "Password", "Secret-124");
                Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
                Assert.Contains("Invalid user name or password.", WebForm.Text(answer));
                Assert.StartsWith("/Account/Login", WebForm.Target(WebForm.Get(client, "/")));
            }
        }

        // GlobalSettings.TurnOffRegistration is set in the admin database (the admin screens that
        // edit it are other jobs); MDSBaseC reads it on each request.
        [Fact]
        public void RegisterIsRefusedWhileRegistrationIsTurnedOff()
        {
            SetTurnOffRegistration(true);
            try
            {
                using (var client = site.NewClient())
                {
                    string name = "off" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com";
                    var answer = Mvc.Post(client, "/Account/Register", "Email", name, "Password", "Secret-123", "ConfirmPassword", "Secret-123");
                    Assert.Contains("This Server does not allow registration", WebForm.Text(answer));
                    Assert.Equal(HttpStatusCode.OK, Mvc.Post(client, "/Account/Login", "Email", name, "Password", "Secret-123").StatusCode);
                }
            }
            finally
            {
                SetTurnOffRegistration(false);
            }
        }

        void SetTurnOffRegistration(bool off)
        {
            // The settings row is saved by the server's watch loop within seconds of the first use.
            WebForm.Sql(site, "update Admin_GlobalSettings set TurnOffRegistration = @p0", true, off ? (object)1 : DBNull.Value);
        }
    }
}
