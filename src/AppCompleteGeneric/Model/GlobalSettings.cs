using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Eco.Services;

namespace AppCompleteGeneric
{
    /// <summary>
    /// The settings of the whole server; one object (OCL: GlobalSettings.oclSingleton). Its Guid
    /// (from CommonSuperclass) is the server's portal id.
    /// </summary>
    public class GlobalSettings : CommonSuperclass
    {
        /// <summary>How long a two-factor upload code stays valid.</summary>
        public static readonly TimeSpan TwoFactorCodeLifetime = TimeSpan.FromMinutes(15);

        public GlobalSettings(IEcoServiceProvider serviceProvider)
            : base(serviceProvider)
        {
            KeepLogForDays = 30;
            TwoFactorSecret = NewSecret();
        }

        /// <summary>
        /// The single GlobalSettings object of the space: the oldest one, made when there is none.
        /// The caller saves.
        /// </summary>
        public static GlobalSettings oclSingleton(IEcoServiceProvider ecoSpace)
        {
            var extents = ecoSpace.GetEcoService<IExtentService>();
            var existing = extents == null ? null : extents.AllInstances<GlobalSettings>().OrderBy(g => g.Createtime).FirstOrDefault();
            return existing ?? new GlobalSettings(ecoSpace);
        }

        /// <summary>The name shown in the header of the pages and answered to load balancers.</summary>
        public string NameOfServer { get; set; }

        /// <summary>The colour of the page header (ARGB).</summary>
        public int? ColorOfHeader { get; set; }

        /// <summary>True refuses new registrations of users.</summary>
        public bool? TurnOffRegistration { get; set; }

        /// <summary>True lets only SuperAdmin and ServiceUser use the admin pages.</summary>
        public bool? AdminRequireIdentification { get; set; }

        /// <summary>True requires a login for the services (WCF, Web API).</summary>
        public bool? ServicesRequireIdentification { get; set; }

        /// <summary>Until this time the node answers load balancer probes with an error.</summary>
        public DateTime? HideServerFromLoadBalancerUntil { get; set; }

        /// <summary>Log rows older than this many days are deleted.</summary>
        public int KeepLogForDays { get; set; }

        #region Two-factor check of model uploads

        // The upload code is derived, not stored: the admin space of an upload is not saved after
        // the check (CommonServer.SubmitNewModel), so a stored code could not change there. The
        // code is computed from the stored TwoFactorSecret, the time slot and a generation count
        // of this process that TwoFactorCodeForceNewCode raises after each successful upload.

        private static readonly object _twoFactorLock = new object();
        private static int _twoFactorGeneration;
        private static string _processSecret;

        /// <summary>True makes every model upload give the current upload code.</summary>
        public bool TwoFactorForModelUpload { get; set; }

        /// <summary>Random key of the upload codes, made with the settings object.</summary>
        public string TwoFactorSecret { get; set; }

        /// <summary>
        /// The upload code now valid; read by the server's administrator in the admin UI.
        /// </summary>
        public string TwoFactorCode
        {
            get { return TwoFactorCodeForSlot(CurrentTimeSlot()); }
        }

        /// <summary>
        /// True when code is the current upload code (the one of the previous time slot is still
        /// accepted, so a code read just before the slot changes works).
        /// </summary>
        public bool TwoFactorCodeCheck(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return false;
            code = code.Trim();
            var slot = CurrentTimeSlot();
            return code == TwoFactorCodeForSlot(slot) || code == TwoFactorCodeForSlot(slot - 1);
        }

        /// <summary>
        /// The text telling the uploader where to get the code. The code itself is not part of
        /// it: the uploader must not learn it from the refusal.
        /// </summary>
        public string TwoFactorCodeGet()
        {
            return "- the server's administrator reads the current code in GlobalSettings.TwoFactorCode (valid about " + (int)TwoFactorCodeLifetime.TotalMinutes + " minutes); send it with the upload";
        }

        /// <summary>
        /// Makes the current code unusable and gives a new one (after each use, so a code works
        /// once).
        /// </summary>
        public void TwoFactorCodeForceNewCode()
        {
            lock (_twoFactorLock)
                _twoFactorGeneration++;
        }

        private static long CurrentTimeSlot()
        {
            return DateTime.UtcNow.Ticks / TwoFactorCodeLifetime.Ticks;
        }

        private string TwoFactorCodeForSlot(long slot)
        {
            int generation;
            string secret;
            lock (_twoFactorLock)
            {
                generation = _twoFactorGeneration;
                if (_processSecret == null)
                    _processSecret = NewSecret();
                secret = string.IsNullOrEmpty(TwoFactorSecret) ? _processSecret : TwoFactorSecret;
            }
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
            {
                var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(Guid.ToString() + ":" + generation + ":" + slot));
                var number = BitConverter.ToUInt32(hash, 0) % 1000000;
                return number.ToString("000000");
            }
        }

        private static string NewSecret()
        {
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            return Convert.ToBase64String(bytes);
        }

        #endregion
    }
}
