/*
 * Starts a private copy of the web application, nginx in front of the Mono FastCGI server, for a
 * collection of integration tests, and tears it down afterwards. The constructor copies the web
 * root into a fresh temp directory without obj and App_Data, seeds App_Data with the config
 * templates only, and picks two free loopback ports. It rewrites the host nginx.conf to use those
 * ports and that copy, starts both processes, and polls a ping page until it answers 200. Tests
 * then make their own clients with NewClient. Dispose ends any restart loop first, then stops
 * nginx, kills both processes and deletes the work directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace AppCompleteGeneric.Tests
{
    /// <summary>
    /// xUnit creates one SiteFixture for every test class marked [Collection("site")], so the
    /// server starts once for that whole collection.
    /// </summary>
    [CollectionDefinition("site")]
    public class SiteCollection : ICollectionFixture<SiteFixture> { }

    /// <summary>
    /// The server as host/server.sh runs it (fastcgi-mono-server4 behind nginx on 127.0.0.1), on a
    /// copy of the web root with an empty App_Data and free ports, shared by the tests of the
    /// "site" collection and stopped after them.
    /// </summary>
    public class SiteFixture : IDisposable
    {
        /// <summary>
        /// With the restart loop, _fastcgi is the bash process that runs the server, not the server
        /// itself; Dispose relies on this to reach the server as its child.
        /// </summary>
        readonly Process _fastcgi, _nginx;
        readonly string _work, _conf;
        /// <summary>
        /// Path of the marker file whose existence keeps the bash loop running; it stays null
        /// without a loop, which is how Dispose tells the two modes apart.
        /// </summary>
        readonly string _keep;
        public string WebRoot { get; }
        public string AppData => Path.Combine(WebRoot, "App_Data");
        public string BaseUrl { get; }

        public SiteFixture() : this(false) { }

        /// <param name="restartLoop">Start the application again when its process ends, as host/server.sh does.</param>
        protected SiteFixture(bool restartLoop)
        {
            string source = FindWebRoot();
            // The GUID keeps each run, and any directory left from an earlier run, apart.
            string work = Path.Combine(Path.GetTempPath(), "acg-site-" + Guid.NewGuid().ToString("N"));
            _work = work;
            WebRoot = Path.Combine(work, "site");
            CopyTree(source, WebRoot);
            // App_Data starts empty but for the config templates CommonServer copies from.
            Directory.CreateDirectory(AppData);
            foreach (string template in ConfigTemplates)
                File.Copy(Path.Combine(source, "App_Data", template), Path.Combine(AppData, template));
            int http = FreePort(), fcgi = FreePort();
            Directory.CreateDirectory(Path.Combine(work, "temp"));
            string conf = _conf = Path.Combine(work, "nginx.conf");
            // The host config is adapted by plain string replacement, so it depends on its exact
            // literals: .run/ becomes the work directory, nginx-temp/ the temp directory made
            // above, ports 8080 and 9123 the free ones, and the root the copied web root. A
            // literal that does not occur is left unchanged without error.
            File.WriteAllText(conf, File.ReadAllText(Path.Combine(source, "..", "..", "host", "nginx.conf"))
                .Replace(".run/", work + "/").Replace("nginx-temp/", "temp/")
                .Replace("127.0.0.1:8080", "127.0.0.1:" + http).Replace("127.0.0.1:9123", "127.0.0.1:" + fcgi)
                .Replace("root src/AppCompleteGeneric;", "root " + WebRoot + ";"));
            // One command line serves both modes; without the loop, only the text after the
            // program name is passed as arguments.
            string command = "fastcgi-mono-server4 /applications=/:" + WebRoot + " /socket=tcp:127.0.0.1:" + fcgi;
            if (restartLoop)
                File.WriteAllText(_keep = Path.Combine(work, "keep"), "");
            // The loop starts the server again one second after it exits, for as long as the keep
            // file exists; deleting the file ends the loop once the current run stops.
            var fastcgi = restartLoop ? new ProcessStartInfo("bash", "-c \"while [ -f " + _keep + " ]; do " + command + "; sleep 1; done\"") { UseShellExecute = false }
                : new ProcessStartInfo("fastcgi-mono-server4", command.Substring(command.IndexOf(' ') + 1)) { UseShellExecute = false };
            // MONO_IOMAP=all makes Mono match the application's file paths without regard to case
            // or slash direction.
            fastcgi.EnvironmentVariables["MONO_IOMAP"] = "all";
            _fastcgi = Process.Start(fastcgi);
            _nginx = Process.Start(new ProcessStartInfo("nginx", "-c " + conf) { UseShellExecute = false });
            BaseUrl = "http://127.0.0.1:" + http + "/";
            // The first request compiles the site.
            using (var client = NewClient())
            {
                // Up to 120 tries one second apart; a single request may also wait up to the
                // client's three-minute timeout.
                for (int i = 0; i < 120; i++)
                {
                    try
                    {
                        // A non-200 answer simply leads to the next try. A refused connection
                        // surfaces from .Result as an AggregateException and is ignored in the
                        // same way.
                        if (client.GetAsync(BaseUrl + "admin/PingKeepAlive.aspx").Result.StatusCode == HttpStatusCode.OK)
                            return;
                    }
                    catch (AggregateException) { }
                    Thread.Sleep(1000);
                }
            }
            // Reached only after every try has failed; the processes already started are not
            // stopped here.
            throw new InvalidOperationException("the site did not answer at " + BaseUrl);
        }

        /// <summary>A client of its own (cookies kept), that does not follow redirects.</summary>
        public HttpClient NewClient()
        {
            // With redirects off, tests see 302 answers and their Location header. The cookie
            // container keeps a login session for each client.
            var handler = new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() };
            // BaseAddress lets callers pass relative paths such as "/ServiceAdmin.svc".
            return new HttpClient(handler) { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromMinutes(3) };
        }

        public void Dispose()
        {
            if (_keep != null)
            {
                // The keep file is deleted first so the loop starts no new server; pkill -P then
                // kills the loop's children, which include the running server.
                File.Delete(_keep);
                Process.Start("pkill", "-P " + _fastcgi.Id).WaitForExit();
            }
            // nginx's master stops its workers (killing it would leave them running)
            try { Process.Start(new ProcessStartInfo("nginx", "-c " + _conf + " -s stop") { UseShellExecute = false }).WaitForExit(5000); } catch (Exception) { }
            foreach (var p in new[] { _nginx, _fastcgi })
            {
                // Kill also runs on processes that have already exited, and the exceptions this
                // raises are ignored.
                try { p.Kill(); p.WaitForExit(5000); } catch (Exception) { }
            }
            try { Directory.Delete(_work, true); } catch (Exception) { }
        }

        /// <summary>
        /// Only these files from the source App_Data are copied into the otherwise empty one.
        /// </summary>
        static readonly string[] ConfigTemplates =
        {
            "Webservices_NoSSl.config", "Webservices_WithSSl.config",
            "WebServices_SecurityWCFForms.config", "WebServices_SecurityWCFWindows.config",
            "WebServices_SecurityWEBUIForms.config", "WebServices_SecurityWEBUIWindows.config"
        };

        static string FindWebRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the test binaries' directory to the first ancestor that holds
            // src/AppCompleteGeneric/Web.config. If there is none, dir ends as null and the return
            // line throws a NullReferenceException.
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "src", "AppCompleteGeneric", "Web.config")))
                dir = dir.Parent;
            return Path.Combine(dir.FullName, "src", "AppCompleteGeneric");
        }

        /// <summary>
        /// File.Copy does not overwrite, which works because the target tree is new. obj and
        /// App_Data are skipped at every depth, not only at the top.
        /// </summary>
        static void CopyTree(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (var sub in Directory.GetDirectories(from))
            {
                string name = Path.GetFileName(sub);
                if (name != "obj" && name != "App_Data")
                    CopyTree(sub, Path.Combine(to, name));
            }
        }

        static int FreePort()
        {
            // Port 0 lets the system choose a free loopback port. The listener stops at once, so
            // the port is only reported, not held.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}

namespace AppCompleteGeneric.Tests
{
    /// <summary>A site of its own whose application is started again when its process ends (the server's restart).</summary>
    public class RestartingSiteFixture : SiteFixture
    {
        /// <summary>
        /// Passing true makes the base run the server inside the bash restart loop.
        /// </summary>
        public RestartingSiteFixture() : base(true) { }
    }
}
