using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace AppCompleteGeneric.Tests
{
    /// <summary>The log, work timing, memory and diagnostics screens (J11, J12, J13, J35) of a signed-in user.</summary>
    [Collection("site")]
    public class LogsAndWorkTests
    {
        readonly SiteFixture site;
        readonly HttpClient client;

        public LogsAndWorkTests(SiteFixture site)
        {
            this.site = site;
            client = site.NewClient();
            Mvc.SetUp(client);
            Mvc.Register(client, "Secret-123");
        }

        string Log(string filter, bool exceptions = false, string button = "")
        {
            var answer = Mvc.Post(client, "/Home/Log", "Exceptions", exceptions ? "true" : "false", "RowsFromBottom", "40", "FilterOnSSVM", filter, "submitButton", button);
            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            string page = WebForm.Text(answer);
            return page.Substring(page.IndexOf("<div id=\"logtext\">"));
        }

        // J11: a mark shows at once, newest first, also in Exceptions mode (the ERRORS file); the
        // job filter shows the lines holding the job's name as the third part of their message
        // (the form a job's run writes) and the marks; RunNow without a job chosen does nothing.
        // (The run itself needs a deployed model.)
        [Fact]
        public void LogShowsMarksExceptionsAndTheLinesOfOneJob()
        {
            Assert.Contains("INFO  MARK:MARK:MARK:", Log("", button: "DoMarker").Split('\n')[0]);
            Assert.Contains("ERROR EXCEPTION: MARK:MARK:", Log("", true, "DoMarker"));
            Assert.DoesNotContain("INFO ", Log("", true));

            string time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss,fff");
            File.AppendAllText(Path.Combine(site.AppData, "Logs", "AppCompleteGeneric.log"),
                time + " [9] INFO  JOB:A0:JobOne:Execute: one\n" + time + " [9] INFO  JOB:A0:JobTwo:Execute: <i>two</i>\n");
            string jobOne = Log("JobOne");
            Assert.Contains("JOB:A0:JobOne:Execute: one", jobOne);
            Assert.Contains("MARK:MARK:", jobOne);
            Assert.DoesNotContain("JobTwo", jobOne);
            Assert.Contains("JobTwo", Log(""));
            Assert.Contains("JobTwo", Log("", button: "RunNow"));

            // RunNow on a job (one made in the admin database) saves its request for the watch loop.
            WebForm.Sql(site, "insert into Admin_ServerSideViewModel (ECO_ID, Guid, Createtime, Changetime, Name, Interval, MaxAnswers, Blocking) " +
                "select 2000000, 'c0000000-0000-0000-0000-000000000000', Createtime, Changetime, 'JobOne', 60, 10, 1 from Admin_GlobalSettings; " +
                "update Admin_ECO_KEY set NextKey = 2000001 where NextKey <= 2000000");
            Assert.Contains("<option value=\"JobOne\">", WebForm.Text(WebForm.Get(client, "/Home/Log")));
            Log("JobOne", button: "RunNow");
            Assert.Equal(1, WebForm.Sql(site, "update Admin_ServerSideViewModel set Interval = 61 where ECO_ID = 2000000 and RunASAPRequested = 1", wait: false));
            Assert.DoesNotContain("JobTwo", WebForm.Text(WebForm.Get(client, "/Home/LogLink?item=x%C2%A4JobOne")).Split(new[] { "logtext" }, 0)[1]);
            // admin/log.aspx lists the log files; a file's link shows its text as text.
            string logPage = WebForm.Text(WebForm.Get(client, "/admin/log.aspx"));
            Assert.Contains("AppCompleteGeneric.log.ERRORS.log</a>", logPage);
            string link = Regex.Match(logPage, "__doPostBack\\(&#39;([^&]+)&#39;,&#39;&#39;\\)\"[^>]*>[^<]*AppCompleteGeneric\\.log<").Groups[1].Value;
            Assert.Contains("JobTwo:Execute: &lt;i&gt;two&lt;/i&gt;", WebForm.Text(WebForm.PostBack(client, "/admin/log.aspx", logPage, "", null, "__EVENTTARGET", link)));
        }

        // J12: one chart a timing name, narrowed by the filter; the admin page's table takes its
        // images from GetWorkImage.ashx.
        [Fact]
        public void WorkInfoShowsOneChartATimingNameAndTheFilterNarrowsThem()
        {
            string all = WebForm.Text(WebForm.Get(client, "/Home/WorkInfo"));
            Assert.Contains("<img src=\"/Work/GetWorkImg/Watch_MainTimerTick\"", all);
            string narrowed = WebForm.Text(WebForm.Get(client, "/Home/WorkInfo?Filter=MainTimer"));
            Assert.Contains("/Work/GetWorkImg/Watch_MainTimerTick", narrowed);
            Assert.Equal(1, narrowed.Split(new[] { "<img " }, 0).Length - 1);
            var chart = WebForm.Get(client, "/Work/GetWorkImg/Watch_MainTimerTick");
            Assert.Equal("image/jpeg", chart.Content.Headers.ContentType.MediaType);
            Assert.True(chart.Content.ReadAsByteArrayAsync().Result.Length > 100);

            Assert.Contains("src=\"./GetWorkImage.ashx?id=Watch_MainTimerTick\"", WebForm.Text(WebForm.Get(client, "/admin/WorkInfo.aspx")));
            Assert.Equal("image/jpeg", WebForm.Get(client, "/admin/GetWorkImage.ashx?id=Watch_MainTimerTick").Content.Headers.ContentType.MediaType);
        }

        // J13: the figures show, and a switch set there is still set on the next visit.
        [Fact]
        public void MemoryInfoKeepsASwitchSet()
        {
            Assert.Contains("id=\"workingset\">", WebForm.Text(WebForm.Get(client, "/Home/MemoryInfo")));
            Mvc.Post(client, "/Home/MemoryInfo", "TrackDisposeLifecycle", "true", "TrackDisposeLifecycle", "false");
            Assert.Contains("checked=\"checked\" id=\"TrackDisposeLifecycle\"", WebForm.Text(WebForm.Get(client, "/Home/MemoryInfo")));
            Mvc.Post(client, "/Home/MemoryInfo", "TrackDisposeLifecycle", "false");
        }

        // J35: the watch keeps the diagnostics fresh and consolidates the transaction counts, whose
        // report to the portal (not reachable here) fails and is logged.
        [Fact]
        public void WatchUpdatesDiagnosticsAndReportsTheTransactionCount()
        {
            string log = "";
            for (int i = 0; i < 60 && !log.Contains("TransactionInfo No success"); i++)
            {
                Thread.Sleep(1000);
                using (var stream = new FileStream(Path.Combine(site.AppData, "Logs", "AppCompleteGeneric.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    log = new StreamReader(stream).ReadToEnd();
            }
            Assert.Contains("TransactionInfo No success", log);
            Assert.Matches("TransactionInfo https://[^ ]+ Fetch='[0-9]+'", log);
            string diagnostics = WebForm.Text(WebForm.Press(client, "/admin/infoAndErrors.aspx", "ButtonDiagnos"));
            var updated = DateTime.Parse(System.Text.RegularExpressions.Regex.Match(diagnostics, "DiagnoseInfo updated :([0-9:]+)").Groups[1].Value);
            Assert.True(Math.Abs((DateTime.Now - updated).TotalSeconds) < 30, "diagnostics of " + updated);
        }
    }
}
