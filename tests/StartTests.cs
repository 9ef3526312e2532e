using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using AppCompleteGeneric.admin;
using Xunit;

namespace AppCompleteGeneric.Tests
{
    public class StartTests
    {
        // J0: Global.Application_Start sets up logging, routes and the periodic action supervisor,
        // whose timer runs the watch every 3 seconds.
        [Fact]
        public void ApplicationStartLogsTheSupervisorAndRunsTheWatchLoop()
        {
            string logFile = Path.Combine(AppCompleteGenericCommon.Common.GetFilePathToAppData(), "Logs", "AppCompleteGeneric.log");
            // Outside a web host System.Web replaces the configuration system once it starts, so the
            // server's log4net section (Web.config is this test host's config) is read up front.
            LogUsage.InitLogPath(logFile);
            log4net.Config.XmlConfigurator.Configure(new FileInfo(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile));
            typeof(Global).GetMethod("Application_Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new Global(), null);
            int ticks = 0;
            for (int i = 0; i < 60 && ticks < 2; i++)
            {
                Thread.Sleep(500);
                lock (LogUsage.Timings)
                    ticks = LogUsage.Timings.TryGetValue("Watch_MainTimerTick", out var work) ? work.List.Length : 0;
            }
            Assert.True(ticks >= 2, "the watch ran " + ticks + " times in 30 seconds");
            string log = File.ReadAllText(logFile);
            Assert.Contains("*******In OnStart.", log);
            Assert.NotNull(System.Web.Routing.RouteTable.Routes["Default"]);
        }
    }
}
