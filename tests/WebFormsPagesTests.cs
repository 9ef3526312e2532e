using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace AppCompleteGeneric.Tests
{
    /// <summary>Pages of ASP.NET WebForms as a browser uses them: GET, then post the form back.</summary>
    static class WebForm
    {
        public static HttpResponseMessage Get(HttpClient client, string url)
        {
            return client.GetAsync(url).Result;
        }

        /// <summary>
        /// Opens the page and posts its form back with its hidden fields, the fields given (by the
        /// control's own ID, e.g. "UserName") and the button pressed.
        /// </summary>
        public static HttpResponseMessage Press(HttpClient client, string url, string button, params string[] idValues)
        {
            var page = Get(client, url);
            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            string html = Text(page);
            string action = WebUtility.HtmlDecode(Regex.Match(html, "<form [^>]*action=\"([^\"]*)\"").Groups[1].Value);
            return PostBack(client, new Uri(page.RequestMessage.RequestUri, action).ToString(), html, button, null, idValues);
        }

        /// <summary>
        /// Posts the form of a page already shown, as a browser does after the user's clicks: its
        /// hidden fields, the fields given (by the end of their name), the button pressed (an image
        /// button at a point; "" for none) and, when given, a file (as multipart).
        /// </summary>
        public static HttpResponseMessage PostBack(HttpClient client, string url, string html, string button, byte[] file, params string[] idValues)
        {
            var names = Regex.Matches(html, "name=\"([^\"]+)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            string Full(string id) => names.First(n => n == id || n.EndsWith("$" + id));
            var fields = new Dictionary<string, string>();
            foreach (Match input in Regex.Matches(html, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
                fields[input.Groups[1].Value] = WebUtility.HtmlDecode(input.Groups[2].Value);
            if (button.EndsWith("$Select") || button.EndsWith("$Edit"))
                fields[Full(button) + ".x"] = fields[Full(button) + ".y"] = "1";
            else if (button != "")
                fields[Full(button)] = "x";
            for (int i = 0; i < idValues.Length; i += 2)
                fields[Full(idValues[i])] = idValues[i + 1];
            if (file == null)
                return client.PostAsync(url, new FormUrlEncodedContent(fields)).Result;
            var form = new MultipartFormDataContent();
            foreach (var field in fields)
                form.Add(new StringContent(field.Value), field.Key);
            form.Add(new ByteArrayContent(file), names.First(n => n.EndsWith("fileUploadX") || n.EndsWith("FileUpload1")), "data.txt");
            return client.PostAsync(url, form).Result;
        }

        public static string Text(HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>Where a redirect answer points (path and query), or null for another answer.</summary>
        public static string Target(HttpResponseMessage response)
        {
            var location = response.StatusCode == HttpStatusCode.Found ? response.Headers.Location : null;
            return location == null ? null : location.IsAbsoluteUri ? location.PathAndQuery : location.OriginalString;
        }

        /// <summary>
        /// The rescue page as a new user meets it: it creates and evolves the admin database when
        /// there is none and writes the HTTP-only and Forms configuration.
        /// </summary>
        public static void SetUp(HttpClient client)
        {
            Assert.Contains("Evolve success", Text(Get(client, "/AccessFromServer.aspx?info=nodatabase")));
            Assert.Equal(HttpStatusCode.OK, Get(client, "/AccessFromServer.aspx?info=missingconfig").StatusCode);
            if (!_registered)
            {
                // The first registration also saves GlobalSettings (Register.aspx's check makes it),
                // which the tests edit.
                string name = "wfsetup" + Guid.NewGuid().ToString("N").Substring(0, 8);
                Assert.Equal("/", Target(Press(client, "/Account/Register.aspx", "StepNextButtonButton",
                    "UserName", name, "Password", "Secret-123", "ConfirmPassword", "Secret-123", "Email", name + "@example.com")));
                _registered = true;
            }
        }

        static bool _registered;

        /// <summary>
        /// Runs SQL on the site's admin database (the admin screens that edit these rows are other
        /// jobs), with values as @p0, @p1..., and gives the number of rows changed; with wait, until
        /// the server has saved rows for the command to change.
        /// </summary>
        public static int Sql(SiteFixture site, string sql, bool wait = true, params object[] values)
        {
            for (int i = 0; i < 60; i++)
            {
                try
                {
                    using (var connection = Open(site))
                    {
                        int changed = Command(connection, sql, values).ExecuteNonQuery();
                        if (changed > 0 || !wait)
                            return changed;
                    }
                }
                catch (DbException) { }
                Thread.Sleep(500);
            }
            throw new InvalidOperationException("nothing changed by " + sql);
        }

        public static DbCommand Command(DbConnection connection, string sql, object[] values)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = "@p" + i;
                parameter.Value = values[i];
                command.Parameters.Add(parameter);
            }
            return command;
        }

        /// <summary>An open connection to the site's embedded database (all slots' tables are there).</summary>
        public static DbConnection Open(SiteFixture site)
        {
            var type = Type.GetType("Mono.Data.Sqlite.SqliteConnection, Mono.Data.Sqlite, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756", true);
            var connection = (DbConnection)Activator.CreateInstance(type, "Data Source=" + Path.Combine(site.AppData, "DatabaseCompact.sdf"));
            connection.Open();
            return connection;
        }
    }

    [Collection("site")]
    public class WebFormsPagesTests
    {
        readonly SiteFixture site;

        public WebFormsPagesTests(SiteFixture site)
        {
            this.site = site;
            using (var client = site.NewClient())
                WebForm.SetUp(client);
        }

        string AppData(string file) => File.ReadAllText(Path.Combine(site.AppData, file));

        // J2: the rescue page's buttons create (once) and evolve the admin database and switch the
        // authentication config; the master page then shows its admin pages.
        [Fact]
        public void AccessFromServerCreatesTheDatabaseAndSwitchesAuthentication()
        {
            using (var client = site.NewClient())
            {
                string created = WebForm.Text(WebForm.Press(client, "/AccessFromServer.aspx", "ButtonCreateDB"));
                Assert.Contains("You already have", created);
                Assert.Contains("Evolve success", created);
                Assert.Contains("Evolve success", WebForm.Text(WebForm.Press(client, "/AccessFromServer.aspx", "ButtonEvolveAdminDB")));

                WebForm.Press(client, "/AccessFromServer.aspx", "ButtonWindows");
                Assert.Equal(AppData("WebServices_SecurityWEBUIWindows.config"), AppData("WebServices_SecurityWEBUIActual.Config"));
                Assert.Equal(AppData("WebServices_SecurityWCFWindows.config"), AppData("WebServices_SecurityWCFActual.Config"));
                WebForm.Press(client, "/AccessFromServer.aspx", "ButtonForms");
                Assert.Equal(AppData("WebServices_SecurityWEBUIForms.config"), AppData("WebServices_SecurityWEBUIActual.Config"));
                Assert.Equal(AppData("WebServices_SecurityWCFForms.config"), AppData("WebServices_SecurityWCFActual.Config"));

                File.Delete(Path.Combine(site.AppData, "WebServices_SecurityWCFActual.Config"));
                Assert.Equal("/AccessFromServer.aspx?info=missingFormsWindowsChoice", WebForm.Target(WebForm.Get(client, "/admin/admin.aspx")));
                WebForm.Get(client, "/AccessFromServer.aspx?info=missingFormsWindowsChoice");
                Assert.Equal(HttpStatusCode.OK, WebForm.Get(client, "/admin/admin.aspx").StatusCode);
            }
        }

        // J14: the keep-alive page answers with nothing done, the logs placeholder with the application's title.
        [Fact]
        public void KeepAliveAnswersAndLogsPlaceholderShowsTheTitle()
        {
            using (var client = site.NewClient())
            {
                Assert.Contains("<div>ok</div>", WebForm.Text(WebForm.Get(client, "/admin/PingKeepAlive.aspx")));
                Assert.Matches("<title>\\s*(.+ - )?AppCompleteGeneric\\s*</title>", WebForm.Text(WebForm.Get(client, "/logs/LogsPlaceholder.aspx")));
            }
        }

        // J2: Site.Master shows GlobalSettings' server name and header colour.
        [Fact]
        public void SiteMasterShowsTheServerNameAndHeaderColour()
        {
            WebForm.Sql(site, "update Admin_GlobalSettings set NameOfServer = 'Node7', ColorOfHeader = @p0", true, unchecked((int)0xFF336699));
            try
            {
                using (var client = site.NewClient())
                {
                    string page = WebForm.Text(WebForm.Get(client, "/admin/infoAndErrors.aspx"));
                    Assert.Contains(">Node7</span>", page);
                    Assert.Contains("border-color:#336699", page);
                }
            }
            finally
            {
                WebForm.Sql(site, "update Admin_GlobalSettings set NameOfServer = NULL, ColorOfHeader = NULL");
            }
        }

        // J2: with AdminRequireIdentification the master page shows a user without the admin roles
        // its no-access panel instead of the page, but still shows the Account pages.
        [Fact]
        public void SiteMasterKeepsAdminPagesFromUsersWithoutAdminRole()
        {
            WebForm.Sql(site, "update Admin_GlobalSettings set AdminRequireIdentification = 1");
            try
            {
                using (var client = site.NewClient())
                {
                    string admin = WebForm.Text(WebForm.Get(client, "/admin/admin.aspx"));
                    Assert.Contains("You are not allowed to use the admin pages", admin);
                    Assert.DoesNotContain("This build is of version", admin);
                    Assert.DoesNotContain("You are not allowed", WebForm.Text(WebForm.Get(client, "/Account/Login.aspx")));
                }
            }
            finally
            {
                WebForm.Sql(site, "update Admin_GlobalSettings set AdminRequireIdentification = NULL");
            }
        }

        // J2: a second GlobalSettings (the newer one) is deleted by the rescue page's fix button.
        [Fact]
        public void AutoFixSingletonKeepsTheOldestGlobalSettings()
        {
            using (var client = site.NewClient())
                WebForm.Get(client, "/admin/infoAndErrors.aspx");
            WebForm.Sql(site, "insert into Admin_GlobalSettings (ECO_ID, Guid, Createtime, Changetime, KeepLogForDays, TwoFactorForModelUpload) " +
                "select 1000000, 'b0000000-0000-0000-0000-000000000000', '2999-01-01T00:00:00.0000000+00:00', Changetime, 30, 0 from Admin_GlobalSettings; " +
                "update Admin_ECO_KEY set NextKey = 1000001 where NextKey <= 1000000");
            using (var client = site.NewClient())
            {
                var answer = WebForm.Press(client, "/AccessFromServer.aspx?info=exception&message=two%20GlobalSettings", "ButtonAutoFixSingleton");
                Assert.Contains("Cleaned up Singleton instance", WebForm.Text(answer));
            }
            Assert.Equal(0, WebForm.Sql(site, "delete from Admin_GlobalSettings where ECO_ID = 1000000", wait: false));
        }

        // J4: Register.aspx signs the new user in; ChangePassword.aspx refuses a wrong current
        // password and changes it with the right one; Login.aspx then takes only the new password.
        [Fact]
        public void RegisterChangePasswordAndLogIn()
        {
            string name = "wf" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (var client = site.NewClient())
            {
                var registered = WebForm.Press(client, "/Account/Register.aspx", "StepNextButtonButton",
                    "UserName", name, "Password", "Secret-123", "ConfirmPassword", "Secret-123", "Email", name + "@example.com");
                Assert.Equal("/", WebForm.Target(registered));

                var wrong = WebForm.Press(client, "/Account/ChangePassword.aspx", "ChangePasswordPushButton",
                    "CurrentPassword", "Secret-124", "NewPassword", "Newer-456", "ConfirmNewPassword", "Newer-456");
                Assert.Contains("Password incorrect or New Password invalid", WebForm.Text(wrong));
                var changed = WebForm.Press(client, "/Account/ChangePassword.aspx", "ChangePasswordPushButton",
                    "CurrentPassword", "Secret-123", "NewPassword", "Newer-456", "ConfirmNewPassword", "Newer-456");
                Assert.Contains("Your password has been changed", WebForm.Text(changed));
            }
            using (var client = site.NewClient())
            {
                var old = WebForm.Press(client, "/Account/Login.aspx", "LoginButton", "UserName", name, "Password", "Secret-123");
                Assert.Contains("Your login attempt was not successful", WebForm.Text(old));
                var login = WebForm.Press(client, "/Account/Login.aspx", "LoginButton", "UserName", name, "Password", "Newer-456");
                Assert.Equal("/", WebForm.Target(login));
            }
        }

        // J4: while GlobalSettings.TurnOffRegistration is set, Register.aspx creates no user.
        [Fact]
        public void RegisterIsRefusedWhileRegistrationIsTurnedOff()
        {
            string name = "off" + Guid.NewGuid().ToString("N").Substring(0, 8);
            WebForm.Sql(site, "update Admin_GlobalSettings set TurnOffRegistration = 1");
            try
            {
                using (var client = site.NewClient())
                {
                    var answer = WebForm.Press(client, "/Account/Register.aspx", "StepNextButtonButton",
                        "UserName", name, "Password", "Secret-123", "ConfirmPassword", "Secret-123", "Email", name + "@example.com");
                    Assert.Contains("Your account was not created", WebForm.Text(answer));
                }
            }
            finally
            {
                WebForm.Sql(site, "update Admin_GlobalSettings set TurnOffRegistration = NULL");
            }
            using (var client = site.NewClient())
            {
                var login = WebForm.Press(client, "/Account/Login.aspx", "LoginButton", "UserName", name, "Password", "Secret-123");
                Assert.Contains("Your login attempt was not successful", WebForm.Text(login));
            }
        }

        // J9: the status text, and the maintenance buttons' answers (creating a second DB file is refused).
        [Fact]
        public void InfoAndErrorsShowsStatusAndItsButtonsWork()
        {
            using (var client = site.NewClient())
            {
                string page = WebForm.Text(WebForm.Get(client, "/admin/infoAndErrors.aspx"));
                Assert.Contains("<span id=\"ctl00_ContentPlaceHolder1_serverUrl\">" + site.BaseUrl.TrimEnd('/') + "</span>", page);
                Assert.Contains("Latest Overall Watch loop started", page);

                string Press(string button) => WebForm.Text(WebForm.Press(client, "/admin/infoAndErrors.aspx", button));
                Assert.Contains("Success of open Data Source=", Press("ButtonCheckDB"));
                Assert.Contains("Success of open AppCompleteAdminEcoSpace.Borrow", Press("ButtonGetEcoSpace"));
                Assert.Contains("Evolve success", Press("ButtonEvolveAdminDB"));
                Assert.Contains("DIAG END", Press("ButtonDiagnos"));
                Assert.Contains("backup this up and remove it", Press("ButtonCreateNewDBFile"));
            }
        }

        // J10: admin.aspx shows its version text; its SSL button makes the master page send plain
        // http to the rescue page, whose HTTP-only button brings the pages back.
        [Fact]
        public void AdminPageShowsVersionAndSwitchesSsl()
        {
            using (var client = site.NewClient())
            {
                string page = WebForm.Text(WebForm.Get(client, "/admin/admin.aspx"));
                Assert.Contains("This build is of version 7.2.0.16257", page);
                try
                {
                    WebForm.Press(client, "/admin/admin.aspx", "ButtonUseSLLSetting");
                    Assert.Equal(AppData("Webservices_WithSSl.config"), AppData("WebServices_ActualWFC.Config"));
                    Assert.Equal("/AccessFromServer.aspx?info=notsecure", WebForm.Target(WebForm.Get(client, "/admin/admin.aspx")));
                }
                finally
                {
                    WebForm.Press(client, "/AccessFromServer.aspx", "ButtonUseHttpOnlySetting");
                }
                WebForm.Press(client, "/admin/admin.aspx", "ButtonNoSSLSettin");
                Assert.Equal(AppData("Webservices_NoSSl.config"), AppData("WebServices_ActualWFC.Config"));
            }
        }
    }
}
