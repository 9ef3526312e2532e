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
    /// <summary>The pages over the model running in A0 (J17, J18, J20, J22-J26, J28), after one deployment.</summary>
    [Collection("site")]
    public class RunningModelPagesTests
    {
        readonly SiteFixture site;

        public RunningModelPagesTests(SiteFixture site)
        {
            this.site = site;
        }

        const string ShopModel = @"<Model name='Shop'>
  <Class name='Customer'><Attribute name='externalid' type='Integer' /><Attribute name='Name' type='String' /><Attribute name='Age' type='Integer' /><Attribute name='Photo' type='Blob' /></Class>
  <ViewModel Name='CustomerForm' Class='Customer'><Column Name='Name' Expression='self.Name' /><Column Name='Age' Expression='self.Age' /></ViewModel>
  <ViewModel Name='Customers' Class='Customer'><Column Name='All' Expression='Customer.allinstances' Class='Customer'><Column Name='Name' Expression='self.Name' /></Column>
    <Column Name='NewCustomer' Action='true' ViewModel='CustomerForm' RootExpression='Customer.create' /></ViewModel>
</Model>";

        static HttpResponseMessage Send(HttpClient client, string url, string html, string button, byte[] file, params string[] idValues)
        {
            return WebForm.PostBack(client, url, html, button, file, idValues);
        }

        static string Page(HttpClient client, string url)
        {
            var answer = client.GetAsync(url).Result;
            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            return answer.Content.ReadAsStringAsync().Result;
        }

        static string Text(HttpResponseMessage answer) => answer.Content.ReadAsStringAsync().Result;

        [Fact]
        public void PagesShowQueryExportAndEditTheRunningModel()
        {
            string user;
            using (var uploader = Deploy.NewUploader(site, out user))
            {
                Deploy.Call(uploader, "UpdateServerSideJobs", "UpdateServerSideJobsArgs", "<AppSlot>A0</AppSlot><Jobs><ServerSideJobDefinition><Interval>600</Interval><SelectOcl>Customer.allinstances-&gt;select(c|c.Age &gt; 35)</SelectOcl><ViewModelName>CustomerForm</ViewModelName></ServerSideJobDefinition></Jobs>");
                Deploy.Model(uploader, "A0", Deploy.ModelFile(ShopModel));
            }
            WebForm.Sql(site, "delete from A0_Customer", false); // rows other tests of the site left in A0
            WebForm.Sql(site, "insert into A0_Customer (ECO_ID, externalid, Name, Age, Photo) values (9101, 9101, 'Ann', 40, null), (9102, 9102, 'Bob', 30, X'89504E470D0A1A0A01')", false);
            using (var client = site.NewClient())
            {
                Mvc.Post(client, "/Account/Login", "Email", user, "Password", "Secret-123");

                // J17: class lists, a seeker and one object, for A0 and for the admin model
                Assert.Contains("/Data_A0/Seeker/Customer", Page(client, "/Home/Data"));
                Assert.Contains("/Data_A0/Display/Customer!9102?view=MDrAF_Customer", Page(client, "/Data_A0/Seeker/Customer"));
                Assert.Contains("<td>Bob</td>", Page(client, "/Data_A0/Display/Customer!9102?view=MDrAF_Customer"));
                Assert.Contains("/Data_Admin/Seeker/ACApplication", Page(client, "/Home/DataAdmin"));
                Assert.Contains("/Data_Admin/Display/ACApplication!", Page(client, "/Data_Admin/Seeker/ACApplication"));

                // J18: rows link to their objects (relative to the root); a wrong expression shows the error; a job's query
                string rows = Text(Mvc.Post(client, "/Data_A0/OclPS", "OclPS", "Customer.allinstances->select(c|c.Age > 35)"));
                Assert.Contains("<base href=\"/\" />", rows);
                Assert.Contains("href='Data_A0/Display/Customer!9101?view=MDrAF_Customer'", rows);
                Assert.DoesNotContain("Customer!9102", rows);
                Assert.Contains("<th>self</th>", Text(Mvc.Post(client, "/Data_A0/OclPS", "OclPS", "Customer.allinstances->select(c|c.Age > 1000)")));
                Assert.Contains("Unexpected end in expression", Text(Mvc.Post(client, "/Data_A0/OclPS", "OclPS", "Customer.allinstances->select(")));
                string job = Deploy.Scalar(site, "select ECO_ID from Admin_ServerSideViewModel where Name = 'CustomerForm' order by ECO_ID desc").ToString();
                Assert.Contains("ExecuteOneJobManuallyAction?id=Customer!9101&view=CustomerForm", Page(client, "/Data_A0/OclPsFromSS/ServerSideViewModel!" + job));

                // J20: counts and the values of one attribute; the statistics file
                string stats = Page(client, "/Data_A0/InstanceStats/Customer?membername=Age");
                Assert.Contains("<span id=\"count\">2</span>", stats);
                Assert.Contains("min <span id=\"min\">30</span>, max <span id=\"max\">40</span>", stats);
                var file = client.GetAsync("/Data_A0/ProduceStatsFile").Result.Content.ReadAsByteArrayAsync().Result;
                Assert.Contains("<stat classname=\"Customer\" count=\"2\" />", Encoding.Unicode.GetString(file));

                // J22: a group exporting everything, its XML, and the import of it putting back a changed row
                string url = "/exportimport.aspx?slot=A0";
                string html = Text(Send(client, url, Page(client, url), "Button.XmlExportViewModel.CreateExportAllGroup", null));
                html = Text(Send(client, url, html, Regex.Match(html, "Grid.XmlExportViewModel.self\\$ctl0\\d\\$Select(?=\"[^>]*>\\s*</div></td><td[^>]*>ExportAll)").Value, null));
                string xml = Text(Send(client, url, html, "Button.XmlExportViewModel.Export", null));
                Assert.Contains("<Name>Ann</Name>", xml);
                WebForm.Sql(site, "update A0_Customer set Age = 99 where ECO_ID = 9101");
                Assert.Contains("All ok, no of objects updated", Text(Send(client, url, Page(client, url), "Button.XmlExportViewModel.Import", Encoding.UTF8.GetBytes(xml))));
                Assert.Equal(40L, Deploy.Scalar(site, "select Age from A0_Customer where ECO_ID = 9101"));
                Assert.Equal(2L, Deploy.Scalar(site, "select count(*) from A0_Customer"));

                // J23: an action opens the form on a new object, which is edited and saved
                url = "/Services/ASPWECPOF.aspx?slot=A0&vm=Customers";
                string opened = WebForm.Target(Send(client, url, Page(client, url), "Button.Customers.NewCustomer", null));
                Assert.StartsWith("/Services/ASPWECPOF.aspx?vm=CustomerForm&slot=A0&id=Customer!", opened);
                Send(client, opened, Page(client, opened), "", null, "TextBox.CustomerForm.Name", "Cid", "TextBox.CustomerForm.Age", "33");
                Assert.Contains("<td>Cid</td><td>33</td>", Page(client, "/Data_A0/Seeker/Customer"));

                // J24: a spreadsheet with a header and a row per object
                url = "/Services/Excel.aspx";
                var sheet = Send(client, url, Page(client, url), "Button1", null, "TextBox1", "Customer.allinstances->orderby(c|c.Age)", "TextBox2", "CustomerForm");
                using (var zip = new ZipArchive(new MemoryStream(sheet.Content.ReadAsByteArrayAsync().Result)))
                {
                    string content = new StreamReader(zip.GetEntry("content.xml").Open()).ReadToEnd();
                    Assert.Equal(new[] { "Name", "Age", "Bob", "30", "Cid", "33", "Ann", "40" }, Regex.Matches(content, "<text:p>([^<]*)</text:p>").Cast<Match>().Select(m => m.Groups[1].Value));
                }

                // J25: tab-separated rows become objects
                url = "/Services/ImportTabSeparated.aspx";
                Send(client, url, Page(client, url), "Button1", Encoding.UTF8.GetBytes("Name\tAge\nDan\t50\n"), "TextBox1", "CustomerForm");
                Assert.Equal(50L, Deploy.Scalar(site, "select Age from A0_Customer where Name = 'Dan'"));

                // J26: the classes and objects of the slot picked
                string auto = Page(client, "/Services/AutoForm.aspx?ServerId=A0&class=Customer");
                Assert.Contains("Currently working on: A0", auto);
                Assert.Contains("id=Customer!9101&amp;ServerId=A0\">Ann</a>", auto);

                // J28: the picture's link gives its bytes; the report handler's code is reached (it wants an id)
                url = "/Services/PictureLoad.aspx";
                string link = Regex.Match(Text(Send(client, url, Page(client, url), "Button1", null, "TextBox1", "Customer!9102", "TextBox2", "Photo")), "href=\"(GetImage.ashx[^\"]*)\"").Groups[1].Value;
                var picture = client.GetAsync("/Services/" + WebUtility.HtmlDecode(link)).Result;
                Assert.Equal("image/png", picture.Content.Headers.ContentType.MediaType);
                Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1 }, picture.Content.ReadAsByteArrayAsync().Result);
                Assert.Contains("No parameter specified", Text(client.GetAsync("/Services/GetReport.ashx").Result));
            }
        }
    }
}
