/*
 * Runs PeriodicActionWatcherAndHealth.Watch on a background timer and keeps one process-wide
 * instance through Singleton, which callers invoke repeatedly with the instance they hold.
 * Singleton creates and starts a supervisor when none is registered. When no Watch is in progress
 * and the last run is more than three pulses old, it marks the registered instance stale and
 * replaces it. Each timer tick checks that it belongs to the current timer and instance, drops
 * re-entrant or too-early ticks, and stops the timer while Watch runs, restarting it afterwards.
 * Starting also hooks EcoSpace type resolution, installs a pool override and consumes a one-time
 * password reset file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Timers;
using System.IO;

namespace AppCompleteGeneric
{
    public class PeriodicActionSupervisor
    {
        /// <summary>
        /// _timer is replaced on every start; ticks from any other timer are treated as rogue and
        /// shut down.
        /// </summary>
        public System.Timers.Timer _timer;
        /// <summary>
        /// These statics are shared by every instance. _lastRun stays MinValue until the first
        /// Watch finishes and is reset to MinValue when a stale instance is dropped. _pulse is the
        /// timer interval in milliseconds.
        /// </summary>
        static DateTime _lastRun = DateTime.MinValue;
        static DateTime _starttime;
        static int _pulse = 3000;
        /// <summary>
        /// _insidewatch counts Watch calls in progress, so Singleton never drops an instance while
        /// Watch runs; _insidetimer guards against tick re-entry.
        /// </summary>
        static int _insidewatch = 0;
        static int _insidetimer = 0;

        //<remarks>
        //ensure that only one periodic action supervisor is active - just create one from Global.asax 
        //and then access it via this singleton pattern
        //</remarks>
        static PeriodicActionSupervisor _PeriodicActionSupervisor = null;

        /// <summary>
        /// Used only as the lock object for creating and staling the registered instance.
        /// </summary>
        static List<object> _lockForCreationOfPeriodicActionSupervisor = new List<object>();

        static PeriodicActionSupervisor()
        {
        }

        public static DateTime GetStartTime()
        {
            return _starttime;
        }

        bool _markedAsStale = false;
        void StartTheBackgroundTimer()
        {
            AppCompleteGenericCommon.Common.CentralLogging("********************************");
            AppCompleteGenericCommon.Common.CentralLogging("********************************");
            AppCompleteGenericCommon.Common.CentralLogging("*******In OnStart.**************");
            AppCompleteGenericCommon.Common.CentralLogging("********************************");
            AppCompleteGenericCommon.Common.CentralLogging("********************************");
            // Removing the handler before adding it keeps a single subscription to this static
            // event when a later instance starts again.
            Eco.Support.TypeSupport.EcoSpaceRuntimeTypeResolution -= new EventHandler<Eco.Support.EventArgsEcoSpaceRuntimeTypeResolution>(TypeSupport_EcoSpaceRuntimeTypeResolution);
            Eco.Support.TypeSupport.EcoSpaceRuntimeTypeResolution += new EventHandler<Eco.Support.EventArgsEcoSpaceRuntimeTypeResolution>(TypeSupport_EcoSpaceRuntimeTypeResolution);
            Eco.Web.PoolHandler.GetPool().InstallPoolOverride(new EcoSpacePoolOverride());

            if (_timer != null)
            {
                _timer.Stop();
                _timer.Elapsed -= new ElapsedEventHandler(_timer_Elapsed);
                _timer = null;
            }
            // With _pulse at 3000, the timer fires every three seconds; the tick handler stops it
            // around each Watch and starts it again.
            _timer = new Timer(_pulse);
            _timer.Elapsed += new ElapsedEventHandler(_timer_Elapsed);
            _starttime = DateTime.Now;
            _timer.Start();

            CheckResetPWDFile();
        }

        private void CheckResetPWDFile()
        {
            string dir = AppCompleteGenericCommon.Common.GetFilePathToAppData();
            // The file is consumed once. Non-empty content is trimmed and becomes
            // PeriodicActionWatcherAndHealth.PwdReset, and the file is deleted even when empty. A
            // failed delete is only logged.
            string fileToWatch = dir + Path.DirectorySeparatorChar + "PwdReset.txt";
            if (File.Exists(fileToWatch))
            {
                string newpwd = File.ReadAllText(fileToWatch);
                if(!String.IsNullOrEmpty(newpwd))
                {
                    PeriodicActionWatcherAndHealth.PwdReset = newpwd.Trim();
                    AppCompleteGenericCommon.Common.CentralLogging("Found " + fileToWatch + " with content - this will be set as a pwd in ASP_User");
                }
                
                try
                {
                    File.Delete(fileToWatch);
                }
                catch (Exception ex)
                {
                    AppCompleteGenericCommon.Common.CentralLogging(ex);
                }
            }
            else
            {
                AppCompleteGenericCommon.Common.CentralLogging("Did not find " + fileToWatch);
            }
        }

        static void TypeSupport_EcoSpaceRuntimeTypeResolution(object sender, Eco.Support.EventArgsEcoSpaceRuntimeTypeResolution e)
        {
            // Only non-admin type names longer than one character are resolved. The last two
            // characters, upper-cased, name the database identity whose running-model type is
            // supplied; for example, a name ending in "a1" gives "A1".
            if (e.EcoSpaceTypeName.Length > 1 && e.EcoSpaceTypeName != typeof(AppCompleteAdminEcoSpace).FullName)
            {
                AppCompleteGeneric.admin.CommonServer.EnsureInit();
                String id = e.EcoSpaceTypeName.Substring(e.EcoSpaceTypeName.Length - 2, 2).ToUpper();
                MDriven.MDrivenServer.DatabaseIdentity dbid = AppCompleteGenericCommon.Common.GetDatabaseIdFromString(id);
                e.ResolvedType = EcoSpaceGenericx.RunningModelEcoSpaceBase.GetTypeFromDBId(dbid);
            }
        }

        // Specify what you want to happen when the Elapsed event is raised.
        void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (AppCompleteGenericCommon.Common.ShutDownAndKillEverything)
                return;
            if (!(sender is System.Timers.Timer))
                return;
            // A timer left from an earlier start can still raise Elapsed; it is stopped and
            // unhooked here so only the current _timer drives Watch.
            if (sender != _timer)
            {
                (sender as System.Timers.Timer).Stop();
                (sender as System.Timers.Timer).Elapsed -= new ElapsedEventHandler(_timer_Elapsed);
                AppCompleteGenericCommon.Common.CentralLogging("Rogue pulse timer killed ");
                return;
            }

            // System.Timers raises Elapsed on thread-pool threads, so a tick can arrive while the
            // previous one is still running; such ticks are dropped, not queued.
            if (_insidetimer > 0 && sender == _timer)
            {
                AppCompleteGenericCommon.Common.CentralLogging("Pulse timer re-entry avoided - investigate this " + _insidetimer);
                return;
            }

            lock (this)
            {
                try
                {
                    _insidetimer++;
                    // A stale instance stops its own timer for good; its replacement comes from
                    // Singleton.
                    if (_markedAsStale)
                    {
                        _timer.Stop();
                        return;
                    }
                    // Ticks in the first five seconds after start do nothing.
                    if (DateTime.Now.Subtract(_starttime).TotalSeconds < 5)
                        return;
                    // The 0.3-second slack lets a slightly early tick still count. _pulse/1000 is
                    // integer division, giving 3, so a tick 2.8 s after the last run yields 3.1
                    // and passes.
                    double seconds = DateTime.Now.Subtract(_lastRun).TotalSeconds + 0.3;
                    if (seconds < (_pulse/1000))
                    {
                        AppCompleteGenericCommon.Common.CentralLogging("Call rate faster than pulse " + seconds);
                        return;
                    }
                    // The timer is stopped during Watch so a slow Watch cannot pile up ticks. The
                    // finally below records _lastRun and restarts the timer even when Watch
                    // throws.
                    _timer.Stop();
                    // An instance that is no longer registered returns here with its timer
                    // stopped, which ends its ticks.
                    if (_PeriodicActionSupervisor != this)
                        return;
                    try
                    {
                        lock (this)
                        {
                            using (new Eco.Persistence.PersistenceTiming("Watch_MainTimerTick"))
                            {
                                _insidewatch++;
                                try
                                {
                                    PeriodicActionWatcherAndHealth.Watch();
                                }
                                finally
                                {
                                    _insidewatch--;
                                }
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        AppCompleteGenericCommon.Common.CentralLogging("Error in Watch: ", exception);
                    }
                    finally
                    {
                        _lastRun = DateTime.Now;
                        _timer.Start();
                    }
                }
                finally
                {
                    _insidetimer--;
                }
            }
        }


        public static PeriodicActionSupervisor Singleton(PeriodicActionSupervisor x)
        {
            Eco.Handles.DisplayQueue.DisplayQueueTurnedOn = false;//probably not needed here...?
            // A caller's instance that has no timer is ignored, so an instance that was never
            // started is not registered.
            if (x != null && x._timer == null)
                x = null;
            // Stale means no Watch is running, at least one run has finished, and more than three
            // pulses (9000 ms at the default pulse) have passed since it. The stale instance is
            // flagged and unregistered, and _lastRun is reset. Because the registration is now
            // null, the creation step below starts a replacement in this same call.
            if (_insidewatch == 0 && _lastRun > DateTime.MinValue && DateTime.Now.Subtract(_lastRun).TotalMilliseconds > 3 * _pulse)
            {
                lock (_lockForCreationOfPeriodicActionSupervisor)
                {
                    if (_PeriodicActionSupervisor != null)
                        _PeriodicActionSupervisor.MarkAsStale();
                }
                //mark this object as stale - but in the next iteration (3*pulse) create a new one - this new one should not be returned on THIS iteration - but NEXT (3*pulse)... 
                x = null;//return null this time around
                _PeriodicActionSupervisor = null;
                _lastRun = DateTime.MinValue;
                AppCompleteGenericCommon.Common.CentralLogging("PeriodicActionSupervisor - nulled out and should (re)start");
            }
            // A started instance passed in is adopted when none is registered.
            if (_PeriodicActionSupervisor == null && x != null)
                _PeriodicActionSupervisor = x;
            if (_PeriodicActionSupervisor == null)
            {
                // The check is repeated under the lock so concurrent callers cannot start two
                // supervisors.
                lock (_lockForCreationOfPeriodicActionSupervisor)
                {
                    if (_PeriodicActionSupervisor == null)
                    {
                        using (new Eco.Persistence.PersistenceTiming("PeriodicActionSupervisorCreated"))
                        {
                            _PeriodicActionSupervisor = new PeriodicActionSupervisor();
                            _PeriodicActionSupervisor.StartTheBackgroundTimer();
                        }
                    }
                }
            }
            return _PeriodicActionSupervisor;
        }

        /// <summary>
        /// Only sets the flag and logs; the instance's timer stops on its next tick.
        /// </summary>
        private void MarkAsStale()
        {
            _markedAsStale = true;
            var seconds = DateTime.Now.Subtract(_lastRun).TotalSeconds;
            AppCompleteGenericCommon.Common.CentralLogging("Stale PeriodicActionSupervisor detected - " + seconds.ToString() + " seconds since last run");
        }
    }
}
