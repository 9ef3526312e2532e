/*
 * Routes the application's log messages into log4net, copies errors to the Windows Application
 * event log, and keeps process-wide diagnostics and persistence timing statistics. The static
 * constructor hooks CentralLogging to Common.LoggingHook; log4net itself is configured lazily on
 * the first message, and that setup also subscribes to Eco trace output. After InitLogPath
 * registers the PersistenceTiming callbacks, each timing is grouped by name in Timings and queued.
 * PeriodiclyConsolidateTransactionCounts drains that queue into cumulative per-operation totals
 * and, once 15 minutes have passed since the last recorded attempt, ReportTransactionInfo sends
 * them with the server identity from GlobalSettings as one XML element in an asynchronous web
 * request. All state is static and shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Web;
using AppCompleteGenericCommon;
using Eco.Logging;
using Eco.Persistence;
using Eco.Services;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Repository.Hierarchy;

namespace AppCompleteGeneric.admin
{
	public class LogUsage
  {
    private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    /// <summary>
    /// Set at the start of the lazy setup, before configuration runs, so log4net is configured once
    /// and a nested logging call made during setup skips the block.
    /// </summary>
    private static bool loginitdone = false;
    private static Guid _createGuid;
    private static DateTime _createTime;
    private static DateTime _latestUpdate;
    private static long _memUsage;
    private static int _systemCount;
    /// <summary>
    /// Cleared after the first failed event log write, so later errors go only to log4net.
    /// </summary>
    private static bool _assumeEventLogAccessToBetterIntegrateWithSCOM = true;

    /// <summary>
    /// Paths of the root file appenders, filled by the lazy log4net setup; empty until the first
    /// message is logged.
    /// </summary>
    internal static List<string> _theLogfilesOnTheServer = new List<string>();

    static LogUsage()
    {
      // Every message raised through Common.LoggingHook ends up in CentralLogging below.
      AppCompleteGenericCommon.Common.LoggingHook += CentralLogging;
      // Inserted at index 0 so it is the first listener called for each Debug message.
      System.Diagnostics.Debug.Listeners.Insert(0, new ThrowListener());
    }
    /// <summary>
    /// Stores the latest snapshot for GetDiagnostics; the update time is taken from the clock here,
    /// not passed in.
    /// </summary>
    public static void UpdateDiagnostics(Guid createGuid, DateTime createTime, long memUsage, int systemCount)
    {
      _createGuid = createGuid;
      _createTime = createTime;
      _latestUpdate = System.DateTime.Now;
      _memUsage = memUsage;
      _systemCount = systemCount;
    }

    /// <summary>
    /// Uptime is computed from the current clock, e.g. a creation 36 minutes ago shows 0.6 hours,
    /// while the other values stay as of the last UpdateDiagnostics call.
    /// </summary>
    public static List<string> GetDiagnostics()
    {
      List<string> ret = new List<string>();
      ret.Add("***************** DIAG *************** ");
      ret.Add("***************** DiagnoseInfo updated :" + _latestUpdate.ToLongTimeString());
      ret.Add("***************** AppCreateGuid:" + _createGuid.ToString());
      ret.Add("***************** AppCreateTime " + _createTime.ToLongTimeString() + " UpTime in Hours: " + (System.DateTime.Now - _createTime).TotalHours.ToString());
      ret.Add("***************** MemoryUseage: " + _memUsage.ToString());
      ret.Add("***************** SystemsInUse: " + _systemCount.ToString());
      ret.Add("***************** A0 EcoSpaces Free/Taken " + EcoSpaceGenericx.RunningModelEcoSpaceBase.FreeEcoSpaceCount.ToString() + "/" + EcoSpaceGenericx.RunningModelEcoSpaceBase.TakenEcoSpaceCount.ToString());
      ret.Add("***************** A1 EcoSpaces Free/Taken " + EcoSpaceGenericx.RunningModelEcoSpaceBase.FreeEcoSpaceCount.ToString() + "/" + EcoSpaceGenericx.RunningModelEcoSpaceBase.TakenEcoSpaceCount.ToString());
      ret.Add("***************** A2 EcoSpaces Free/Taken " + EcoSpaceGenericx.RunningModelEcoSpaceBase.FreeEcoSpaceCount.ToString() + "/" + EcoSpaceGenericx.RunningModelEcoSpaceBase.TakenEcoSpaceCount.ToString());
      ret.Add("***************** DIAG END *************** ");
      return ret;
    }

    /// <summary>
    /// Debug messages and messages without an exception go straight to log4net; only non-debug
    /// messages with an exception are also timed and copied to the event log.
    /// </summary>
    public static void CentralLogging(object sender, LoggingEventArgs args)
    {
      if (args.Debug)
        CentralLogging(args.Message, args.E, args.Debug);
      else
      {
        if (args.E != null)
        {
          // The name ExceptionLog ends with none of the suffixes
          // PeriodiclyConsolidateTransactionCounts looks for, so this timing never adds to the
          // reported totals.
          using (new PersistenceTiming ("ExceptionLog"))
          {
            CentralLogging(args.Message, args.E, args.Debug);
          }
          if (_assumeEventLogAccessToBetterIntegrateWithSCOM)
          {
            try
            {
              using (EventLog eventLog = new System.Diagnostics.EventLog("Application"))
              {
                eventLog.Source = "MDrivenServer";
                // The entry joins the server URL, the message, and the exception's message and
                // stack trace, separated by line breaks.
                eventLog.WriteEntry(
                  "MDrivenServer " + Common.GetMDrivenServerUrl()
                  + " " + args.Message + "\r\n" + args.E.Message + "\r\n" + args.E.StackTrace,
                  EventLogEntryType.Error);
              }
            }
            catch (Exception exception)
            {
              // Goes through the private overload, which never touches the event log, and the flag
              // below stops further attempts for the life of the process.
              CentralLogging("EventLog Write error", exception, true);
              _assumeEventLogAccessToBetterIntegrateWithSCOM = false;
            }
          }
        }
        else
          CentralLogging(args.Message, args.E, args.Debug);
      }
    }
    /// <summary>
    /// Exceptions are written at Error level with any OCL expression and a call stack; other
    /// messages at Debug or Info, depending on the flag.
    /// </summary>
    private static void CentralLogging(string message, Exception e, bool debug)
    {
      if (!loginitdone)
      {
        loginitdone = true;
        // Removing before adding keeps a single subscription even if this block ran again.
        Eco.Logging.EcoListener.Singleton.OnTraceLog -= Singleton_OnTraceLog;
        Eco.Logging.EcoListener.Singleton.OnTraceLog += Singleton_OnTraceLog;
        // Reads the log4net section from the application configuration; a LogFilePath set by
        // InitLogPath is already in GlobalContext at this point if InitLogPath ran first.
        XmlConfigurator.Configure();
        Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
        foreach (log4net.Appender.IAppender appender in hierarchy.Root.Appenders)
        {
          if (appender is FileAppender)
          {
            FileAppender fileAppender = (FileAppender)appender;
            _theLogfilesOnTheServer.Add(fileAppender.File);
            // ActivateOptions applies the appender's current settings again after configuration;
            // the path is recorded for GettheLogfilesOnTheServer.
            fileAppender.ActivateOptions();
          }
        }

      }
      if (e != null)
      {
        string messageString = "";
        // For OCL errors the failing expression is put on its own line in the message.
        if (e is Eco.Exceptions.EcoOclErrorException)
        {
          messageString += System.Environment.NewLine
                + (e as Eco.Exceptions.EcoOclErrorException).Expression;
        }
        string errorMessage = "";
        // Without a stack trace, as for an exception created but never thrown, the call stack
        // reads Not available.
        if (e.StackTrace != null)
          errorMessage = System.Diagnostics.ExceptionExtensions.ToStringDemystified (e);
        else
          errorMessage = "Not available.";
        log.Error("EXCEPTION: " + message + System.Environment.NewLine + messageString + System.Environment.NewLine + "CALLSTACK:" + System.Environment.NewLine + errorMessage);
      }
      else
      {
        if (debug)
          log.Debug(message);
        else
          log.Info(message);
      }
    }

    private static void Singleton_OnTraceLog(object sender, Eco.Logging.TraceEventArgs e)
    {
      // Eco trace events are logged at Debug level, prefixed with their category.
      CentralLogging(e.Category.ToString() + " " + e.Message, null, true);
    }

    public static void InitLogPath(string p)
    {
      // Should run before the first logged message so the lazy configuration sees the path; the
      // callbacks are removed before being added so repeated calls subscribe once.
      log4net.GlobalContext.Properties["LogFilePath"] = p;
      PersistenceTiming.TimingCreateCallback -= PersistenceTiming_TimingCallbackStart;
      PersistenceTiming.TimingCreateCallback += PersistenceTiming_TimingCallbackStart;
      PersistenceTiming.TimingCallback -= PersistenceTiming_TimingCallback;
      PersistenceTiming.TimingCallback += PersistenceTiming_TimingCallback;
    }

    /// <summary>
    /// returns the logfiles
    /// </summary>
    public static List<string> GettheLogfilesOnTheServer()
    {
      // Returns the live list, not a copy.
      return _theLogfilesOnTheServer;
    }

    #region PersistenceTimings
    /// <summary>
    /// One WorkInfo per timing name, created on first use and guarded by locking this dictionary.
    /// </summary>
    static Dictionary<string, WorkInfo> _timings = new Dictionary<string, WorkInfo>();

    public static Dictionary<string, WorkInfo> Timings
    {
      get { return _timings; }
    }


    private static void PersistenceTiming_TimingCallbackStart(object sender, TimingCallbackArgs e)
    {
      PersistenceTiming_TimingCallback_Common(sender, e, true);
    }

    private static void PersistenceTiming_TimingCallback(object sender, TimingCallbackArgs e)
    {
      PersistenceTiming_TimingCallback_Common(sender, e, false);
    }
    /// <summary>
    /// Both the creation and the completion callbacks land here, and each one also queues the
    /// timing for the next consolidation; locks are taken in the order _timings, then
    /// _unconsolidatedTransactions.
    /// </summary>
    private static void PersistenceTiming_TimingCallback_Common(object sender, TimingCallbackArgs e, bool isStart)
    {
      lock (_timings)
      {
        WorkInfo ts;
        if (!_timings.TryGetValue(e.PersistenceTiming.Name, out ts))
        {
          ts = new WorkInfo();
          _timings.Add(e.PersistenceTiming.Name, ts);
        }
        ts.Add(e.PersistenceTiming, isStart);
        lock (_unconsolidatedTransactions)
        {
          _unconsolidatedTransactions.Add(e.PersistenceTiming);
        }
      }
    }
    /// <summary>
    /// Timings waiting to be folded into _consolidatedTransactions.
    /// </summary>
    static List<PersistenceTiming> _unconsolidatedTransactions = new List<PersistenceTiming>();
    /// <summary>
    /// Cumulative totals per operation since process start; never reset, so each report carries
    /// running totals.
    /// </summary>
    static Dictionary<string, int> _consolidatedTransactions = new Dictionary<string, int>();
    /// <summary>
    /// Stamped after successful, skipped, failed and unparseable reports alike, so it limits how
    /// often reports are tried; MinValue makes the first consolidation report.
    /// </summary>
    static DateTime _lastSuccessfullTransactionInfoCall = DateTime.MinValue;
    /// <summary>
    /// True while a request is in flight; ReportTransactionInfo returns at once while it is set.
    /// </summary>
    static bool _currentlywaitingfortransinfo;
    /// <summary>
    /// Attribute text of the last report answered with parseable XML; identical text is not sent
    /// again.
    /// </summary>
    static string _lastsenttransinfo;
    public const string _guidOfPortalMDrivenNet = "f9bae88c-b82c-4cc7-9049-95f21b1e028d";
    /// <summary>
    /// Process start in UTC, sent as starttime.
    /// </summary>
    static DateTime _starttime = DateTime.UtcNow;

    public static void PeriodiclyConsolidateTransactionCounts(int classcountA0, int viewcountA0)
    {
      List<PersistenceTiming> l;
      // The queue is swapped for a new list under the lock, so callbacks keep queuing while the
      // old list is counted without holding the lock.
      lock (_unconsolidatedTransactions)
      {
        l = _unconsolidatedTransactions;
        _unconsolidatedTransactions = new List<PersistenceTiming>();
      }
      foreach (var pt in l)
      {
        // Maps by name suffix, e.g. a timing named Customer_Fetch adds to Fetch; the suffixes do
        // not overlap, and names matching none are dropped.
        if (pt.Name.EndsWith("_Fetch"))
          AddTransactions(pt, "Fetch");
        else
          if (pt.Name.EndsWith("_FetchDatablockWithCondition"))
          AddTransactions(pt, "FetchDatablockWithCondition");
        else
          if (pt.Name.EndsWith("_FetchIDListWithCondition"))
          AddTransactions(pt, "FetchIDListWithCondition");
        else
            if (pt.Name.EndsWith("_GetChangesSince"))
          AddTransactions(pt, "GetChangesSince");
        else
              if (pt.Name.EndsWith("_Update"))
          AddTransactions(pt, "Update");
      }
      l.Clear();

      // Example: with the last stamp at 10:00, calls before 10:15 only consolidate, and the first
      // call after that reports.
      if (DateTime.Now - _lastSuccessfullTransactionInfoCall > TimeSpan.FromMinutes(15))
      {
        ReportTransactionInfo(classcountA0, viewcountA0);
      }
    }

    private static void ReportTransactionInfo(int classcountA0, int viewcountA0)
    {
      // Returns while a request is pending; for the server whose guid equals
      // _guidOfPortalMDrivenNet it only stamps the time and sends nothing.
      if (_currentlywaitingfortransinfo)
        return;
      if (GetGlobalSettingsGuid() == _guidOfPortalMDrivenNet)
      {
        _lastSuccessfullTransactionInfoCall = System.DateTime.Now;
        return;
      }
      WebClient wc = new WebClient();
      // Each GetAttrib adds name='value' plus a space, e.g. GetAttrib("url", "x") gives url='x' ,
      // so the pieces form the attribute list of one XML element.
      string transinfo = GetTransactionsInfo() +
      GetAttrib("classcountA0", classcountA0.ToString()) +
                      GetAttrib("viewcountA0", viewcountA0.ToString()) +
        GetAttrib("url", Common.GetMDrivenServerUrl()) +
        GetAttrib("version", "7.2.0.16257") +
        GetAttrib("GSGuid", GetGlobalSettingsGuid()) +
        GetAttrib("GSName", GetGlobalSettingsServerName()) +
        GetAttrib("user", Environment.UserDomainName + "/" + Environment.UserName);

      // Runs when the asynchronous request ends; it clears the pending flag and disposes the
      // client in every outcome.
      wc.DownloadStringCompleted += (o, args) =>
      {
        _currentlywaitingfortransinfo = false;
        wc.Dispose();
        if (args.Error == null && !args.Cancelled)
        {
          try
          {

            string val = ((string)args.Result);
            // Strips one pair of enclosing double quotes, e.g. "<ok/>" becomes <ok/>; strings of
            // length 2 or less stay as they are.
            if (val.Length > 2 && val[0] == '"' && val[val.Length - 1] == '"')
              val = val.Substring(1, val.Length - 2);
            // Only a reply that parses as XML records transinfo as sent; a parse failure stamps
            // the time but keeps the old text, so the same totals go out next round.
            var xdoc = System.Xml.Linq.XDocument.Parse(val);
            if (xdoc.Root != null)
            {
            }
            _lastSuccessfullTransactionInfoCall = System.DateTime.Now;
            _lastsenttransinfo = transinfo;
          }
          catch
          {
            _lastSuccessfullTransactionInfoCall = System.DateTime.Now;
          }
        }
        else
        {
          // A cancelled request with no error leaves the stamp unchanged, so the next
          // consolidation tries again.
          if (args.Error != null)
          {
            Common.CentralLogging("TransactionInfo No success, maybe behind firewall:" + args.Error.Message);
            _lastSuccessfullTransactionInfoCall = System.DateTime.Now;
          }
        }
      };
      // Unchanged totals and identity skip the request but still stamp the time; datetime and
      // starttime are added after this comparison, so they never count as a change.
      if (transinfo != _lastsenttransinfo)
      {
        string downloadurl = "https://portal.vendor.example/api/CheckTransactions?xml=<root " +
             transinfo +
                  GetAttrib("datetime", System.DateTime.UtcNow.ToString("yyMMddHHmmss")) +
                  GetAttrib("starttime", _starttime.ToString("yyMMddHHmmss")) +
              "/>";
        // Set before starting so that overlapping calls return early until the completion handler
        // clears it.
        _currentlywaitingfortransinfo = true;
        Common.CentralLogging("TransactionInfo " + downloadurl);
        wc.DownloadStringAsync(new Uri(downloadurl));
      }
      else
      {
        wc.Dispose();
        _lastSuccessfullTransactionInfoCall = System.DateTime.Now;
      }
    }

    

    private static string GetGlobalSettingsServerName()
    {
      EnsureGSValues();
      return _gsname;
    }

    /// <summary>
    /// use sparingly! changes the identity of the server
    /// </summary>
    public static void SetNewGSGuid(string gsguid)
    {
      // Guid.Parse throws on malformed input before anything is saved, and the finally block still
      // returns the borrowed space.
      AppCompleteAdminEcoSpace ecoSpaceAdmin = AppCompleteAdminEcoSpace.Borrow(true);
      try
      {
        ecoSpaceAdmin.Active = true;

        GlobalSettings gs = EcoServiceHelper.GetOclService(ecoSpaceAdmin).Evaluate("GlobalSettings.oclSingleton").GetValue<GlobalSettings>();
        gs.Guid = Guid.Parse(gsguid);

        ecoSpaceAdmin.UpdateDatabase();
        // The cached guid and the unique id file are updated only after the database save
        // succeeds.
        _gsguid = gs.Guid.ToString();
        CommonServer.ReCreateUniqueIdFile(_gsguid);
      }
      finally
      {
        AppCompleteAdminEcoSpace.BorrowedReturn(ecoSpaceAdmin);
      }
    }


    /// <summary>
    /// Set only after a complete load, so a failure inside EnsureGSValues is retried on the next
    /// call.
    /// </summary>
    static bool _gsValuesInitiated = false;
    static string _gsname;
    static string _gsguid;

    /// <summary>
    /// Loads the server name and guid once from the GlobalSettings singleton in a borrowed admin
    /// space, which is returned in finally.
    /// </summary>
    static void EnsureGSValues()
    {
      if (_gsValuesInitiated)
        return;
      AppCompleteAdminEcoSpace ecoSpaceAdmin = AppCompleteAdminEcoSpace.Borrow(true);
      try
      {
        ecoSpaceAdmin.Active = true;
        GlobalSettings gs = EcoServiceHelper.GetOclService(ecoSpaceAdmin).Evaluate("GlobalSettings.oclSingleton").GetValue<GlobalSettings>();
        _gsname = gs.NameOfServer;
        string _gsguidunique = CommonServer.EnsureUniqueIdFile();
        // Unless the stored guid equals _guidOfPortalMDrivenNet, the id from
        // CommonServer.EnsureUniqueIdFile wins: a differing stored guid is overwritten and saved.
        if (_guidOfPortalMDrivenNet != gs.Guid.ToString())
          if (gs.Guid.ToString() != _gsguidunique)
          {
            gs.Guid = Guid.Parse(_gsguidunique);
            ecoSpaceAdmin.UpdateDatabase();
          }
        _gsguid = gs.Guid.ToString();
        _gsValuesInitiated = true;
      }
      finally
      {
        AppCompleteAdminEcoSpace.BorrowedReturn(ecoSpaceAdmin);
      }
    }

    private static string GetGlobalSettingsGuid()
    {
      EnsureGSValues();
      return _gsguid;
    }

    private static string GetAttrib(string v1, string v2)
    {
      return v1 + "='" + v2 + "' ";
    }

    private static string GetTransactionsInfo()
    {
      string ret = "";
      DoOneTransactionInfo("Fetch", ref ret);
      DoOneTransactionInfo("FetchDatablockWithCondition", ref ret);
      DoOneTransactionInfo("FetchIDListWithCondition", ref ret);
      DoOneTransactionInfo("GetChangesSince", ref ret);
      DoOneTransactionInfo("Update", ref ret);
      return ret;
    }

    /// <summary>
    /// Appends identifier='count' and a space; a missing entry counts as 0, so all five names
    /// always appear, e.g. Fetch='15' FetchDatablockWithCondition='0'.
    /// </summary>
    private static void DoOneTransactionInfo(string identifier, ref string s)
    {
      int v;
      lock (_consolidatedTransactions)
      {
        if (!_consolidatedTransactions.TryGetValue(identifier, out v))
        {
          v = 0;
        }
      }
      s = s + identifier + "='" + v.ToString() + "' ";
    }

    /// <summary>
    /// Update sums input sizes and the other operations sum result sizes, e.g. two Fetch timings
    /// with ResultSize 10 and 5 add 15.
    /// </summary>
    private static void AddTransactions(PersistenceTiming pt, string name)
    {
      lock (_consolidatedTransactions)
      {
        if (!_consolidatedTransactions.ContainsKey(name))
        {
          _consolidatedTransactions.Add(name, 0);
        }
        if (name == "Update")
          _consolidatedTransactions[name] += pt.InputSize;
        else
        _consolidatedTransactions[name] += pt.ResultSize;
      }
    }

    #endregion


  }
}
