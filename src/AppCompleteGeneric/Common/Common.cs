using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using MDriven.MDrivenServer;

namespace AppCompleteGenericCommon
{
    /// <summary>
    /// Message of one CentralLogging call, handed to the LoggingHook subscribers (LogUsage writes
    /// it through log4net).
    /// </summary>
    public class LoggingEventArgs : EventArgs
    {
        public LoggingEventArgs(string message, Exception e, bool debug)
        {
            Message = message ?? "";
            E = e;
            Debug = debug;
            Time = DateTime.Now;
        }

        public string Message { get; private set; }
        public Exception E { get; private set; }
        public bool Debug { get; private set; }
        public DateTime Time { get; private set; }
    }

    /// <summary>
    /// Process-wide services shared by the server's pages, services and the background watch:
    /// central logging, the App_Data folder, the server's own url and SSL mode, the embedded admin
    /// database, app slot identities, checksums, file mirroring, temp folders and remembered errors.
    /// </summary>
    public static class Common
    {
        static readonly DateTime _startTime = DateTime.Now;
        static AppBridge _appBridge;

        #region Logging

        static readonly object _logLock = new object();
        static EventHandler<LoggingEventArgs> _loggingHook;
        // Messages logged before anybody listens are kept and handed to the first subscriber, so
        // the first lines of a start are not lost.
        static readonly List<LoggingEventArgs> _earlyMessages = new List<LoggingEventArgs>();
        const int MaxEarlyMessages = 500;

        [ThreadStatic]
        static List<Action<string, Exception>> _threadListeners;

        [ThreadStatic]
        static string _jobOnThisThread;

        /// <summary>
        /// "slot:job" of the server-side job running on this thread (null when none). Each line it
        /// logs then holds the job's name as the third ':' part of its message, where the log
        /// page's job filter reads it: "JOB:slot:job:message", and "slot:job:message" for an
        /// exception, whose message LogUsage writes after "EXCEPTION: ".
        /// </summary>
        public static string JobOnThisThread
        {
            get { return _jobOnThisThread; }
            set { _jobOnThisThread = value; }
        }

        /// <summary>
        /// Raised for every CentralLogging call. Messages logged while no one listened are kept
        /// (the latest 500) and raised before the next message once someone listens.
        /// </summary>
        public static event EventHandler<LoggingEventArgs> LoggingHook
        {
            add
            {
                // The kept messages go out with the next CentralLogging call, not here: a
                // subscriber typically finishes its own setup (log file path) after subscribing.
                lock (_logLock)
                {
                    _loggingHook += value;
                }
            }
            remove
            {
                lock (_logLock)
                {
                    _loggingHook -= value;
                }
            }
        }

        public static void CentralLogging(string message)
        {
            Log(new LoggingEventArgs(message, null, false));
        }

        public static void CentralLogging(Exception e)
        {
            Log(new LoggingEventArgs(e != null ? e.Message : "", e, false));
        }

        public static void CentralLogging(string message, Exception e)
        {
            Log(new LoggingEventArgs(message, e, false));
        }

        public static void CentralLogging(string message, bool debug)
        {
            Log(new LoggingEventArgs(message, null, debug));
        }

        public static void CentralLogging(string message, Exception e, bool debug)
        {
            Log(new LoggingEventArgs(message, e, debug));
        }

        /// <summary>
        /// While the returned object is not disposed, every CentralLogging call made on this thread
        /// is also given to the listener (a manual run of a server-side job shows its log this way).
        /// </summary>
        public static IDisposable CaptureLogOnThisThread(Action<string, Exception> listener)
        {
            if (_threadListeners == null)
                _threadListeners = new List<Action<string, Exception>>();
            _threadListeners.Add(listener);
            return new ThreadListenerScope(listener);
        }

        class ThreadListenerScope : IDisposable
        {
            Action<string, Exception> _listener;

            public ThreadListenerScope(Action<string, Exception> listener)
            {
                _listener = listener;
            }

            public void Dispose()
            {
                if (_listener != null && _threadListeners != null)
                    _threadListeners.Remove(_listener);
                _listener = null;
            }
        }

        static void Log(LoggingEventArgs args)
        {
            EventHandler<LoggingEventArgs> hook;
            LoggingEventArgs[] backlog = null;
            var listenerArgs = args;
            if (_jobOnThisThread != null)
                args = new LoggingEventArgs((args.E == null ? "JOB:" : "") + _jobOnThisThread + ":" + args.Message, args.E, args.Debug);
            lock (_logLock)
            {
                hook = _loggingHook;
                if (hook == null)
                {
                    if (_earlyMessages.Count >= MaxEarlyMessages)
                        _earlyMessages.RemoveAt(0);
                    _earlyMessages.Add(args);
                }
                else if (_earlyMessages.Count > 0)
                {
                    backlog = _earlyMessages.ToArray();
                    _earlyMessages.Clear();
                }
            }
            if (hook == null)
            {
                // Nobody listens yet: the trace output at least shows the line.
                System.Diagnostics.Trace.WriteLine(args.Message + (args.E != null ? " " + args.E.Message : ""));
            }
            else
            {
                if (backlog != null)
                {
                    foreach (var early in backlog)
                        SafeInvoke(hook, early);
                }
                SafeInvoke(hook, args);
            }

            var listeners = _threadListeners;
            if (listeners != null && listeners.Count > 0)
            {
                foreach (var l in listeners.ToArray())
                {
                    try
                    {
                        l(listenerArgs.Message, listenerArgs.E);
                    }
                    catch
                    {
                        // a failing listener must not break the caller that only wanted to log
                    }
                }
            }
        }

        static void SafeInvoke(EventHandler<LoggingEventArgs> hook, LoggingEventArgs args)
        {
            try
            {
                hook(null, args);
            }
            catch (Exception x)
            {
                // Logging must never throw into the caller.
                try
                {
                    System.Diagnostics.Trace.WriteLine("CentralLogging failed: " + x.Message + " for: " + args.Message);
                }
                catch
                {
                }
            }
        }

        #endregion

        #region Remembered errors and url history

        const int MaxRemembered = 50;
        static readonly List<string> _rememberedErrors = new List<string>();
        static readonly List<string> _urlHistory = new List<string>();

        /// <summary>
        /// Keeps the message (with its time) for the status page; the oldest go when more than 50
        /// are kept. The message is also logged.
        /// </summary>
        public static void RememberThisError(string error)
        {
            lock (_rememberedErrors)
            {
                _rememberedErrors.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + error);
                while (_rememberedErrors.Count > MaxRemembered)
                    _rememberedErrors.RemoveAt(0);
            }
            CentralLogging("RememberThisError: " + error);
        }

        public static string[] GetRememberdErros()
        {
            lock (_rememberedErrors)
            {
                return _rememberedErrors.ToArray();
            }
        }

        /// <summary>
        /// Every url the server has taken as its own, with the time it was first seen.
        /// </summary>
        public static string[] GetUrlHistory()
        {
            lock (_urlHistory)
            {
                return _urlHistory.ToArray();
            }
        }

        #endregion

        #region App state

        static string _appName = "";
        static volatile bool _shutDownAndKillEverything;

        /// <summary>
        /// Name of this server (GlobalSettings.NameOfServer once a page has read it).
        /// </summary>
        public static string AppName
        {
            get { return _appName; }
            set { _appName = value ?? ""; }
        }

        /// <summary>
        /// Set when the server is being restarted: the background loop stops doing work.
        /// </summary>
        public static bool ShutDownAndKillEverything
        {
            get { return _shutDownAndKillEverything; }
            set { _shutDownAndKillEverything = value; }
        }

        /// <summary>
        /// Time of the latest major change (a model upload); MinValue until one happened.
        /// </summary>
        public static DateTime MajorEventOccuredTime { get; set; } = DateTime.MinValue;

        public static string GetAppTitle()
        {
            NoteCurrentRequest();
            if (string.IsNullOrEmpty(AppName))
                return "AppCompleteGeneric";
            return AppName + " - AppCompleteGeneric";
        }

        public static string GetServerRestartedTimeAsString()
        {
            return " restarted " + _startTime.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// The bridge gives this class what only the hosting application knows (paths, the request
        /// being served). CommonServer installs it once per app start.
        /// </summary>
        public static void InstallAppBridge(AppBridge appBridge)
        {
            _appBridge = appBridge;
        }

        static AppBridge Bridge
        {
            get
            {
                if (_appBridge == null)
                    _appBridge = new AppBridge();
                return _appBridge;
            }
        }

        #endregion

        #region Paths and temp folders

        /// <summary>
        /// The web root's App_Data folder (created when missing). Outside a web host it is
        /// App_Data under the application's base directory.
        /// </summary>
        public static string GetFilePathToAppData()
        {
            NoteCurrentRequest();
            string path = Bridge.MapPath("~/App_Data");
            if (string.IsNullOrEmpty(path))
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data");
            path = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            try
            {
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);
            }
            catch
            {
                // a read-only location still gives the path; the caller's file access reports it
            }
            return path;
        }

        static string _tempDirectoryPath;

        public static void InstallTempDirectoryPath(string path)
        {
            _tempDirectoryPath = path;
            try
            {
                if (!string.IsNullOrEmpty(path) && !Directory.Exists(path))
                    Directory.CreateDirectory(path);
            }
            catch (Exception x)
            {
                CentralLogging("InstallTempDirectoryPath " + path, x);
            }
        }

        /// <summary>
        /// The folder where models are unpacked and their code built (App_Data/TempDir once the
        /// app has started; the system temp folder before that). Created when missing.
        /// </summary>
        public static string DirectoryForTempAss()
        {
            string path = _tempDirectoryPath;
            if (string.IsNullOrEmpty(path))
                path = Path.Combine(Path.GetTempPath(), "AppCompleteGenericTemp");
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Removes the tmp* folders and files that earlier failed unpacking left in the folder.
        /// Anything in use is left for the next time.
        /// </summary>
        public static void OldVersionsTmpXXFilesCleanUp(string directorypath)
        {
            if (string.IsNullOrEmpty(directorypath) || !Directory.Exists(directorypath))
                return;
            foreach (var dir in Directory.GetDirectories(directorypath, "tmp*"))
            {
                try
                {
                    Directory.Delete(dir, true);
                }
                catch (Exception x)
                {
                    CentralLogging("OldVersionsTmpXXFilesCleanUp could not remove " + dir + ": " + x.Message);
                }
            }
            foreach (var file in Directory.GetFiles(directorypath, "tmp*.tmp"))
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception x)
                {
                    CentralLogging("OldVersionsTmpXXFilesCleanUp could not remove " + file + ": " + x.Message);
                }
            }
        }

        /// <summary>
        /// Makes destdir a copy of sourcedir (sub folders included): new and changed files are
        /// copied, files no longer in the source are removed. Each change is one line in log.
        /// A missing source leaves the destination as it is.
        /// </summary>
        public static void MirrorFilesFrom(string sourcedir, string destdir, out List<string> log)
        {
            log = new List<string>();
            if (string.IsNullOrEmpty(sourcedir) || !Directory.Exists(sourcedir))
            {
                log.Add("Mirror: no source folder " + sourcedir + " - nothing mirrored");
                return;
            }
            Directory.CreateDirectory(destdir);
            MirrorOneFolder(Path.GetFullPath(sourcedir), Path.GetFullPath(destdir), log);
        }

        static void MirrorOneFolder(string sourcedir, string destdir, List<string> log)
        {
            var sourceFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var sf in Directory.GetFiles(sourcedir))
            {
                var name = Path.GetFileName(sf);
                sourceFiles.Add(name);
                var df = Path.Combine(destdir, name);
                try
                {
                    if (!File.Exists(df))
                    {
                        File.Copy(sf, df);
                        log.Add("Mirror: added " + df);
                    }
                    else if (!SameContent(sf, df))
                    {
                        File.Copy(sf, df, true);
                        log.Add("Mirror: updated " + df);
                    }
                }
                catch (Exception x)
                {
                    log.Add("Mirror: failed to copy " + sf + " to " + df + ": " + x.Message);
                }
            }
            foreach (var df in Directory.GetFiles(destdir))
            {
                if (!sourceFiles.Contains(Path.GetFileName(df)))
                {
                    try
                    {
                        File.Delete(df);
                        log.Add("Mirror: removed " + df);
                    }
                    catch (Exception x)
                    {
                        log.Add("Mirror: failed to remove " + df + ": " + x.Message);
                    }
                }
            }
            var sourceDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var sd in Directory.GetDirectories(sourcedir))
            {
                var name = Path.GetFileName(sd);
                sourceDirs.Add(name);
                var dd = Path.Combine(destdir, name);
                Directory.CreateDirectory(dd);
                MirrorOneFolder(sd, dd, log);
            }
            foreach (var dd in Directory.GetDirectories(destdir))
            {
                if (!sourceDirs.Contains(Path.GetFileName(dd)))
                {
                    try
                    {
                        Directory.Delete(dd, true);
                        log.Add("Mirror: removed folder " + dd);
                    }
                    catch (Exception x)
                    {
                        log.Add("Mirror: failed to remove folder " + dd + ": " + x.Message);
                    }
                }
            }
        }

        static bool SameContent(string a, string b)
        {
            var fa = new FileInfo(a);
            var fb = new FileInfo(b);
            if (fa.Length != fb.Length)
                return false;
            return ChecksumOfBytes(File.ReadAllBytes(a)) == ChecksumOfBytes(File.ReadAllBytes(b));
        }

        #endregion

        #region Checksums

        /// <summary>
        /// Hex SHA-256 of the bytes ("" for null).
        /// </summary>
        public static string ChecksumOfBytes(byte[] data)
        {
            if (data == null)
                return "";
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(data);
                var sb = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// tocheck is the checksum of data; tosave is the checksum stored in checksumfile by an
        /// earlier ChecksumByteArray_Write ("" when there is none). Equal values mean the bytes were
        /// handled before.
        /// </summary>
        public static void ChecksumByteArray_Read(ref byte[] data, out string tocheck, out string tosave, string checksumfile)
        {
            tocheck = ChecksumOfBytes(data);
            tosave = "";
            try
            {
                if (File.Exists(checksumfile))
                {
                    var doc = XDocument.Load(checksumfile);
                    var attr = doc.Root != null ? doc.Root.Attribute("checksum") : null;
                    if (attr != null)
                        tosave = attr.Value;
                }
            }
            catch (Exception x)
            {
                CentralLogging("ChecksumByteArray_Read could not read " + checksumfile + ": " + x.Message);
                tosave = "";
            }
        }

        public static void ChecksumByteArray_Write(string checksum, string checksumfile)
        {
            var doc = new XDocument(new XElement("root",
                new XAttribute("checksum", checksum ?? ""),
                new XAttribute("written", DateTime.UtcNow.ToString("yyyyMMdd HH:mm:ss"))));
            var dir = Path.GetDirectoryName(checksumfile);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            doc.Save(checksumfile);
        }

        #endregion

        #region Embedded admin database

        /// <summary>
        /// VistaDB is used instead of SQL Compact when App_Data holds UseVistaDBIfThisFileExists.xml.
        /// </summary>
        public static bool GetEmbeddedDBIsVistaDBNotCompact()
        {
            return File.Exists(Path.Combine(GetFilePathToAppData(), "UseVistaDBIfThisFileExists.xml"));
        }

        public static string GetEmbeddedDBFilePath()
        {
            if (GetEmbeddedDBIsVistaDBNotCompact())
                return Path.Combine(GetFilePathToAppData(), "DatabaseVistaDB.vdb6");
            return Path.Combine(GetFilePathToAppData(), "DatabaseCompact.sdf");
        }

        /// <summary>
        /// Connection string of the admin database file in App_Data, in the same form
        /// CommonServer.CreateAdminDB uses.
        /// </summary>
        public static string GetConnectionStringToEmbeddedDB()
        {
            return "Data Source='" + GetEmbeddedDBFilePath() + "'; LCID=1033; Case Sensitive = TRUE";
        }

        #endregion

        #region Database identities

        /// <summary>
        /// "A0", "a1", "AppSlot2", "PServer40", "Admin", a name ending with a slot ("...A0"), or
        /// the number of the slot. Anything else gives DatabaseIdentity.Invalid.
        /// </summary>
        public static DatabaseIdentity GetDatabaseIdFromString(string s)
        {
            // services that only ask for slots (Web API, WCF) also tell the server its url
            NoteCurrentRequest();
            if (string.IsNullOrWhiteSpace(s))
                return DatabaseIdentity.Invalid;
            var t = s.Trim();
            DatabaseIdentity result;
            if (Enum.TryParse(t, true, out result) && Enum.IsDefined(typeof(DatabaseIdentity), result))
                return result;
            var u = t.ToUpperInvariant();
            if (u.EndsWith("A0")) return DatabaseIdentity.A0;
            if (u.EndsWith("A1")) return DatabaseIdentity.A1;
            if (u.EndsWith("A2")) return DatabaseIdentity.A2;
            if (u.EndsWith("ADMIN") || u == "IN") return DatabaseIdentity.Admin;
            return DatabaseIdentity.Invalid;
        }

        /// <summary>
        /// The short name of an identity: "A0", "A1", "A2", "Admin" (or "Invalid"). Use this rather
        /// than ToString, since several names share one value.
        /// </summary>
        public static string GetDatabaseIdAsString(DatabaseIdentity dbid)
        {
            switch (dbid)
            {
                case DatabaseIdentity.A0: return "A0";
                case DatabaseIdentity.A1: return "A1";
                case DatabaseIdentity.A2: return "A2";
                case DatabaseIdentity.Admin: return "Admin";
                default: return "Invalid";
            }
        }

        /// <summary>
        /// The app slots a model can be deployed to.
        /// </summary>
        public static DatabaseIdentity[] GetDBIdentitiesAsArray()
        {
            return new[] { DatabaseIdentity.A0, DatabaseIdentity.A1, DatabaseIdentity.A2 };
        }

        #endregion

        #region Server url and SSL

        static string _learnedServerUrl = "";
        static string _hardServerUrlCache;
        static DateTime _hardServerUrlFileTime = DateTime.MinValue;

        /// <summary>
        /// The url this server is reached at, e.g. "https://host/app" (no trailing slash).
        /// App_Data/HardServerUrl.xml (root attribute url, or the root's text) decides when present;
        /// otherwise the url of the requests served. "" until known.
        /// </summary>
        public static string GetMDrivenServerUrl()
        {
            NoteCurrentRequest();
            var hard = GetHardServerUrl();
            if (!string.IsNullOrEmpty(hard))
                return hard;
            return _learnedServerUrl;
        }

        static string GetHardServerUrl()
        {
            try
            {
                var fn = Path.Combine(GetFilePathToAppData(), "HardServerUrl.xml");
                if (!File.Exists(fn))
                {
                    _hardServerUrlCache = null;
                    return null;
                }
                var t = File.GetLastWriteTimeUtc(fn);
                if (_hardServerUrlCache != null && t == _hardServerUrlFileTime)
                    return _hardServerUrlCache;
                var doc = XDocument.Load(fn);
                string url = null;
                if (doc.Root != null)
                {
                    var attr = doc.Root.Attribute("url");
                    url = attr != null ? attr.Value : doc.Root.Value;
                }
                url = (url ?? "").Trim().TrimEnd('/');
                _hardServerUrlCache = url;
                _hardServerUrlFileTime = t;
                NoteUrl(url);
                return url;
            }
            catch (Exception x)
            {
                RememberThisError("HardServerUrl.xml could not be read: " + x.Message);
                return null;
            }
        }

        /// <summary>
        /// Takes the url of the request being served (if any) as the server's url.
        /// </summary>
        static void NoteCurrentRequest()
        {
            string url;
            try
            {
                url = Bridge.GetCurrentRequestBaseUrl();
            }
            catch
            {
                url = null;
            }
            if (!string.IsNullOrEmpty(url) && url != _learnedServerUrl)
            {
                _learnedServerUrl = url;
                NoteUrl(url);
            }
        }

        static void NoteUrl(string url)
        {
            lock (_urlHistory)
            {
                if (_urlHistory.Count == 0 || !_urlHistory[_urlHistory.Count - 1].EndsWith(" " + url))
                {
                    _urlHistory.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + url);
                    while (_urlHistory.Count > MaxRemembered)
                        _urlHistory.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// True when the active service config (App_Data/WebServices_ActualWFC.Config) is the SSL
        /// one: a copy of Webservices_WithSSl.config, or a config with transport security.
        /// </summary>
        public static bool ServerUsesSSL()
        {
            NoteCurrentRequest();
            try
            {
                var dir = GetFilePathToAppData();
                var actual = Path.Combine(dir, "WebServices_ActualWFC.Config");
                if (!File.Exists(actual))
                    return false;
                var text = File.ReadAllText(actual);
                var withSsl = Path.Combine(dir, "Webservices_WithSSl.config");
                var noSsl = Path.Combine(dir, "Webservices_NoSSl.config");
                if (File.Exists(withSsl) && File.ReadAllText(withSsl) == text)
                    return true;
                if (File.Exists(noSsl) && File.ReadAllText(noSsl) == text)
                    return false;
                return text.IndexOf("mode=\"Transport", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch (Exception x)
            {
                CentralLogging("ServerUsesSSL", x);
                return false;
            }
        }

        #endregion
    }
}
