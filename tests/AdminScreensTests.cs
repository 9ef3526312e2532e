/*
 * Drives the admin web forms and the Home pages of the shared site with scraped HTML and
 * postbacks. It checks that settings saved on the admin forms show up as table cells, that Start
 * and Stop change the state, and that roles can be given and taken away. It also checks that a
 * lookalike user name gets no admin screen when identification is required, and that the
 * OR-mapping text can be read and written back. Field, Row, Roles and Mapping pull values out of
 * the returned HTML with regular expressions.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

namespace AppCompleteGeneric.Tests
{
    /// <summary>The admin screens over the admin model's view models (J6, J7, J8).</summary>
    [Collection("site")]
    public class AdminScreensTests
    {
        readonly SiteFixture site;

        public AdminScreensTests(SiteFixture site)
        {
            this.site = site;
            // xUnit builds a new instance for every test, so this setup runs before each test of
            // the class.
            using (var client = site.NewClient())
                WebForm.SetUp(client);
        }

        /// <summary>The value shown in the input whose name ends with the id.</summary>
        static string Field(string html, string id)
        {
            // ASP.NET joins the ids of naming containers with "$", so the name must end in "$"
            // plus the id. For example, name="ctl00$Main$TextBox.AdminViewModel.State" matches the
            // id "TextBox.AdminViewModel.State". When nothing matches, both matches are empty and
            // Field returns "".
            string input = Regex.Match(html, "<input [^>]*name=\"[^\"]*\\$" + Regex.Escape(id) + "\"[^>]*>").Value;
            return WebUtility.HtmlDecode(Regex.Match(input, "value=\"([^\"]*)\"").Groups[1].Value);
        }

        // J6: the Home screens show the admin database's rows through the view "GenericView".
        [Fact]
        public void HomeScreensShowTheAdminModel()
        {
            using (var client = site.NewClient())
            {
                WebForm.Get(client, "/admin/AdminApp.aspx"); // the admin pages make the app slots
                string user = Mvc.Register(client, "Secret-123");
                using (var uploader = Deploy.BasicClient(site, user, "Secret-123"))
                    Deploy.Model(uploader, "A0", Deploy.ModelFile("<Model name='J6'><Class name='Thing'><Attribute name='Name' type='String' /></Class></Model>"));
                const string jobs = "/admin/AdminAppPeriodicActions.aspx", ms = "/admin/AdminAppMasterAndSlav.aspx";
                WebForm.PostBack(client, jobs, WebForm.Text(WebForm.Get(client, jobs)), "ButtonSubmit", null, "TextBox.AdminViewModelPeriodicActions.EmailFromPresentation", "J6 sender");
                string html = WebForm.Text(WebForm.Get(client, ms));
                // The value of the A0 option is not known in advance, so it is scraped from the
                // option whose text is A0.
                WebForm.PostBack(client, ms, html, "ButtonSubmit", null, "DropDownList.AdminViewModelMasterAndSlave.PickedApp", Regex.Match(html, "value=\"([^\"]*)\">A0<").Groups[1].Value, "TextBox.AdminViewModelMasterAndSlave.MasterWhenSlaveUser", "j6slave");
                // Each Home page is fetched once into a dictionary keyed by its name, and every
                // one must answer 200.
                var pages = new[] { "ModelInfo", "PeriodicActions", "MasterSlave", "Cacheinvalidation", "Users", "Admin" }
                    .ToDictionary(p => p, p => WebForm.Get(client, "/Home/" + p));
                Assert.All(pages.Values, p => Assert.Equal(HttpStatusCode.OK, p.StatusCode));
                string apps = WebForm.Text(pages["ModelInfo"]);
                foreach (string slot in new[] { "A0", "A1", "A2" })
                    Assert.Matches("<td>" + slot + "</td><td>[^<]*</td><td>(Started|Stopped)</td>", apps);
                Assert.Matches("<td>\\d+</td><td>DatabaseUpdated</td><td>" + Regex.Escape(user) + "</td>", apps);
                Assert.Contains("<td>J6 sender</td>", WebForm.Text(pages["PeriodicActions"]));
                Assert.Contains("<td>j6slave</td>", WebForm.Text(pages["MasterSlave"]));
                Assert.Contains("<td>" + user + "</td>", WebForm.Text(pages["Users"]));
                Assert.Contains("<td>SuperAdmin</td>", WebForm.Text(pages["Users"]));
                Assert.Contains("KeepLogForDays", WebForm.Text(pages["Admin"]));
            }
        }

        // J7: AdminApp saves an edited field and its Start / Stop change the state; on
        // UsersAndRolesAdmin a role given to the picked user shows on Home/Users until taken away.
        // J6: with AdminRequireIdentification a user whose name reads as a LIKE pattern of a
        // SuperAdmin's name gets no admin screen.
        [Fact]
        public void AdminPagesSaveEditsRunActionsAndGiveRoles()
        {
            using (var client = site.NewClient())
            {
                const string app = "/admin/AdminApp.aspx";
                // Each edit loads a fresh page first, so the postback carries current view state.
                string Edit(string message) => WebForm.Text(WebForm.PostBack(client, app, WebForm.Text(WebForm.Get(client, app)), "ButtonSubmit", null, "TextBox.AdminViewModel.ScheduledClosingMessage", message));
                Edit("Closed at noon");
                string page = WebForm.Text(WebForm.Get(client, app));
                // The message is cleared before the assertion, so a failing assertion still leaves
                // the setting empty for other tests.
                Edit("");
                Assert.Equal("Closed at noon", Field(page, "TextBox.AdminViewModel.ScheduledClosingMessage"));
                // The Stop postback reuses the page read after the save.
                page = WebForm.Text(WebForm.PostBack(client, app, page, "Button.AdminViewModel.Stop", null));
                Assert.Equal("Stopped", Field(page, "TextBox.AdminViewModel.State"));
                page = WebForm.Text(WebForm.PostBack(client, app, WebForm.Text(WebForm.Get(client, app)), "Button.AdminViewModel.Start", null));
                Assert.Equal("Started", Field(page, "TextBox.AdminViewModel.State"));

                string user = Mvc.Register(client, "Secret-123");
                const string roles = "/admin/UsersAndRolesAdmin.aspx";
                // Returns the name of the Select button in the grid row that shows the name. The
                // negative lookahead stops the match at the row's closing tag, so a button from an
                // earlier row cannot pair with this name. Returns "" when no row matches.
                string Row(string html, string grid, string name) => Regex.Match(html, "name=\"[^\"]*(Grid\\.UserAndRolesAdmin\\." + grid + "\\$ctl\\d+\\$Select)\"((?!</tr>).)*>" + Regex.Escape(name) + "<", RegexOptions.Singleline).Groups[1].Value;
                string GiveOrTake(string action, string role = "AppUser")
                {
                    string html = WebForm.Text(WebForm.Get(client, roles));
                    // The order matters: the user is picked first, then the role, then the action
                    // is pressed. Each postback uses the HTML the one before it returned.
                    html = WebForm.Text(WebForm.PostBack(client, roles, html, Row(html, "Users", user), null));
                    html = WebForm.Text(WebForm.PostBack(client, roles, html, Row(html, "AllRoles", role), null));
                    return WebForm.Text(WebForm.PostBack(client, roles, html, "Button.UserAndRolesAdmin." + action, null));
                }
                // Takes the Home/Users text from this user's cell up to the next closing table
                // tag, which holds the roles shown for that user.
                string Roles() => Regex.Match(WebForm.Text(WebForm.Get(client, "/Home/Users")), "<td>" + Regex.Escape(user) + "</td>.*?</table>", RegexOptions.Singleline).Value;
                GiveOrTake("GiveRole");
                Assert.Contains("<td>AppUser</td>", Roles());
                GiveOrTake("TakeRole");
                Assert.DoesNotContain("<td>AppUser</td>", Roles());

                // The user becomes a SuperAdmin, so the lookalike name below resembles a
                // SuperAdmin's name.
                GiveOrTake("GiveRole", "SuperAdmin");
                using (var alike = site.NewClient())
                {
                    // Replacing the first character with "_" makes a name that SQL LIKE would
                    // match against the SuperAdmin's name, since "_" stands for any one character
                    // there.
                    Assert.Equal("/", WebForm.Target(Mvc.Post(alike, "/Account/Register", "Email", "_" + user.Substring(1), "Password", "Secret-123", "ConfirmPassword", "Secret-123")));
                    // The setting is switched on in the database directly and set back to NULL in
                    // finally, so other tests on the shared site run without it.
                    WebForm.Sql(site, "update Admin_GlobalSettings set AdminRequireIdentification = 1");
                    try
                    {
                        Assert.Equal(HttpStatusCode.OK, WebForm.Get(client, "/Home/ModelInfo").StatusCode);
                        Assert.Equal("/Account/LoginMissingRole", WebForm.Target(WebForm.Get(alike, "/Home/ModelInfo")));
                    }
                    finally
                    {
                        WebForm.Sql(site, "update Admin_GlobalSettings set AdminRequireIdentification = NULL");
                    }
                }
            }
        }

        // J8: Get shows the stored OR-mapping; the text edited before Write is the one stored.
        [Fact]
        public void EvolveDebugPageWritesTheEditedMapping()
        {
            const string url = "/admin/EvolveDebugPage.aspx";
            using (var client = site.NewClient())
            {
                // Loads a fresh page and presses GetFromCurrent, which fills the textarea with the
                // stored mapping.
                string Get() => WebForm.Text(WebForm.PostBack(client, url, WebForm.Text(WebForm.Get(client, url)), "Button.EvolveDebugPage.GetFromCurrent", null));
                // Reads the first textarea, decodes its HTML entities and trims it, so the text
                // compares with what was posted.
                string Mapping(string html) => WebUtility.HtmlDecode(Regex.Match(html, "<textarea [^>]*>(.*?)</textarea>", RegexOptions.Singleline).Groups[1].Value).Trim();
                string got = Get();
                Assert.Contains("Get ok", got);
                string mapping = Mapping(got);
                Assert.StartsWith("<Mapping>", mapping);
                try
                {
                    string written = WebForm.Text(WebForm.PostBack(client, url, got, "Button.EvolveDebugPage.UpdateCurrentWithGiven", null,
                        "TextBox.EvolveDebugPage.DBScript", mapping.Replace("</Mapping>", "<!--J8--></Mapping>")));
                    Assert.Contains("Insert ok", written);
                    Assert.EndsWith("<!--J8--></Mapping>", Mapping(Get()));
                }
                finally
                {
                    // Writes the original mapping back through the first page read, even when an
                    // assertion failed.
                    WebForm.PostBack(client, url, got, "Button.EvolveDebugPage.UpdateCurrentWithGiven", null, "TextBox.EvolveDebugPage.DBScript", mapping);
                }
            }
        }
    }
}
