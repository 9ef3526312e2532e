using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using AppCompleteGenericCommon;
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.Services;
using Eco.UmlRt.Impl;
using Eco.ViewModel.Runtime;

namespace AppCompleteGeneric
{
    /// <summary>
    /// The EcoSpace of the server's own admin model (ACApplication, GlobalSettings, users and
    /// roles ...), stored in the admin database. Pages, controllers and the watch loop borrow one
    /// from a pool (Borrow) and give it back (BorrowedReturn), or throw it away when it may be
    /// broken or holds work that must not be reused (BorrowedReturnAndDestruct).
    /// </summary>
    public class AppCompleteAdminEcoSpace : DefaultEcoSpace, IAppCompleteCommonEcoSpace
    {
        /// <summary>Most spaces kept in the pool; more returned ones are destroyed.</summary>
        public const int MaxFreeInPool = 8;

        private static readonly object _poolLock = new object();
        private static readonly List<AppCompleteAdminEcoSpace> _free = new List<AppCompleteAdminEcoSpace>();
        private static readonly HashSet<AppCompleteAdminEcoSpace> _borrowed = new HashSet<AppCompleteAdminEcoSpace>();

        private static readonly object _typeSystemLock = new object();
        private static ITypeSystemService _typeSystemService;

        private static readonly Lazy<string> _localGeneratedPwd = new Lazy<string>(NewLocalPassword);

        static AppCompleteAdminEcoSpace()
        {
            ViewModelDefinitionsInApplication.Register(typeof(AppCompleteAdminEcoSpace), AdminViewModels.Xml);
        }

        private readonly string _expectedUrl;
        private string _urlInUse;
        private bool _destructed;

        public AppCompleteAdminEcoSpace()
            : base()
        {
            // The space is tied to the server url of its making: when the url changes, the watch
            // loop and the pool throw it away (GetTheUsedUrl).
            _expectedUrl = Common.GetMDrivenServerUrl();
        }

        #region Pool

        /// <summary>
        /// An active space from the pool (a new one when none is free), holding what other
        /// spaces have saved: an active pooled space re-reads its objects, whatever readerSync
        /// says. The caller must give it back with BorrowedReturn or BorrowedReturnAndDestruct.
        /// </summary>
        public static AppCompleteAdminEcoSpace Borrow(bool readerSync = default(bool))
        {
            AppCompleteAdminEcoSpace es = null;
            var stale = new List<AppCompleteAdminEcoSpace>();
            lock (_poolLock)
            {
                while (_free.Count > 0 && es == null)
                {
                    var candidate = _free[_free.Count - 1];
                    _free.RemoveAt(_free.Count - 1);
                    if (candidate.IsReusable())
                        es = candidate;
                    else
                        stale.Add(candidate);
                }
            }
            foreach (var s in stale)
                s.Destruct();

            if (es == null)
                es = new AppCompleteAdminEcoSpace();
            if (es.Active)
                es.Refresh();
            else
                es.Active = true;

            lock (_poolLock)
                _borrowed.Add(es);
            return es;
        }

        /// <summary>
        /// Gives a borrowed space back to the pool. Unsaved changes are dropped (the space is
        /// deactivated), so the next borrower starts clean.
        /// </summary>
        public static void BorrowedReturn(AppCompleteAdminEcoSpace ecoSpace)
        {
            if (ecoSpace == null)
                return;
            var keep = true;
            try
            {
                if (ecoSpace.Active && ecoSpace.DirtyList != null && ecoSpace.DirtyList.HasDirtyObjects())
                {
                    ecoSpace.AllowDeactivateDirty = true;
                    ecoSpace.Active = false;
                }
            }
            catch (Exception x)
            {
                Common.CentralLogging("AppCompleteAdminEcoSpace.BorrowedReturn: space dropped", x);
                keep = false;
            }
            lock (_poolLock)
            {
                _borrowed.Remove(ecoSpace);
                if (keep && !ecoSpace._destructed && ecoSpace.IsReusable() && _free.Count < MaxFreeInPool && !_free.Contains(ecoSpace))
                {
                    _free.Add(ecoSpace);
                    return;
                }
            }
            ecoSpace.Destruct();
        }

        /// <summary>
        /// Takes a borrowed space out of use for good (after errors, a changed persistence mapper
        /// or a trial model): it is deactivated and disposed instead of pooled.
        /// </summary>
        public static void BorrowedReturnAndDestruct(AppCompleteAdminEcoSpace ecoSpace)
        {
            if (ecoSpace == null)
                return;
            lock (_poolLock)
            {
                _borrowed.Remove(ecoSpace);
                _free.Remove(ecoSpace);
            }
            ecoSpace.Destruct();
        }

        /// <summary>
        /// Destroys every space waiting in the pool (borrowed ones are left to their users).
        /// </summary>
        public static void DestructAllFree()
        {
            AppCompleteAdminEcoSpace[] free;
            lock (_poolLock)
            {
                free = _free.ToArray();
                _free.Clear();
            }
            foreach (var es in free)
                es.Destruct();
        }

        private bool IsReusable()
        {
            return !_destructed && _expectedUrl == Common.GetMDrivenServerUrl();
        }

        private void Destruct()
        {
            if (_destructed)
                return;
            _destructed = true;
            try
            {
                AllowDeactivateDirty = true;
                Active = false;
                Dispose();
            }
            catch (Exception x)
            {
                Common.CentralLogging("AppCompleteAdminEcoSpace.Destruct", x);
            }
        }

        #endregion

        #region Activation and persistence

        /// <summary>
        /// Without a mapper set by the creator (AppCompleteAdminEcoSpaceForProviderNoWCF sets its
        /// own), the space stores through the admin database's provider PMPForAdmin.
        /// </summary>
        protected override void OnActivated()
        {
            if (PersistenceMapper == null)
                PersistenceMapper = PMPForAdmin.Instance.GetPersistenceMapper(TypeSystemService);
            _urlInUse = _expectedUrl;
            base.OnActivated();
        }

        /// <summary>
        /// inuse: the server url the space works against while active ("" when it is not
        /// active); expected: the server url the space was made for. The watch loop rebuilds the
        /// admin space when expected no longer matches the configured url.
        /// </summary>
        public void GetTheUsedUrl(out string inuse, out string expected)
        {
            inuse = Active ? (_urlInUse ?? "") : "";
            expected = _expectedUrl;
        }

        #endregion

        #region Type system of the admin model

        protected override ITypeSystemService CreateTypeSystemService()
        {
            return GetTypeSystemService();
        }

        /// <summary>
        /// The type system of the admin model, shared by every admin space and by the admin
        /// database's persistence mapper providers: the classes of this namespace and the
        /// user and role classes of the ASP providers.
        /// </summary>
        public static ITypeSystemService GetTypeSystemService()
        {
            lock (_typeSystemLock)
            {
                if (_typeSystemService == null)
                    _typeSystemService = new TypeSystemService(EcoTypeSystem.FromTypes(AdminModelTypes()));
                return _typeSystemService;
            }
        }

        protected override IEnumerable<Type> GetModelTypes()
        {
            return AdminModelTypes();
        }

        private static IEnumerable<Type> AdminModelTypes()
        {
            var assemblies = new HashSet<System.Reflection.Assembly> { typeof(AppCompleteAdminEcoSpace).Assembly, typeof(EcoModelObject).Assembly };
            var result = new List<Type>();
            foreach (var a in assemblies)
            {
                Type[] types;
                try
                {
                    types = a.GetTypes();
                }
                catch (System.Reflection.ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                foreach (var t in types)
                {
                    if (!typeof(EcoModelObject).IsAssignableFrom(t) || t == typeof(EcoModelObject) || t == typeof(DynamicModelObject))
                        continue;
                    if (t.Namespace == "AppCompleteGeneric" || t.Namespace == "Eco.Web.AspProviders")
                        result.Add(t);
                }
            }
            return result.OrderBy(t => t.FullName, StringComparer.Ordinal);
        }

        #endregion

        #region Server facts

        /// <summary>
        /// Password of the user "local", with which the server calls its own services (WCF and
        /// Web API, see CustomWCFUserValidation). Random, made once per process.
        /// </summary>
        public static string GetTheLocalGeneratedPWD()
        {
            return _localGeneratedPwd.Value;
        }

        private static string NewLocalPassword()
        {
            var bytes = new byte[24];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// When the server's code was built (the time of its assembly file), e.g. "2024-05-01 13:45".
        /// </summary>
        public static string BuildDate()
        {
            try
            {
                var location = typeof(AppCompleteAdminEcoSpace).Assembly.Location;
                if (!string.IsNullOrEmpty(location) && File.Exists(location))
                    return File.GetLastWriteTime(location).ToString("yyyy-MM-dd HH:mm");
            }
            catch (Exception)
            {
            }
            return "unknown";
        }

        #endregion
    }
}
