/*
 * Runs on a site fixture that restarts, and checks that a copy of the admin database taken by
 * SnapshotAdminDB and handed out by ExtractAdminDBCopy undoes later registrations once
 * InjectAdminDB loads it. A later password change survives the injection. SignIn reduces a
 * Basic-authenticated CurrentStatus call on slot A0 to its status code, so the test can assert
 * accepted and refused credentials and poll for them.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

namespace AppCompleteGeneric.Tests
{
    /// <summary>J33 on a site of its own: snapshot and restore restart the application.</summary>
    public class AdminDatabaseBackupTests : IClassFixture<RestartingSiteFixture>
    {
        readonly SiteFixture site;

        public AdminDatabaseBackupTests(RestartingSiteFixture site)
        {
            this.site = site;
        }

        HttpStatusCode SignIn(string user, string password)
        {
            using (var client = Deploy.BasicClient(site, user, password))
                return Deploy.Call(client, "CurrentStatus", null, null, "?appSlot=A0").StatusCode;
        }

        // J33: SnapshotAdminDB copies the admin database at the restart, ExtractAdminDBCopy hands
        // the copy out; InjectAdminDB of it brings that state back after the restart (a user
        // registered since is gone) while user "a" keeps the password it has now.
        [Fact]
        public void InjectedCopyOfTheAdminDatabaseReplacesItAfterTheRestart()
        {
            string admin, late;
            using (var browser = site.NewClient())
            {
                Mvc.SetUp(browser);
                admin = Mvc.Register(browser, "Secret-123");
            }
            using (var a = site.NewClient())
                Assert.Equal("/", WebForm.Target(Mvc.Post(a, "/Account/Register", "Email", "a", "Password", "Old-123", "ConfirmPassword", "Old-123")));
            using (var client = Deploy.BasicClient(site, admin, "Secret-123"))
            {
                Deploy.Call(client, "SnapshotAdminDB", null, null);
                string copy = null;
                // The copy is ready only after the restart, so ExtractAdminDBCopy is polled until
                // the DownloadedDB element holds text; the assignment inside the lambda keeps the
                // last match for later use.
                Deploy.WaitFor(() => (copy = Regex.Match(WebForm.Text(Deploy.Call(client, "ExtractAdminDBCopy", "ExtractAdminDBCopyArgs", "")), "<DownloadedDB>([^<]+)").Groups[1].Value) != "");
                // The first 15 bytes of the decoded copy must read as the SQLite file header, so a
                // real database file came back rather than a message.
                Assert.Equal("SQLite format 3", System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(copy), 0, 15));

                // Registered after the snapshot, this user must be gone once the copy is injected.
                using (var browser = site.NewClient())
                    late = Mvc.Register(browser, "Secret-123");
                using (var a = site.NewClient())
                {
                    // The password changes after the snapshot, and the final assertions expect the
                    // new one to hold even after the old database is injected.
                    WebForm.Press(a, "/Account/Login.aspx", "LoginButton", "UserName", "a", "Password", "Old-123");
                    Assert.Contains("Your password has been changed", WebForm.Text(WebForm.Press(a, "/Account/ChangePassword.aspx", "ChangePasswordPushButton",
                        "CurrentPassword", "Old-123", "NewPassword", "New-456", "ConfirmNewPassword", "New-456")));
                }

                Deploy.Call(client, "InjectAdminDB", "InjectAdminDBArgs", "<Newdb>" + copy + "</Newdb>");
                // Injection restarts the application, so the test waits until the late user is
                // refused instead of checking at once.
                Deploy.WaitFor(() => SignIn(late, "Secret-123") == HttpStatusCode.Unauthorized);
            }
            Assert.Equal(HttpStatusCode.OK, SignIn(admin, "Secret-123"));
            Assert.Equal(HttpStatusCode.OK, SignIn("a", "New-456"));
            Assert.Equal(HttpStatusCode.Unauthorized, SignIn("a", "Old-123"));
            // The site's AppData folder must also hold a file named DatabaseCompact_Moved.sdf
            // after the injection.
            Assert.True(File.Exists(Path.Combine(site.AppData, "DatabaseCompact_Moved.sdf")));
        }
    }
}
