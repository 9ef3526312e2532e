using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace AppCompleteGeneric.Tests
{
    /// <summary>The model of the running-model pages tests, deployed to A0 once, with two customers imported through the tab-separated page.</summary>
    public class ShopInA0
    {
        public readonly string User;

        const string Model = @"<Model name='Shop'>
  <Class name='Customer'><Attribute name='externalid' type='Integer' /><Attribute name='Name' type='String' /><Attribute name='Age' type='Integer' /><Attribute name='Photo' type='Blob' /></Class>
  <Association name='Mentoring'><End name='Mentor' class='Customer' multiplicity='0..1' /><End name='Pupils' class='Customer' multiplicity='0..*' /></Association>
  <ViewModel Name='CustomerForm' Class='Customer'><Column Name='externalid' Expression='self.externalid' /><Column Name='Name' Expression='self.Name' /><Column Name='Age' Expression='self.Age' /></ViewModel>
  <ViewModel Name='Customers' Class='Customer'><Column Name='All' Expression='Customer.allinstances' Class='Customer'><Column Name='Name' Expression='self.Name' /></Column>
    <Column Name='NewCustomer' Action='true' ViewModel='CustomerForm' RootExpression='Customer.create' />
    <Column Name='Adopt' Action='true' Expression=""self.Pupils.add(Customer.allinstances->select(c|c.Name='Bob')->first)"" />
    <Column Name='Release' Action='true' Expression='self.Pupils.remove(self.Pupils->first)' /><Column Name='Remove' Action='true' Expression='self.delete' /></ViewModel>
  <Action Name='Peek' Kind='Context' Class='Customer' ViewModel='CustomerForm' RootExpression='self' Modal='true' />
</Model>";

        public ShopInA0(SiteFixture site)
        {
            using (var uploader = Deploy.NewUploader(site, out User))
            {
                Deploy.Call(uploader, "UpdateServerSideJobs", "UpdateServerSideJobsArgs", "<AppSlot>A0</AppSlot><Jobs><ServerSideJobDefinition><Interval>600</Interval><SelectOcl>Customer.allinstances-&gt;select(c|c.Age &gt; 35)</SelectOcl><ViewModelName>CustomerForm</ViewModelName></ServerSideJobDefinition></Jobs>");
                Deploy.Model(uploader, "A0", Deploy.ModelFile(Model));
            }
            WebForm.Sql(site, "delete from A0_Customer", false); // rows other tests of the site left in A0
            using (var client = RunningModelPagesTests.SignedIn(site, User))
                RunningModelPagesTests.Import(client, "externalid\tName\tAge\n101\tAnn\t40\n102\tBob\t30\n");
        }
    }

    /// <summary>The pages over the model running in A0 (J17, J18, J20, J22-J26, J28).</summary>
    [Collection("site")]
    public class RunningModelPagesTests : IClassFixture<ShopInA0>, IDisposable
    {
        readonly SiteFixture site;
        readonly HttpClient client;

        public RunningModelPagesTests(SiteFixture site, ShopInA0 shop)
        {
            this.site = site;
            client = SignedIn(site, shop.User);
        }

        public void Dispose() => client.Dispose();

        internal static HttpClient SignedIn(SiteFixture site, string user)
        {
            var client = site.NewClient();
            Mvc.Post(client, "/Account/Login", "Email", user, "Password", "Secret-123");
            return client;
        }

        static string Page(HttpClient client, string url)
        {
            var answer = client.GetAsync(url).Result;
            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            return answer.Content.ReadAsStringAsync().Result;
        }

        /// <summary>Tab-separated rows imported into CustomerForm's class (matched on the key column when given).</summary>
        internal static HttpResponseMessage Import(HttpClient client, string rows, string key = "")
        {
            const string url = "/Services/ImportTabSeparated.aspx";
            return WebForm.PostBack(client, url, Page(client, url), "Button1", Encoding.UTF8.GetBytes(rows), "TextBox1", "CustomerForm", "TextBoxKey", key);
        }

        string Ocl(string query) => WebForm.Text(Mvc.Post(client, "/Data_A0/OclPS", "OclPS", query));

        string Id(string name) => Regex.Match(Ocl("Customer.allinstances->select(c|c.Name = '" + name + "')"), @"Customer!\d+").Value;

        /// <summary>Presses an action of the Customers ViewModel on a customer.</summary>
        void Act(string id, string action)
        {
            string url = "/Services/ASPWECPOF.aspx?slot=A0&vm=Customers&id=" + id;
            WebForm.PostBack(client, url, Page(client, url), "Button.Customers." + action, null);
        }

        object Scalar(string sql) => Deploy.Scalar(site, sql);

        // J17: class lists, a seeker and one object, for A0 and for the admin model
        [Fact]
        public void DataPagesListAndShowObjects()
        {
            string ann = Id("Ann");
            Assert.Contains("/Data_A0/Seeker/Customer", Page(client, "/Home/Data"));
            Assert.Contains("/Data_A0/Display/" + ann + "?view=MDrAF_Customer", Page(client, "/Data_A0/Seeker/Customer"));
            Assert.Contains("<td>Ann</td>", Page(client, "/Data_A0/Display/" + ann + "?view=MDrAF_Customer"));
            Assert.Contains("/Data_Admin/Seeker/ACApplication", Page(client, "/Home/DataAdmin"));
            Assert.Contains("/Data_Admin/Display/ACApplication!", Page(client, "/Data_Admin/Seeker/ACApplication"));
        }

        // J18: rows link to their objects (relative to the root); an attribute named externalid reads
        // as any attribute; an empty navigation shows its class's columns; a wrong expression shows
        // the error; a job's query; the job name posted goes into its links encoded
        [Fact]
        public void OclPsShowsRowsAndErrors()
        {
            string rows = Ocl("Customer.allinstances->select(c|c.externalid = 101)");
            Assert.Contains("<base href=\"/\" />", rows);
            Assert.Contains("href='Data_A0/Display/" + Id("Ann") + "?view=MDrAF_Customer'", rows);
            Assert.DoesNotContain("<td>Bob</td>", rows);
            Assert.Contains("<th>Mentor</th>", Ocl("Customer.allinstances->select(c|c.Name = 'Nowhere').Pupils"));
            Assert.Contains("Unexpected end in expression", Ocl("Customer.allinstances->select("));
            string job = Scalar("select ECO_ID from Admin_ServerSideViewModel where Name = 'CustomerForm' order by ECO_ID desc").ToString();
            Assert.Contains("ExecuteOneJobManuallyAction?id=" + Id("Ann") + "&view=CustomerForm", Page(client, "/Data_A0/OclPsFromSS/ServerSideViewModel!" + job));
            Assert.DoesNotContain("view=<b>", WebForm.Text(Mvc.Post(client, "/Data_A0/OclPS", "OclPS", "Customer.allinstances", "ServerSideJobInspected", "<b>")));
        }

        // J20: counts and the values of one attribute; the statistics file, for a signed-in user only
        [Fact]
        public void StatisticsCountTheObjects()
        {
            string count = Scalar("select count(*) from A0_Customer").ToString();
            string stats = Page(client, "/Data_A0/InstanceStats/Customer?membername=Age");
            Assert.Contains("<span id=\"count\">" + count + "</span>", stats);
            Assert.Contains("min <span id=\"min\">30</span>, max <span id=\"max\">40</span>", stats);
            var file = client.GetAsync("/Data_A0/ProduceStatsFile").Result.Content.ReadAsByteArrayAsync().Result;
            Assert.Contains("<stat classname=\"Customer\" count=\"" + count + "\"", Encoding.Unicode.GetString(file));
            using (var anonymous = site.NewClient())
                Assert.StartsWith("/Account/Login", WebForm.Target(anonymous.GetAsync("/Data_A0/ProduceStatsFile").Result));
        }

        // J22: a group exporting everything; after a change and a delete, the import of its XML puts
        // back the exported values and the deleted object (keyed on externalid) and doubles none
        [Fact]
        public void XmlImportPutsBackTheExportedObjects()
        {
            string url = "/exportimport.aspx?slot=A0";
            string html = WebForm.Text(WebForm.PostBack(client, url, Page(client, url), "Button.XmlExportViewModel.CreateExportAllGroup", null));
            html = WebForm.Text(WebForm.PostBack(client, url, html, Regex.Match(html, "Grid.XmlExportViewModel.self\\$ctl0\\d\\$Select(?=\"[^>]*>\\s*</div></td><td[^>]*>ExportAll)").Value, null));
            string xml = WebForm.Text(WebForm.PostBack(client, url, html, "Button.XmlExportViewModel.Export", null));
            Assert.Contains("<Name>Ann</Name>", xml);
            object Rows() => Scalar("select group_concat(externalid || Name || Age) from (select * from A0_Customer order by externalid)");
            object exported = Rows();
            Import(client, "externalid\tAge\n101\t99\n", "externalid");
            Act(Id("Bob"), "Remove");
            Assert.NotEqual(exported, Rows());
            Assert.Contains("All ok, no of objects updated", WebForm.Text(WebForm.PostBack(client, url, Page(client, url), "Button.XmlExportViewModel.Import", Encoding.UTF8.GetBytes(xml))));
            Assert.Equal(exported, Rows());
        }

        // J23: an action opens the form on a new object, which is edited and saved; actions add to and
        // remove from a many end, which sets the other object's single end, stored; an object added
        // to another owner leaves the first one's many end; a grid row edited shows text boxes; a
        // modal action after a row is selected opens on the object
        [Fact]
        public void GenericPagesRunActionsAndSave()
        {
            string url = "/Services/ASPWECPOF.aspx?slot=A0&vm=Customers";
            string opened = WebForm.Target(WebForm.PostBack(client, url, Page(client, url), "Button.Customers.NewCustomer", null));
            Assert.StartsWith("/Services/ASPWECPOF.aspx?vm=CustomerForm&slot=A0&id=Customer!", opened);
            WebForm.PostBack(client, opened, Page(client, opened), "", null, "TextBox.CustomerForm.externalid", "103", "TextBox.CustomerForm.Name", "Cid", "TextBox.CustomerForm.Age", "33");
            Assert.Contains("<td>Cid</td><td>33</td>", Page(client, "/Data_A0/Seeker/Customer"));
            string ann = Id("Ann"), cid = Id("Cid");
            Act(ann, "Adopt");
            Assert.Equal(ann, Scalar("select Mentor from A0_Customer where Name = 'Bob'"));
            Act(cid, "Adopt");
            Assert.DoesNotContain("<td>Bob</td>", Ocl("Customer.allinstances->select(c|c.Name = 'Ann').Pupils"));
            Act(cid, "Release");
            Assert.Equal(DBNull.Value, Scalar("select Mentor from A0_Customer where Name = 'Bob'"));
            url += "&id=" + ann;
            string html = Page(client, url), row = Regex.Match(html, @"Grid\.Customers\.All\$ctl\d+\$(?=Select""[^>]*>\s*</div></td><td[^>]*>Ann<)").Value;
            Assert.Contains("value=\"Ann\"", WebForm.Text(WebForm.PostBack(client, url, html, row + "Edit", null)));
            html = WebForm.Text(WebForm.PostBack(client, url, html, row + "Select", null));
            Assert.Contains("Modality$TextBox.CustomerForm.Name", WebForm.Text(WebForm.PostBack(client, url, html, "buttPeek_" + ann, null)));
        }

        // J24: a spreadsheet with a header and a row per object
        [Fact]
        public void ExcelPageGivesASpreadsheet()
        {
            string url = "/Services/Excel.aspx";
            var sheet = WebForm.PostBack(client, url, Page(client, url), "Button1", null, "TextBox1", "Customer.allinstances->select(c|c.externalid < 103)->orderby(c|c.Age)", "TextBox2", "CustomerForm");
            using (var zip = new ZipArchive(new MemoryStream(sheet.Content.ReadAsByteArrayAsync().Result)))
            {
                string content = new StreamReader(zip.GetEntry("content.xml").Open()).ReadToEnd();
                Assert.Equal(new[] { "externalid", "Name", "Age", "102", "Bob", "30", "101", "Ann", "40" }, Regex.Matches(content, "<text:p>([^<]*)</text:p>").Cast<Match>().Select(m => m.Groups[1].Value));
            }
        }

        // J25: tab-separated rows become objects; a row whose Age is no number is refused with the
        // reason, stores nothing, and the slot's pages still answer
        [Fact]
        public void TabSeparatedRowsBecomeObjects()
        {
            Import(client, "externalid\tName\tAge\n104\tDan\t35\n");
            Assert.Equal(35L, Scalar("select Age from A0_Customer where Name = 'Dan'"));
            Assert.Contains("Input string was not in a correct format", WebForm.Text(Import(client, "externalid\tName\tAge\n105\tEve\tyoung\n")));
            Assert.Equal(0L, Scalar("select count(*) from A0_Customer where Name = 'Eve'"));
            Page(client, "/Data_A0/Seeker/Customer");
        }

        // J26: the classes and objects of the slot picked
        [Fact]
        public void AutoFormShowsTheSlotPicked()
        {
            string auto = Page(client, "/Services/AutoForm.aspx?ServerId=A0&class=Customer");
            Assert.Contains("Currently working on: A0", auto);
            Assert.Contains("id=" + Id("Ann") + "&amp;ServerId=A0\">Ann</a>", auto);
        }

        // J28: the picture's link gives its bytes; the report handler wants an id, and a report that
        // fails (WPF is not here) is an error of the request, not the end of the process
        [Fact]
        public void PictureLinkGivesItsBytes()
        {
            WebForm.Sql(site, "update A0_Customer set Photo = X'89504E470D0A1A0A01' where Name = 'Ann'");
            string url = "/Services/PictureLoad.aspx";
            string link = Regex.Match(WebForm.Text(WebForm.PostBack(client, url, Page(client, url), "Button1", null, "TextBox1", Id("Ann"), "TextBox2", "Photo")), "href=\"(GetImage.ashx[^\"]*)\"").Groups[1].Value;
            var picture = client.GetAsync("/Services/" + WebUtility.HtmlDecode(link)).Result;
            Assert.Equal("image/png", picture.Content.Headers.ContentType.MediaType);
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1 }, picture.Content.ReadAsByteArrayAsync().Result);
            Assert.Contains("No parameter specified", WebForm.Text(client.GetAsync("/Services/GetReport.ashx").Result));
            Assert.Contains("The report could not be made", WebForm.Text(client.GetAsync("/Services/GetReport.ashx?id=RunningModelEcoSpaceA0-" + Id("Ann") + "-Card").Result));
        }
    }
}
