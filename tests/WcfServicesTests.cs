/*
 * Exercises the application's WCF and JSON endpoints end to end against the shared site, in one
 * ordered test. The test registers a user, deploys a small model to slot A0 through the SOAP admin
 * service, waits for the database update and inserts a row by SQL. It then drives query, update,
 * REST, spreadsheet, documentation, checksum and persistence calls over that row. Soap builds raw
 * SOAP 1.1 envelopes by string concatenation; Admin and Json wrap the two most used services. Each
 * later step reads what an earlier one wrote: the age goes from 41 to 42 to 43.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace AppCompleteGeneric.Tests
{
    /// <summary>
    /// The WCF services (.svc) over one model deployed to A0 through ServiceAdmin.svc: model
    /// deployment (J15), JSON (J21), spreadsheet (J24), model documentation (J27), persistence (J30).
    /// </summary>
    [Collection("site")]
    public class WcfServicesTests
    {
        /// <summary>
        /// The single fixture instance of the "site" collection, which xUnit injects.
        /// </summary>
        readonly SiteFixture site;

        public WcfServicesTests(SiteFixture site)
        {
            this.site = site;
        }

        /// <summary>
        /// Later checks rely on this model's names: table A0_Customer, the Town member from the
        /// Home association, the ViewModel Short, the diagram Main and its id d1.
        /// </summary>
        const string ShopModel = @"<Model name='Shop'>
  <Class name='Customer'><Attribute name='Name' type='String' /><Attribute name='Age' type='Integer' /><Attribute name='Vip' type='Boolean' /></Class>
  <Class name='Town' /><Association name='Home'><End name='Town' class='Town' multiplicity='0..1' /><End name='People' class='Customer' multiplicity='0..*' /></Association>
  <ViewModel name='Short' Class='Customer'><Column Name='Who' Expression='self.Name' /></ViewModel>
  <Diagram name='Main' id='d1'><Place kind='PlacedClass' name='Customer' ref='Customer' x='10' y='10' width='100' height='60' /></Diagram>
</Model>";

        /// <summary>A SOAP 1.1 call; answers the body text (or the fault).</summary>
        static string Soap(HttpClient client, string service, string contractNamespace, string contract, string operation, string parameters)
        {
            // Parameters are inserted raw, so callers must pass XML that is already escaped. The
            // default xmlns on the operation element gives the parameters the contract namespace.
            // The i prefix is declared on the envelope for the i:type and i:nil attributes used by
            // the persistence calls.
            var content = new StringContent("<s:Envelope xmlns:s='http://schemas.xmlsoap.org/soap/envelope/' xmlns:i='http://www.w3.org/2001/XMLSchema-instance'><s:Body><"
                + operation + " xmlns='" + contractNamespace + "'>" + parameters + "</" + operation + "></s:Body></s:Envelope>", Encoding.UTF8, "text/xml");
            // Produces, for example, "AppCompleteGeneric/IServiceAdmin/CurrentStatus"; an empty
            // namespace produces "urn:ModelDocAndChecksum/GetChecksum".
            content.Headers.Add("SOAPAction", "\"" + (contractNamespace == "" ? "urn:" : contractNamespace + "/") + contract + "/" + operation + "\"");
            // The HTTP status is not checked, so a fault body is returned as text like any other
            // result.
            return client.PostAsync(service, content).Result.Content.ReadAsStringAsync().Result;
        }

        static string Admin(HttpClient client, string operation, string parameters)
        {
            string answer = Soap(client, "/ServiceAdmin.svc", "AppCompleteGeneric", "IServiceAdmin", operation, parameters);
            // Singleline lets the result span lines. When there is no result element, as with a
            // fault, the whole answer is returned, still HTML-decoded, so callers' Contains checks
            // can see the fault text.
            var result = Regex.Match(answer, "<" + operation + "Result>(.*)</" + operation + "Result>", RegexOptions.Singleline);
            // The result comes entity-escaped inside the XML, so decoding turns "&lt;" back into
            // "<".
            return WebUtility.HtmlDecode(result.Success ? result.Groups[1].Value : answer);
        }

        /// <summary>JSONService over its web binding: the parameters go in the query string.</summary>
        static string Json(HttpClient client, string operation, string query)
        {
            // The body is an empty JSON object; the operation reads its arguments from the query
            // string.
            var answer = client.PostAsync("/JSONService.svc/" + operation + "?" + query, new StringContent("{}", Encoding.UTF8, "application/json")).Result;
            return answer.Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void ServicesWorkOverAModelDeployedThroughServiceAdmin()
        {
            using (var client = site.NewClient())
            {
                Mvc.SetUp(client);
                // The returned user name is used later in the REST URLs, together with this
                // password.
                string user = Mvc.Register(client, "Secret-123");

                // J15 over WCF: a slot that does not exist, deploy, wait for the watch.
                byte[] model = Deploy.ModelFile(ShopModel);
                string submit = "<appSlot>A0</appSlot><automatedDeploy>false</automatedDeploy><isOnlyCheckRequested>{0}</isOnlyCheckRequested><twoFactorUploadCode></twoFactorUploadCode>";
                // A9 is an unknown slot here; only the service's message is checked.
                Assert.Contains("Not recongnised appSlot", Admin(client, "CurrentStatus", "<appSlot>A9</appSlot>"));
                // The model goes base64-encoded, and with isOnlyCheckRequested false the decoded
                // result must be exactly "ok".
                Assert.Equal("ok", Admin(client, "SubmitNewModel", "<modlrcontent>" + Convert.ToBase64String(model) + "</modlrcontent>" + string.Format(submit, "false")));
                // The version is read before waiting, and the wait lasts until that same version
                // reports DatabaseUpdated, so the table exists before the insert below.
                string version = Regex.Match(Admin(client, "CurrentStatus", "<appSlot>A0</appSlot>"), @"Current Version (\d+)").Groups[1].Value;
                Deploy.WaitFor(() => Admin(client, "CurrentStatus", "<appSlot>A0</appSlot>").Contains("Current Version " + version + " DatabaseUpdated"));
                // The fixed ECO_ID 5001 is the row that the Update externalid "Customer!5001", the
                // persistence Key and the Age checks all refer to.
                WebForm.Sql(site, "insert into A0_Customer (ECO_ID, Name, Age, Vip) values (5001, 'Bob', 41, 1)");

                // J21: query as the class's members and as a ViewModel, a bad expression (a fault), an update that links a new Town.
                string query = "databaseIdentity=A0&maxans=10&offset=0&ocl=Customer.allInstances&viewmodel=";
                // The result is JSON held inside a JSON string, hence the backslash-escaped
                // quotes; Vip stored as 1 reads back as true.
                Assert.Contains(@"\""Name\"":\""Bob\"",\""Age\"":41,\""Vip\"":true", Json(client, "Query", query));
                // %3E encodes ">", so the expression becomes "Customer.allInstances->", which does
                // not parse and comes back as a service fault.
                Assert.Contains("InternalServiceFault", Json(client, "Query", query.Replace("allInstances", "allInstances-%3E")));
                // One changed Customer and one new Town: the customer's Town member points at the
                // new object's temporary id "new1", and both objects are counted, giving 2.
                Assert.Contains("'updated':2", Json(client, "Update", "databaseIdentity=A0&jsonArrayOfDeleteObjects=&jsonArrayOfUpdateObjects=" + Uri.EscapeDataString("[{\"externalid\":\"Customer!5001\",\"Age\":42,\"Town\":\"new1\"},{\"externalid\":\"new1\",\"class\":\"Town\"}]")));
                // After the update, the link reads back as a real id of the form "Town!<number>"
                // instead of "new1".
                Assert.Matches(@"\\""Town\\"":\\""Town!\d+\\""", Json(client, "Query", query));
                // Confirms in the database that Age went from 41 to 42.
                Assert.Equal(42L, Convert.ToInt64(Deploy.Scalar(site, "select Age from A0_Customer where ECO_ID = 5001")));
                // A wrong password gets the not-authenticated text; the right one, below, returns
                // the updated data.
                Assert.Contains("Not Authenicated", client.GetStringAsync("/api/JSonRest/Get?user=" + user + "&pwd=wrong&db=A0&ocl=Customer.allInstances").Result);
                Assert.Contains(@"\""Age\"":42", client.GetStringAsync("/api/JSonRest/Get?user=" + user + "&pwd=Secret-123&db=A0&ocl=Customer.allInstances").Result);

                // J24 over WCF: the spreadsheet is a zip (OpenDocument).
                string sheet = Regex.Match(Soap(client, "/Services/ServiceExcel.svc", "AppCompleteGeneric", "ServiceExcel", "GetExcelDoc", "<databaseIdentity>A0</databaseIdentity><ocl>Customer.allInstances</ocl><viewmodelName></viewmodelName><maxans>10</maxans><offset>0</offset>"), "<GetExcelDocResult>(.*)</GetExcelDocResult>").Groups[1].Value;
                Assert.StartsWith("PK", Encoding.ASCII.GetString(Convert.FromBase64String(sheet), 0, 2));

                // J27: the checksum of the model running in A0; the documentation (SOAP and pages, the diagram drawn as a PNG).
                string checksum = Eco.ModelLayer.ModelLayerEcoSpace.FromModelFile(model).CreateTypeSystemService().TypeSystem.CheckSum.ToString();
                Assert.Contains("<GetChecksumResult>" + checksum + "<", Soap(client, "/Services/ModelDocAndChecksum.svc", "", "ModelDocAndChecksum", "GetChecksum", "<databaseIdentity>A0</databaseIdentity>"));
                string index = null;
                // The documentation is built in the background; the index is fetched again until
                // it no longer says "please wait", and the last fetch stays in index for the
                // checks below.
                Deploy.WaitFor(() => !(index = client.GetStringAsync("/Services/GetDoc.ashx?app=A0").Result).Contains("please wait"));
                Assert.Contains("diagram=Main", index);
                Assert.Contains("vm=Short", index);
                Assert.Contains("<h1>Customer</h1>", client.GetStringAsync("/Services/GetDoc.ashx?app=A0&class=Customer").Result);
                Assert.Contains("<GetDocumentationResult>", Soap(client, "/Services/ModelDocAndChecksum.svc", "", "ModelDocAndChecksum", "GetDocumentation", "<databaseIdentity>A0</databaseIdentity><viewmodelIdentity>Short</viewmodelIdentity>"));
                // A PNG file begins with one non-ASCII byte followed by "PNG", hence bytes 1 to 3.
                Assert.Equal("PNG", Encoding.ASCII.GetString(client.GetByteArrayAsync("/Services/GetDoc.ashx?app=A0&image=d1").Result, 1, 3));

                // J30: A0_PMPWCF fetches the object's values and stores a change sent back.
                string ids = "<idList xmlns:d='http://schemas.datacontract.org/2004/07/Eco.DataRepresentation' xmlns:x='http://www.w3.org/2001/XMLSchema'><d:Id><d:ClassId>0</d:ClassId><d:Key i:type='x:int'>5001</d:Key></d:Id></idList><memberIdList i:nil='true' />";
                string fetched = Soap(client, "/A0_PMPWCF.svc", "http://standin.eco/persistence", "IPersistenceMapperWCF", "Fetch", ids);
                // Captures everything after "<FetchResult " up to its closing tag, attributes
                // included, so the block can be sent back as a datablock element.
                string block = Regex.Match(fetched, "<FetchResult (.*)</FetchResult>", RegexOptions.Singleline).Groups[1].Value;
                Assert.Contains(">42<", block);
                // Sends the fetched block back with 42 replaced by 43 and no precondition; the
                // answer must carry a version element. The replacement assumes ">42<" occurs only
                // where the Age value is.
                Assert.Contains("<version>", Soap(client, "/A0_PMPWCF.svc", "http://standin.eco/persistence", "IPersistenceMapperWCF", "Update", "<datablock " + block.Replace(">42<", ">43<") + "</datablock><precondition i:nil='true' />"));
                // Confirms the sent-back change reached the database.
                Assert.Equal(43L, Convert.ToInt64(Deploy.Scalar(site, "select Age from A0_Customer where ECO_ID = 5001")));
            }
        }
    }
}
