/*
 * Covers model deployment on the app slots of the shared site, the server-side jobs the watch loop
 * runs, and a job run by hand. Models are built from XML templates filled with string.Format. Jobs
 * are sent as ServerSideJobDefinition XML through the Deploy helpers, and results are checked
 * through direct SQL, files on disk and answer text. A one-connection SMTP server on a background
 * thread captures the mail that the email job sends.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace AppCompleteGeneric.Tests
{
    /// <summary>Model deployment (J15), server-side jobs (J16) and a job run by hand (J19).</summary>
    [Collection("site")]
    public class DeploymentTests
    {
        readonly SiteFixture site;

        public DeploymentTests(SiteFixture site)
        {
            this.site = site;
        }

        /// <summary>
        /// {0} takes extra attribute elements; the second model of J15 adds a Note attribute there.
        /// </summary>
        const string ThingModel = "<Model name='T'><Class name='Thing'><Attribute name='Name' type='String' />{0}</Class></Model>";

        static string Json(HttpResponseMessage answer)
        {
            // Reads the body synchronously and strips the quotes around a JSON string answer.
            return answer.Content.ReadAsStringAsync().Result.Trim('"');
        }

        // J15: check, refuse a file that is no model, deploy, evolve keeping the rows, download.
        [Fact]
        public void SubmittedModelsCreateAndEvolveTheSlotDatabase()
        {
            string user;
            using (var client = Deploy.NewUploader(site, out user))
            {
                byte[] first = Deploy.ModelFile(string.Format(ThingModel, "")), second = Deploy.ModelFile(string.Format(ThingModel, "<Attribute name='Note' type='String' />"));
                // With no model yet in A2, a check-only submit warns that the database will be
                // recreated.
                Assert.Contains("If you upload Database will be Recreated", Deploy.Submit(client, "A2", first, onlyCheck: true));
                Assert.Contains("Model check failed", Deploy.Submit(client, "A2", Encoding.UTF8.GetBytes("no model")));
                Assert.Contains("No current version", Deploy.CurrentStatus(client, "A2"));

                Deploy.Model(client, "A2", first);
                Assert.Contains("uploader:" + user, Deploy.CurrentStatus(client, "A2"));
                // A row written straight into the table must outlive the evolution to the second
                // model.
                WebForm.Sql(site, "insert into A2_Thing (ECO_ID, Name) values (7001, 'kept')");
                Assert.Contains("alter table A2_Thing add [Note]", Deploy.Submit(client, "A2", second, onlyCheck: true));
                Deploy.Model(client, "A2", second);
                // The update counts one row only if the row was kept and the Note column now
                // exists.
                Assert.Equal(1, WebForm.Sql(site, "update A2_Thing set Note = 'n' where Name = 'kept'"));

                Assert.Equal(Convert.ToBase64String(second), Json(Deploy.Call(client, "DownloadCurrentModel", null, null, "?appSlot=A2")));
                // The model id is the checksum of the first model's type system, computed here
                // from the same file.
                string firstId = Eco.ModelLayer.ModelLayerEcoSpace.FromModelFile(first).CreateTypeSystemService().TypeSystem.CheckSum.ToString();
                Assert.Equal(Convert.ToBase64String(first), Json(Deploy.Call(client, "DownloadModelWithModelId", null, null, "?appSlot=A2&modelid=" + firstId)));
            }
        }

        /// <summary>
        /// {0} becomes the folder written into Save's path column. Birthday's action adds 1 to Age,
        /// and Save, Kpis and Mail end in the savefile1, kpi1 and email1 actions.
        /// </summary>
        const string JobModel = @"<Model name='Shop'>
  <Class name='Customer'><Attribute name='Name' type='String' /><Attribute name='Age' type='Integer' /><Attribute name='Vip' type='Boolean' /></Class>
  <ViewModel Name='Birthday' Class='Customer'><Column Name='Grow' Action='true' Expression='self.Age := self.Age + 1' EnableExpression='true' /></ViewModel>
  <ViewModel Name='Save' Class='Customer'><Column Name='filename' Expression=""self.Name + '.xml'"" /><Column Name='path' Expression=""'{0}'"" /><Column Name='Age' Expression='self.Age' /><Column Name='savefile1' Action='true' EnableExpression='true' /></ViewModel>
  <ViewModel Name='Kpis' Class='Customer'><Column Name='kpiAge' Expression='self.Age' /><Column Name='kpi1' Action='true' EnableExpression='true' /></ViewModel>
  <ViewModel Name='Mail' Class='Customer'><Column Name='to' Expression=""'bob@example.com'"" /><Column Name='subject' Expression=""'Hello ' + self.Name"" /><Column Name='email1' Action='true' EnableExpression='true' /></ViewModel>
</Model>";

        static string Job(string viewModel, string select)
        {
            // Each job runs every 2 with at most 10 objects per batch. The select OCL sits inside
            // XML, so callers write "->" as "-&gt;".
            return "<ServerSideJobDefinition><Interval>2</Interval><MaxItemsPerBatch>10</MaxItemsPerBatch><SelectOcl>" + select + "</SelectOcl><ViewModelName>" + viewModel + "</ViewModelName></ServerSideJobDefinition>";
        }

        // J16: the watch loop runs the slot's jobs: an action changes and saves objects, a savefile
        // job writes its file, a kpi job records values and an email job reaches the SMTP host.
        [Fact]
        public void TheWatchRunsTheSlotsServerSideJobs()
        {
            // The save folder sits two levels above AppData.
            string user, folder = Path.Combine(site.AppData, "..", "..", "saved");
            Directory.CreateDirectory(folder);
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint when
            // the slot's email host is set.
            var smtp = new TcpListener(System.Net.IPAddress.Loopback, 0);
            smtp.Start();
            string mail = null;
            // A background thread does not keep the test process alive if no mail arrives. mail is
            // set only when the server returns.
            var server = new Thread(() => mail = ReceiveOneMail(smtp)) { IsBackground = true };
            server.Start();
            using (var client = Deploy.NewUploader(site, out user))
            {
                var answer = Deploy.Call(client, "UpdateServerSideJobs", "UpdateServerSideJobsArgs", "<AppSlot>A1</AppSlot><Jobs>"
                    + Job("Birthday", "Customer.allinstances-&gt;select(c|c.Vip)") + Job("Save", "Customer.allinstances") + Job("Kpis", "Customer.allinstances") + Job("Mail", "Customer.allinstances") + "</Jobs>");
                Assert.Contains("Added serverSideViewModel Mail", answer.Content.ReadAsStringAsync().Result);
                WebForm.Sql(site, "update Admin_ACApplication set EmailHost = '127.0.0.1', EmailHostSSL = 0, EmailFrom = 'server@example.com', EmailHostPort = @p0 where DatabaseIdentity = 'A1'", true, ((System.Net.IPEndPoint)smtp.LocalEndpoint).Port);
                Deploy.Model(client, "A1", Deploy.ModelFile(string.Format(JobModel, folder)));
                // Vip is 1, so Birthday's select picks Ann, and Age starting at 40 makes "> 40"
                // show that the action ran.
                WebForm.Sql(site, "insert into A1_Customer (ECO_ID, Name, Age, Vip) values (8001, 'Ann', 40, 1)");

                Deploy.WaitFor(() => Convert.ToInt32(Deploy.Scalar(site, "select Age from A1_Customer where ECO_ID = 8001")) > 40);
                Deploy.WaitFor(() => File.Exists(Path.Combine(folder, "Ann.xml")));
                // The kpi job must have stored a kpiAge value above 40 for slot A1.
                Deploy.WaitFor(() => Convert.ToInt32(Deploy.Scalar(site, "select count(*) from Admin_KPIValue where DatabaseIdentity = 'A1' and Name = 'kpiAge' and Value > 40")) > 0);
                Deploy.WaitFor(() => mail != null);
                Assert.Contains("Subject: Hello Ann", mail);
            }
            // Stops listening; the background thread ends with the process if no mail came.
            smtp.Stop();
        }

        /// <summary>A minimal SMTP server: takes one message and gives its text.</summary>
        static string ReceiveOneMail(TcpListener listener)
        {
            // Accepts a single connection only, so one message is taken.
            using (var connection = listener.AcceptTcpClient())
            using (var stream = connection.GetStream())
            {
                var reader = new StreamReader(stream, Encoding.ASCII);
                var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                // Sends the greeting, answers "250 ok" to every command other than DATA and QUIT,
                // and collects DATA lines until a line holding only "." ends the message.
                writer.WriteLine("220 test");
                var data = new StringBuilder();
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.StartsWith("DATA", StringComparison.OrdinalIgnoreCase))
                    {
                        writer.WriteLine("354 go on");
                        while ((line = reader.ReadLine()) != null && line != ".")
                            data.AppendLine(line);
                        writer.WriteLine("250 ok");
                    }
                    else if (line.StartsWith("QUIT", StringComparison.OrdinalIgnoreCase))
                    {
                        writer.WriteLine("221 bye");
                        break;
                    }
                    else
                        writer.WriteLine("250 ok");
                }
                // Returns the collected message text, which is empty if the connection closed
                // before any DATA.
                return data.ToString();
            }
        }

        // J19: a job run by hand on one object lists what it did; its email is not sent; a job
        // whose ViewModel the model lacks is skipped and listed.
        [Fact]
        public void ExecuteOneJobManuallyRunsTheJobOnOneObject()
        {
            string user;
            using (var client = Deploy.NewUploader(site, out user))
            {
                Deploy.Call(client, "UpdateServerSideJobs", "UpdateServerSideJobsArgs", "<AppSlot>A0</AppSlot><Jobs>" + Job("Birthday", "Customer.allinstances-&gt;select(c|c.Vip)") + Job("Ghost", "Customer.allinstances") + "</Jobs>");
                // The slot gets an email host on port 25, but the manual run is expected to block
                // the email.
                WebForm.Sql(site, "update Admin_ACApplication set EmailHost = '127.0.0.1', EmailHostSSL = 0, EmailHostPort = 25 where DatabaseIdentity = 'A0'");
                Deploy.Model(client, "A0", Deploy.ModelFile(string.Format(JobModel, "/nowhere")));
            }
            // Vip is 0, so Birthday's select would skip Cy; the manual run targets Cy by id
            // instead, and Age 20 must become 21.
            WebForm.Sql(site, "insert into A0_Customer (ECO_ID, Name, Age, Vip) values (9001, 'Cy', 20, 0)");
            using (var browser = site.NewClient())
            {
                Mvc.Post(browser, "/Account/Login", "Email", user, "Password", "Secret-123");
                // The id is the class name and ECO_ID joined by "!".
                string page = WebForm.Text(WebForm.Get(browser, "/Data_A0/ExecuteOneJobManuallyAction?id=Customer!9001&view=Birthday"));
                Assert.Contains("ExecuteManually Done, count dirty:1", page);
                Assert.Equal(21, Convert.ToInt32(Deploy.Scalar(site, "select Age from A0_Customer where ECO_ID = 9001")));
                Assert.Contains("ViewModel not found: Ghost", WebForm.Text(WebForm.Get(browser, "/Data_A0/ExecuteOneJobManuallyAction?id=Customer!9001&view=Ghost")));
                // The Mail job is run through the posted form, and its email is reported as
                // blocked instead of sent.
                page = WebForm.Text(Mvc.Post(browser, "/Data_A0/ExecuteOneJobManually", "ServerSideJobInspected", "Mail", "ServerSideJobRootID", "Customer!9001"));
                Assert.Contains("EmailSend Blocked in ExecuteManually To:bob@example.com", page);
            }
        }
    }
}
