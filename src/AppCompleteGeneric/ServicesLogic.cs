/*
 * Borrows and returns EcoSpaces by database identity, holds two app-wide identification flags, and
 * builds a per-model documentation cache. GetEcoSpaceX and GetACApplicationX each borrow the admin
 * EcoSpace, refresh it, find the ACApplication for the identity, and always give the admin space
 * back. GetEcoSpaceX then borrows a running-model space keyed on the current version's checksum,
 * and ReturnEcoSpace hands either kind back to its own pool. GetDocCache looks in
 * HttpRuntime.Cache under that checksum and, on a miss, builds the entry on a separate STA thread,
 * so a miss returns null and a later call finds the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Eco.Handles;
using System.ServiceModel;
using Eco.Persistence;
using Eco.ObjectRepresentation;
using Eco.DataRepresentation;
using Eco;
using System.Web.Security;
using EcoSpaceGenericx;
using Eco.Services;
using System.Xml.XPath;
using AppCompleteGenericCommon;
using Modlr;
using MDriven.MDrivenServer;
using System.Web;
using Eco.Web;
using Eco.Support;

namespace AppCompleteGeneric
{
    public class ServicesLogic
    {
        public const string Role_SuperAdmin = "SuperAdmin"; //means can se results from admin with hight privilege...
        public const string Role_AppUser = "AppUser"; // means that it is allowed to change the model and submit it...
        public const string Role_ServiceUser = "ServiceUser";

        static bool _ServicesRequireIdentification;
        static bool _AdminRequireIdentification;


        public static void ReturnEcoSpace(DefaultEcoSpace ecoSpaceX)
        {
             
            
            // An active space with unsaved objects gets AllowDeactivateDirty, so it can still be
            // deactivated before it goes back to its pool.
            if (ecoSpaceX.Active && ecoSpaceX.DirtyList.AllDirtyObjects().Count > 0)
            {
                ecoSpaceX.AllowDeactivateDirty = true;
                ecoSpaceX.Active = false;
            }
            // Each type goes back to the pool it was borrowed from; a space of neither type is
            // only deactivated.
            if(ecoSpaceX is AppCompleteAdminEcoSpace)
              AppCompleteAdminEcoSpace.BorrowedReturn(ecoSpaceX as AppCompleteAdminEcoSpace);
            if (ecoSpaceX is RunningModelEcoSpaceBase)
              RunningModelEcoSpaceBase.ReturnEcoSpace(ecoSpaceX as RunningModelEcoSpaceBase);
        }

        public static DefaultEcoSpace GetEcoSpaceX(DatabaseIdentity dbid)
        {
            // The admin space is used only to find the application. The finally returns it even
            // when borrowing the model space throws.
            var ecospace = AppCompleteAdminEcoSpace.Borrow(true);
            DefaultEcoSpace retecospace = null;
            try
            {
                ecospace.Active = true;
                ecospace.Refresh();

                ACApplication acap = ACApplication.GetFromDatabaseIdentity(ecospace, dbid);
                // Only an application whose current version holds a non-empty model file gets a
                // running-model space. Borrow receives the checksum and a delegate for the model
                // bytes, which are not read here.
                if (acap != null && acap.CurrentVersion != null && acap.CurrentVersion.ModlrFile != null && acap.CurrentVersion.ModlrFile.Length > 0)
                {
                    try
                    {
						var chs = acap.GetCurrentCheckSumstring();

						retecospace = RunningModelEcoSpaceBase.Borrow(chs, () => acap.CurrentVersion.ModlrFile, "", Eco.MVC.MapPathService.GetDataDirectory(), null);
                    }
                    catch (Exception ex)
                    {
                        AppCompleteGenericCommon.Common.CentralLogging("GetEcoSpaceX " + dbid.ToString() + "Problem RunningModelEcoSpaceBase.Borrow", ex);
                        throw;
                    }
                }
                // The admin identity falls back to a fresh admin space when no running model
                // exists for it; any other identity without a model returns null.
                if(dbid == DatabaseIdentity.admin && retecospace == null)
                    retecospace = AppCompleteAdminEcoSpace.Borrow(true);
                if(retecospace != null)
                   retecospace.Active = true;
            }
            finally
            {
                AppCompleteAdminEcoSpace.BorrowedReturn(ecospace);
            }
            return retecospace;
        }

        public static ACApplication GetACApplicationX(DatabaseIdentity dbid)
        {
            var ecospace = AppCompleteAdminEcoSpace.Borrow(true);
            try
            {
                ecospace.Active = true;
                ecospace.Refresh();

                // The returned application object belongs to the admin space, which the finally
                // returns to its pool before the caller uses the object.
                return ACApplication.GetFromDatabaseIdentity(ecospace, dbid);
            }
            finally
            {
                AppCompleteAdminEcoSpace.BorrowedReturn(ecospace);
            }
        }

		static public bool AppWideSetting_ServicesRequireIdentification
		{
			get { return _ServicesRequireIdentification; }
		}
		static public bool AppWideSetting_AdminRequireIdentification
		{
			get { return _AdminRequireIdentification; }
		}


		internal static void UpdateAppWideSetting_AdminRequireIdentification(bool p)
		{
			_AdminRequireIdentification = p;
		}

		internal static void UpdateAppWideSetting_ServicesRequireIdentification(bool p)
		{
			_ServicesRequireIdentification = p;
		}

        /// <summary>
        /// Lookup tables built from one model file: things from GetScreens, screens by presentation
        /// name, and screen images by id. The first screen wins when names or ids repeat.
        /// </summary>
        public class DocCache
        {
            public Dictionary<string, ThingInModel> thingsinModel;
            public Dictionary<string, Screen> screensByName;
            public Dictionary<string, byte[]> imagesById;
        }

        public static DocCache GetDocCache(string databaseIdentity)
        {
            var dbid = AppCompleteGenericCommon.Common.GetDatabaseIdFromString(databaseIdentity);
            var acap = GetACApplicationX(dbid);
            DocCache retval = null;
            if (acap?.CurrentVersion != null)
            {
                // The key is the current version's checksum, so a new model version misses and
                // triggers a rebuild.
                retval = HttpRuntime.Cache.Get(acap.GetCurrentCheckSumstring()) as DocCache;
                if (retval == null && acap.CurrentVersion.ModlrFile != null)
                {
                    var tup = new Tuple<System.Web.Caching.Cache, ACApplication>(HttpRuntime.Cache, acap);
                    // Nothing waits for the thread, so a miss returns null; concurrent misses each
                    // start their own build.
                    Thread t = new Thread(() => DocCacheThread(tup));
                    t.SetApartmentState(ApartmentState.STA);
                    t.Start();
                }
            }
            return retval;
        }

        static void DocCacheThread(Tuple<System.Web.Caching.Cache, ACApplication> tup)
        {
            DocCache retval = null;
            var cache = tup.Item1;
            var acap = tup.Item2;
            var mcaApi = new ModlrCommandLineAPI();
            //hopefully this will help to set the special STA-mode needed...
            mcaApi.WakeUp();
            try
            {
                // The model bytes are copied into a stream rewound to position 0 for
                // LoadFileModlr.
                var ms = new System.IO.MemoryStream();
                ms.Write(acap.CurrentVersion.ModlrFile, 0, acap.CurrentVersion.ModlrFile.Length);
                ms.Flush();
                ms.Position = 0;

                mcaApi.LoadFileModlr(ms);
                var newDC = new DocCache();
                var screens = mcaApi.GetScreens(out newDC.thingsinModel);
                newDC.screensByName = new Dictionary<string, Screen>();
                foreach (var s in screens)
                {
                    if (!newDC.screensByName.ContainsKey(s.presentationname))
                        newDC.screensByName.Add(s.presentationname, s);
                }
                newDC.imagesById = new Dictionary<string, byte[]>();
                retval = newDC;
                foreach (var s in screens)
                {
                    if (!newDC.imagesById.ContainsKey(s.id))
                        newDC.imagesById.Add(s.id, s.image);
                }
                // The entry expires seven days after it is built, with no sliding expiration.
                // Cache.Add leaves an entry that already exists under the same key in place.
                cache.Add(acap.GetCurrentCheckSumstring(), retval, null, DateTime.Now.AddDays(7), System.Web.Caching.Cache.NoSlidingExpiration,
                    System.Web.Caching.CacheItemPriority.Normal, null);
            }
            catch (Exception x)
            {
                // Failures are only logged, so the cache stays empty and a later GetDocCache
                // starts another build; the API is shut down either way.
                AppCompleteGenericCommon.Common.CentralLogging(x);
            }
            finally
            {
				mcaApi.Shutdown();
			}
		}

    }
}
