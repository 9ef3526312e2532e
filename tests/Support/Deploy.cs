using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace AppCompleteGeneric.Tests
{
    /// <summary>
    /// Deploys models in the stand-in's model file format (stubs/Core/ModelFile.cs) to a slot of the
    /// test site through api/ServiceAdmin_WebApi, as a client of the server does, and reads the
    /// site's embedded database.
    /// </summary>
    static class Deploy
    {
        const string ContractNamespace = "http://schemas.datacontract.org/2004/07/AppCompleteGeneric";

        /// <summary>A client that signs every call in with Basic credentials.</summary>
        public static HttpClient BasicClient(SiteFixture site, string user, string password)
        {
            var client = site.NewClient();
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            return client;
        }

        /// <summary>A newly registered user (password "Secret-123") and a client that signs in as that user with Basic credentials.</summary>
        public static HttpClient NewUploader(SiteFixture site, out string user)
        {
            using (var browser = site.NewClient())
            {
                Mvc.SetUp(browser);
                user = Mvc.Register(browser, "Secret-123");
            }
            return BasicClient(site, user, "Secret-123");
        }

        /// <summary>A model file: a zip holding model.xml.</summary>
        public static byte[] ModelFile(string modelXml)
        {
            using (var stream = new MemoryStream())
            {
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
                using (var writer = new StreamWriter(zip.CreateEntry("model.xml").Open()))
                    writer.Write(modelXml);
                return stream.ToArray();
            }
        }

        /// <summary>Posts a DataContract body to an action of ServiceAdmin_WebApi.</summary>
        public static HttpResponseMessage Call(HttpClient client, string action, string contract, string members, string query = "")
        {
            string body = contract == null ? "" : "<" + contract + " xmlns=\"" + ContractNamespace + "\">" + members + "</" + contract + ">";
            var content = new StringContent(body, Encoding.UTF8, "application/xml");
            return client.PostAsync("/api/ServiceAdmin_WebApi/" + action + query, content).Result;
        }

        /// <summary>SubmitNewModel (or its check only), answering the Result text or the error's message.</summary>
        public static string Submit(HttpClient client, string slot, byte[] modelFile, bool onlyCheck = false)
        {
            var answer = Call(client, onlyCheck ? "SubmitNewModelOnlyCheck" : "SubmitNewModel", "SubmitNewModelArgs",
                "<AppSlot>" + slot + "</AppSlot><AutomatedDeploy>false</AutomatedDeploy><Modlrcontent>" + Convert.ToBase64String(modelFile) + "</Modlrcontent><TwoFactorUploadCode></TwoFactorUploadCode>");
            string text = answer.Content.ReadAsStringAsync().Result;
            var found = Regex.Match(text, answer.IsSuccessStatusCode ? "<Result>(.*)</Result>" : "\"ExceptionMessage\":\"([^\"]*)\"", RegexOptions.Singleline);
            return WebUtility.HtmlDecode(found.Success ? found.Groups[1].Value : text);
        }

        public static string CurrentStatus(HttpClient client, string slot)
        {
            return Call(client, "CurrentStatus", null, null, "?appSlot=" + slot).Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// Submits the model and waits for the watch loop to bring the slot's database to it. The
        /// watch takes the slot's server-side jobs when it takes a new model, so jobs are sent first.
        /// </summary>
        public static void Model(HttpClient client, string slot, byte[] modelFile)
        {
            Assert.Equal("ok", Submit(client, slot, modelFile));
            var version = Regex.Match(CurrentStatus(client, slot), @"Current Version (\d+)").Groups[1].Value;
            WaitFor(() => CurrentStatus(client, slot).Contains("Current Version " + version + " DatabaseUpdated"));
        }

        public static void WaitFor(Func<bool> condition, int seconds = 60)
        {
            for (int i = 0; i < seconds * 2; i++)
            {
                if (condition())
                    return;
                Thread.Sleep(500);
            }
            Assert.True(condition(), "not reached in " + seconds + " s");
        }

        /// <summary>The first value of a query on the site's embedded database (values as @p0, @p1...).</summary>
        public static object Scalar(SiteFixture site, string sql, params object[] values)
        {
            using (var connection = WebForm.Open(site))
                return WebForm.Command(connection, sql, values).ExecuteScalar();
        }
    }
}
