/*
 * Server-side admin helpers are static methods that share one static constructor: it installs the
 * app bridge and hooks first use of a model, so toolkit assets are extracted and mirrored once for
 * each changed model checksum. Admin database maintenance (evolve, repair, OR-mapping read/write,
 * validation) always takes one shared lock object, then the type system service lock, and borrows
 * and returns pooled connections. Replacing or snapshotting the embedded admin database is a
 * two-step file handshake: a request or trigger file is written in App_Data, the process restarts,
 * and SetAppStartTime on the next start does the copy or swap before the file is in use.
 * Slave-mode app slots send updates to a master through a web API client, and smaller helpers pick
 * per-slot mappers, swap config files, draw timing images and download sample databases.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Linq.Expressions;
using PersistenceMapperAdapter = Eco.Persistence.PersistenceMapperDb.PersistenceMapperAdapter;
using AppCompleteGenericCommon;
using Eco.MVC;

using Eco.Data.SqlServer;
using Eco.Persistence;
using Eco.Persistence.Cleaner;
using Eco.Persistence.Connection;
using Eco.Persistence.Datapool;
using Eco.Persistence.Evolutor;
using Eco.Persistence.MapInfo;
using IDatabase = Eco.Persistence.Connection.IDatabase;
using DatabaseIdentity = MDriven.MDrivenServer.DatabaseIdentity;
using Eco.DataRepresentation;
using Eco.Services;
using Eco.Handles;

using System.Data.SqlServerCe;

namespace AppCompleteGeneric.admin
{  
  /// <summary>
  /// Holds only static members, so all state here (cached ids, restart hold, start and end times)
  /// is shared across the whole AppDomain.
  /// </summary>
  public class CommonServer
  {

      /// <summary>
      /// Has an empty body; touching any static member runs the static constructor, so calling this
      /// guarantees that initialization has happened.
      /// </summary>
      public static void EnsureInit()
      {
      }

      /// <summary>
      /// Runs once per AppDomain before the first use of any static member; it installs the bridge
      /// into the common layer and attaches the model-first-use handler.
      /// </summary>
      static CommonServer () // called once per app start
      {
        AppCompleteGenericCommon.Common.InstallAppBridge(new AppBridge());
        InitCodeDressing();
      }

      /// <summary>
      /// Returns true only when the mapper for the given type is an app-slot mapper in HistorySlave
      /// or AppSlave mode, which tells the caller to route updates through CommonUpdateOverride
      /// instead of the local database; any other mapper type or mode gives false.
      /// </summary>
      public static bool CommonCheckOverride(Type thetype)
      {
        var mapper = PersistenceMapperProvider.GetInstance(thetype);
        if (mapper is CommonPMPBaseForAppSlots)
        {
            var settings=(mapper as CommonPMPBaseForAppSlots).GetSlotSettings();
            if (settings.ServerMode == ServerMode.HistorySlave) return true;
            if (settings.ServerMode == ServerMode.AppSlave) return true;
        }
        return false;
      }
      /// <summary>
      /// Handles an update for a slave app slot: HistorySlave rejects the write, and AppSlave
      /// forwards the datablock to the master's web API and passes back the id translations,
      /// version, sync version and result through the out parameters. The client is passed by ref
      /// so the caller's field keeps it across calls, and its Uri and credentials are set only when
      /// it is first created.
      /// </summary>
      public static void CommonUpdateOverride(Type thetype, ref MDriven.WebApi.Client.PersistenceMapperWEBAPIClient persistenceMapperWEBAPIClient, IPersistenceMapper originalpmapper, Datablock datablock, UpdatePrecondition precondition, out IdTranslationList translationList, out int version, out SyncVersion syncVersion, out UpdateResult result)
      {
        var mapper = PersistenceMapperProvider.GetInstance(thetype);
        if (mapper is CommonPMPBaseForAppSlots)
        {
          var settings=(mapper as CommonPMPBaseForAppSlots).GetSlotSettings();
          // History slaves are read-only, so any update attempt throws before the out parameters
          // are assigned.
          if (settings.ServerMode == ServerMode.HistorySlave) throw new Exception("Cannot write to HistorySlave");
          if (settings.ServerMode == ServerMode.AppSlave)
          {
            if (persistenceMapperWEBAPIClient == null)//cached for future calls
            {
              persistenceMapperWEBAPIClient = new MDriven.WebApi.Client.PersistenceMapperWEBAPIClient();
              // An empty master slot name falls back to A0, so a master base URL U gives a client
              // Uri of U/API/A0_WebApi.
              var appslot = settings.MasterWhenSlaveAppSlot;
              if (string.IsNullOrEmpty(appslot)) 
              {
                  appslot="A0";
              }
              persistenceMapperWEBAPIClient.Uri= settings.MasterWhenSlaveURL + "/API/" + appslot+ "_WebApi";
              persistenceMapperWEBAPIClient.ServerUserName = settings.MasterWhenSlaveUser;
              persistenceMapperWEBAPIClient.ServerPassword = settings.MasterWhenSlavePWD;
            }
            // A mapper is taken from the client on every call using this slot's type system
            // service, and the finally block always returns it, even when the remote update
            // throws.
            var newmapper = persistenceMapperWEBAPIClient.GetPersistenceMapper(mapper.GetTypeSystemService(true));
            try
            {
              newmapper.Update(datablock, precondition, out translationList, out version, out syncVersion, out result);
            }
            finally {
              persistenceMapperWEBAPIClient.ReturnPersistenceMapper(newmapper);
            }
            return;//semi-ok
          }
        }
        // Reached only when the mapper is not an app-slot mapper, or its mode is neither slave
        // kind; CommonCheckOverride returns false for exactly these cases.
        throw new Exception("Unclear when this can happen - if CheckUpdateOverride returns false - we should never end up here");
      }

      private static void InitCodeDressing()
      {
        // Removing the handler before adding it keeps it attached exactly once, even if this runs
        // again.
        EcoSpaceGenericx.RunningModelEcoSpaceBase.OnNewModelIsUsedForFirstTime-=RunningModelEcoSpaceBase_OnNewModelIsUsedForFirstTime;
        EcoSpaceGenericx.RunningModelEcoSpaceBase.OnNewModelIsUsedForFirstTime +=RunningModelEcoSpaceBase_OnNewModelIsUsedForFirstTime;
      }

      /// <summary>
      /// Runs when a model is used for the first time. It compares the model file's checksum with
      /// the one stored in AssetsTKChecksum.xml, and only when they differ does it clean old temp
      /// files, extract the toolkit assets for this database id, mirror ModelCodeAssemblies next to
      /// App_Data and save the new checksum. In every case it then points the slot's AssetsTKPath
      /// at App_Data's parent.
      /// </summary>
      static void RunningModelEcoSpaceBase_OnNewModelIsUsedForFirstTime(object sender, EcoSpaceGenericx.OnNewModelIsUsedForFirstTimeArgs e)
      {
        //resolve Assets.TK
        //clean up tmpXXXXX in directorypath
        var datadirpath=Common.GetFilePathToAppData();

        string tocheck;//not using out param correctly if check is not done
        string tosave;
        var csfn = datadirpath + Path.DirectorySeparatorChar + "AssetsTKChecksum.xml";
        // tocheck is the value later written to the checksum file, so a difference from tosave
        // means the assets have not yet been expanded for this model.
        Common.ChecksumByteArray_Read(ref e.Modlrfile,out tocheck,out tosave,csfn);
        if (tocheck != tosave) //new assets
        {
          try
          {
              Common.CentralLogging("AssetTK: Cleaning up tmps from earlier failed attempts\r\n");
              Common.OldVersionsTmpXXFilesCleanUp(datadirpath);

              var tkassetsdir_central = datadirpath + Path.DirectorySeparatorChar + e.DatabaseID;
              using (var archive=Eco.Runtime.Zip.ZipFile.Read(e.Modlrfile))
              {
                  string extractdir;
                  // Extraction returns the assets directory, which is written to
                  // ExtractForExpansionInSite.log, and outputs extractdir, the root that the
                  // mirroring below reads from.
                  string  assetsdir= Modlr.Logic.ModlrFileHandler.ExtractTKAssetsFromZip(archive,tkassetsdir_central,datadirpath+Path.DirectorySeparatorChar,out extractdir,"");
                  string logfile = datadirpath+Path.DirectorySeparatorChar+"ExtractForExpansionInSite.log";
                  if (File.Exists(logfile)) File.Delete(logfile);
                  File.WriteAllText(logfile,assetsdir);

                  Common.CentralLogging("AssetTK: Starting MDrivenServer Mirroring - only ModelCodeAssemblies\r\n");

                  {//file assemblies
                      var sourcedir=extractdir+Path.DirectorySeparatorChar+"ModelCodeAssemblies";
                      // Concatenated, this gives App_Data/../ModelCodeAssemblies, a folder beside
                      // App_Data rather than inside it.
                      var destdirs=new string[]{datadirpath,Path.DirectorySeparatorChar.ToString(),"..",Path.DirectorySeparatorChar.ToString(),"ModelCodeAssemblies"};
                      List<string> log;
                      Common.MirrorFilesFrom(sourcedir,string.Concat(destdirs),out log);
                      foreach (var s in log)
                          Common.CentralLogging(s);
                      Common.CentralLogging("AssetTK: Done MDrivenServer Mirroring - only ModelCodeAssemblies\r\n");
                  }
                  // The checksum is saved only after extraction and mirroring have finished, so a
                  // failure keeps the old value and the work is retried on the next first use.
                  Common.ChecksumByteArray_Write(tocheck,csfn);
              }
          }
          catch (Exception x)
          {
              // The exception is swallowed after the same log file is overwritten with the message
              // and the time; the checksum is not written, so the next first use retries.
              string logfile = datadirpath+Path.DirectorySeparatorChar+"ExtractForExpansionInSite.log";
              string message="AssetTK: Problem expanding AssetsTK:" + x.Message + System.Environment.NewLine + "Time: " + System.DateTime.Now.ToLongTimeString();
              if (File.Exists(logfile)) File.Delete(logfile);
              File.WriteAllText(logfile, message);
              Common.CentralLogging("AssetTK: Problem expanding AssetsTK, see logfile ExtractForExpansionInSite.log");
          }
        }
        else
        {
        Common.CentralLogging("AssetTK: SKIPPED MDrivenServer Mirroring -Due to checksum equality of AssetsTK zip "+tocheck);
        }
        // Runs whether or not extraction happened, so the slot settings always receive
        // AssetsTKPath.
        var dbid=Common.GetDatabaseIdFromString(e.DatabaseID);
        var settings = EcoSpaceGenericx.AppSlotSettings.GetAppSlotSettings(dbid);
        settings.AssetsTKPath = datadirpath+Path.DirectorySeparatorChar+"..";

      }

      /// <summary>
      /// Has an empty body, so calling it has no effect.
      /// </summary>
      public static void CheckSecurityContext()
      {
      }

     /// <summary>
     /// Shared lock for every method that touches the admin database schema or its OR-mapping
     /// table; each one takes it before the type system service lock, so the lock order is the same
     /// everywhere.
     /// </summary>
     static object _objectToSerializeEvolveAdminDB = new List<string>();
     /// <summary>
     /// Evolves the admin database schema to match the admin model. It first imports a recovery
     /// MissingOrMapping.xml if one is present, then runs the evolutor steps and returns 'Evolve
     /// success' followed by each executed statement on its own line. On failure it logs a hint for
     /// known messages and returns the exception message instead of throwing.
     /// </summary>
     public static string EvolveAdminDB()
     {
      try{
        lock(_objectToSerializeEvolveAdminDB)
        {
         // Called while this thread already holds the lock; Monitor locks are reentrant, so the
         // second lock taken inside does not deadlock.
         LoadEvolveScriptFromMissingOrMappingIfExisting();
     
         string cs = Common.GetConnectionStringToEmbeddedDB();
         PersistenceMapperAdo2 persistence = CommonPMPBase.GetConfiguredSQLPMapper(DatabaseIdentity.Admin);
         ITypeSystemService tss = AppCompleteAdminEcoSpace.GetTypeSystemService();
         lock(tss) {
             IDBEvolutor evolutor = persistence.GetEvolutor(tss);

             (evolutor as Eco.Persistence.Evolutor.TBoldDataBaseEvolutor).UnSupervisedTryToRepair = true;

             // The evolutor calls run in a fixed order: calculate the difference, produce the DB
             // and mapping scripts, warnings and errors, then execute; the executed statements are
             // read back afterwards for the result text.
             evolutor.CalculateScript();
             evolutor.GenerateDbScript();
             evolutor.GenerateMappingScript();
             evolutor.GenerateWarnings();
             evolutor.GenerateErrors();
             evolutor.ExecuteScript();
             var result="Evolve success\r\n";
             foreach (var r in evolutor.GenerateExecutedStatements())
               result+=r+"\r\n";
             return result;
          }
        }
      }
      catch(Exception x)
      {
         // Message matching picks the hint: an XML parse error naming 0x3C, a null mapping, or a
         // missing admin_CommonSuperclass table; only the last case triggers an automatic repair,
         // and this call still returns the error message.
         if (x.Message.Contains("hexadecimal value 0x3C"))
           Common.CentralLogging("EvolveAdmin failed with known problem, invalid XML in the model mapping data. Place recovery file 'MissingOrMapping.xml' in App_Data folder. Please search the wiki for 'MissingOrMapping'.",x);
         else
           if (x.Message.Contains("AdminOrMapping is null"))
             Common.CentralLogging("EvolveAdmin failed with known problem, null XML in the model mapping data. Place recovery file 'MissingOrMapping.xml' in App_Data folder. Please search the wiki for 'MissingOrMapping'.",x);
         else
           if (x.Message.Contains("admin_CommonSuperclass"))
           {
               Common.CentralLogging("EvolveAdmin failed with known problem, missing table admin_CommonSuperclass, creating that table which will then be removed at evolve.",x);
               // Creates a placeholder table so that a later evolve finds something to drop.
               RepairMissing_admin_CommonSuperclass();
           }
         else
           Common.CentralLogging("EvolveAdmin:",x);
         return x.Message;
      }
     }

     /// <summary>
     /// Creates admin_CommonSuperclass with one dummy int column, under the same two locks as
     /// evolve; errors are logged at both levels and rethrown, and the connection always goes back
     /// to the mapper.
     /// </summary>
     internal static void RepairMissing_admin_CommonSuperclass()
     {
     try{
        lock(_objectToSerializeEvolveAdminDB)
        {
         string cs = Common.GetConnectionStringToEmbeddedDB();
         PersistenceMapperAdo2 persistence = CommonPMPBase.GetConfiguredSQLPMapper(DatabaseIdentity.Admin);
         ITypeSystemService tss = AppCompleteAdminEcoSpace.GetTypeSystemService();
         lock(tss) {
             // GetDatabaseConnection(false) is paired with ReturnDatabaseConnection in finally,
             // and every exec query taken from the connection is released in its own finally.
             var db=persistence.GetDatabaseConnection(false);
             try{
                 var execquery=db.GetExecQuery();
                 try{
                   execquery.AssignSqlText("CREATE TABLE admin_CommonSuperclass (dummy int)");
                   execquery.ExecSql();
                 }
                 finally{ db.ReleaseExecQuery(execquery);}
             }
             catch(Exception x)
             {
                 Common.CentralLogging("RepairMissing_admin_CommonSuperclass "+ x.Message);
                 throw;
             }
             finally
             {
                 persistence.ReturnDatabaseConnection(db);
             }
          }
        }
    }
    catch(Exception x)
    {
       Common.CentralLogging("RepairMissing_admin_CommonSuperclass:",x);
       throw;
    }

    }

     /// <summary>
     /// Rewrites the stored mapping info of the admin database from the current admin type system
     /// service without changing the schema; errors are logged and rethrown.
     /// </summary>
     internal static string RepairEvolveAdminDB()
     { 
     try{
        lock(_objectToSerializeEvolveAdminDB)
        {
         string cs = Common.GetConnectionStringToEmbeddedDB();
         PersistenceMapperAdo2 persistence = CommonPMPBase.GetConfiguredSQLPMapper(DatabaseIdentity.Admin);
         ITypeSystemService tss = AppCompleteAdminEcoSpace.GetTypeSystemService();
         lock(tss) 
             persistence.SaveMappingInfo(tss);

         return "Updated the mapping info for admindb";
       }
    }
    catch(Exception x)
    {
       Common.CentralLogging("RepairAdmin:",x);
       throw;
    }
     }

     /// <summary>
     /// Imports App_Data/MissingOrMapping.xml into Admin_ECO_ORMAPPING as the single row with id 0,
     /// replacing any existing rows, and renames the file to Used_MissingOrMapping.xml so it is
     /// applied only once. Returns at once when the file does not exist.
     /// </summary>
     internal static void LoadEvolveScriptFromMissingOrMappingIfExisting()
     {
       //transfer from missingordmap file                  
      string missingOrMappingFile = MapPathService.MapPath("~/App_Data/MissingOrMapping.xml");
      if(!File.Exists(missingOrMappingFile)) return ;
      
      lock(_objectToSerializeEvolveAdminDB)
      {
       string cs = Common.GetConnectionStringToEmbeddedDB();
       PersistenceMapperAdo2 persistence = CommonPMPBase.GetConfiguredSQLPMapper(DatabaseIdentity.Admin);
       ITypeSystemService tss = AppCompleteAdminEcoSpace.GetTypeSystemService();
       lock(tss) {
           var db=persistence.GetDatabaseConnection(false);
           try{
             var iquery=db.GetQuery();
             try{
                iquery.AssignSqlText("select * from Admin_ECO_ORMAPPING");
                iquery.Open();
                // The select only tests whether any row exists; the query is closed before the
                // delete runs on the same connection.
                bool rowpresent=!iquery.Eof;
                iquery.Close();
                if(rowpresent)
                {
                    var query=db.GetExecQuery();
                    try{
                         query.AssignSqlText("delete from Admin_ECO_ORMAPPING");
                         query.ExecSql();
                    }
                    finally{ db.ReleaseExecQuery(query);}
                }

                // The content is read into memory before the move, so the insert below still has
                // it after the rename.
                string importfile = File.ReadAllText(missingOrMappingFile);
                string usedfile = MapPathService.MapPath("~/App_Data/Used_MissingOrMapping.xml");
                if(File.Exists(usedfile)) File.Delete(usedfile);
                // The rename happens before the insert, so if the insert then fails the file is
                // already renamed and is not imported again on the next evolve.
                File.Move(missingOrMappingFile,usedfile);

                var insertquery=db.GetExecQuery();
                try{
                  // The mapping text goes in as the :param parameter rather than as part of the
                  // SQL text.
                  insertquery.AssignSqlText("insert into Admin_ECO_ORMAPPING (id,ECO_ORMAPPING) values (0,:param)");
                  var param=insertquery.ParamByName("param");
                  param.Value = importfile;
                  insertquery.ExecSql();
                }
                finally{ db.ReleaseExecQuery(insertquery);}

              }
              finally{ db.ReleaseQuery(iquery);}
           }
           catch(Exception err)
           {
              Common.CentralLogging("WriteEvolveScript "+ err.Message);
              throw;
           }
           finally
           {
             persistence.ReturnDatabaseConnection(db);
           }
         }
        }

    }


     /// <summary>
     /// Replaces the contents of the OR-mapping table with the given script as row id 0 by a delete
     /// followed by an insert, so after success the table holds exactly one row.
     /// </summary>
     internal static void WriteEvolveScript(string ascript)
     {
      try{
        lock(_objectToSerializeEvolveAdminDB)
        {
         string cs = Common.GetConnectionStringToEmbeddedDB();
         PersistenceMapperAdo2 persistence = CommonPMPBase.GetConfiguredSQLPMapper(DatabaseIdentity.Admin);
         ITypeSystemService tss = AppCompleteAdminEcoSpace.GetTypeSystemService();
         lock(tss) {
             var db=persistence.GetDatabaseConnection(false);
             try{
                 var execquery=db.GetExecQuery();
                 try{
                   // One exec query object runs both statements, with its SQL text reassigned
                   // before the second ExecSql.
                   execquery.AssignSqlText("delete from Admin_ECO_ORMAPPING");
                   execquery.ExecSql();

                   execquery.AssignSqlText("insert into Admin_ECO_ORMAPPING (id,ECO_ORMAPPING) values (0,:param)");
                   var param=execquery.ParamByName("param");
                   param.Value=ascript;
                   execquery.ExecSql();
                 }
                 finally{ db.ReleaseExecQuery(execquery);}
             }
             catch(Exception x)
             {
                 Common.CentralLogging("WriteEvolveScript "+ x.Message);
                 throw;
             }
             finally
             {
                 persistence.ReturnDatabaseConnection(db);
             }
          }
        }
    }
    catch(Exception x)
    {
       Common.CentralLogging("WriteEvolveScript:",x);
       throw;
    }

    }


     /// <summary>
     /// Returns the ECO_ORMAPPING value of the first row, or an empty string when the table has no
     /// rows; a value that is not a string becomes null through the as cast.
     /// </summary>
     internal static string ReadEvolveScript()
     {
     string s="";
     try{
        lock(_objectToSerializeEvolveAdminDB)
        {
         string cs = Common.GetConnectionStringToEmbeddedDB();
         PersistenceMapperAdo2 persistence = CommonPMPBase.GetConfiguredSQLPMapper(DatabaseIdentity.Admin);
         ITypeSystemService tss = AppCompleteAdminEcoSpace.GetTypeSystemService();
         lock(tss) {
             var db=persistence.GetDatabaseConnection(false);
             try{
               var iquery=db.GetQuery();
               try{
                 iquery.AssignSqlText("select ECO_ORMAPPING from Admin_ECO_ORMAPPING");
                 iquery.Open();
                 // The break means the loop body runs at most once, so only the first row is read.
                 while (!iquery.Eof)
                 {
                   s=iquery.FieldByName("ECO_ORMAPPING").Value as string;
                   break;
                 }
                 iquery.Close();
                }
                finally{ db.ReleaseQuery(iquery);}
             }
             catch(Exception x)
             {
                 Common.CentralLogging("ReadEvolveScript "+ x.Message);
                 throw;
             }
             finally
             {
                 persistence.ReturnDatabaseConnection(db);
             }

          }
          return s;
        }
    }
    catch(Exception x)
    {
       Common.CentralLogging("ReadEvolveScript:",x);
       throw;
    }

    }

     /// <summary>
     /// Reads the current password hash of user 'a' from the running admin database before passing
     /// the new bytes to SetAdminDBAsByteArray, so the swap can restore that hash on the new
     /// database after the restart; if there is no such user, an empty hash is passed and no
     /// restore happens.
     /// </summary>
     internal static string InjectAdminDB(byte[] newdb)
     {
       string adminPwdHash = "";
           // The borrowed space is always returned in finally, whether or not the OCL lookup
           // succeeds.
           var a = AppCompleteAdminEcoSpace.Borrow(true);
           try{
              a.Active = true;
               var useradm = a.Ocl.Evaluate("ASP_User.allinstances->select(name='a')->first").GetValue<Eco.Web.AspProviders.ASP_User>();
               if (useradm != null) adminPwdHash = useradm.Password;
           }
           finally
           {
               AppCompleteAdminEcoSpace.BorrowedReturn(a);
           }
       return SetAdminDBAsByteArray( ref newdb, adminPwdHash );
     }

     /// <summary>
     /// Writes DatabaseCompact.SnapshotRequest with the current time in ticks if no request exists
     /// yet, then restarts the process; the copy itself happens in CheckOnAdminDBSnapshot on the
     /// next start, when the database file is not yet in use.
     /// </summary>
     public static string SnapshotAdminDB()
     {
           string dp = MapPathService.MapPath("~/App_Data"); 
           Common.CentralLogging("Checking SnapshotadminDB");
           // An existing request keeps its original timestamp, so repeated requests do not extend
           // the 60-second give-up window in ConsiderGiveUpSnapshot.
           if (!File.Exists(dp+DatabaseCompact_SnapshotRequest))
           {
             var doc=System.Xml.Linq.XDocument.Parse("<root timeOfSnapshotInTicks='"+System.DateTime.Now.Ticks+"'/>");
             doc.Save(dp+DatabaseCompact_SnapshotRequest);
           }
           
          RestartMDrivenServer("Snapshot AdminDb on startup");
         
          return "Snapshot request handled - will restart to unlock db file";
     }

     /// <summary>
     /// Reads a snapshot taken earlier into admindb and returns a status text; when no snapshot
     /// exists, admindb stays null. The stream is opened with FileShare.ReadWrite, so the read is
     /// not blocked by other handles that share the file.
     /// </summary>
     public static string GetAdminDBAsByteArray(out byte[] admindb)
     {
       string r = "";
       admindb = null;
       //READDBFILE
       string dp = MapPathService.MapPath("~/App_Data"); 
 
           if (File.Exists(dp+DatabaseCompact_Snapshot))
           {
              var fsr = new FileStream(dp+DatabaseCompact_Snapshot, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
              admindb = new byte[fsr.Length];
              fsr.Read(admindb, 0, (int)fsr.Length);
              fsr.Close();
              // The status text names the file by the embedded engine in use, although the
              // snapshot file on disk has the same name in both cases.
              if (Common.GetEmbeddedDBIsVistaDBNotCompact())
                  r = "DatabaseVistaDB.vdb6 found and sent";
              else
                  r = "DatabaseCompact_Snapshot.sdf found and sent";
           }
           else
               r += "No " + DatabaseCompact_Snapshot + " found";
 
           return r;
      }

      /// <summary>
      /// Records the end time so that SetAppStartTime can see that a new start has happened since.
      /// </summary>
      public static void SetAppEndTime()
      {
        CommonServer._AppEndTime = DateTime.Now;
      }
     private static DateTime _AppEndTime=DateTime.MinValue;
     private static DateTime _AppStartTime=DateTime.MinValue;
      public static void SetAppStartTime() //Called once for every new AppInstance - which may happen after termination if ncecessary
      {
         // The start-up work runs when no start was recorded yet, or when an end was recorded
         // after the last start; for example, a start at 10:00 and an end at 10:30 let a call at
         // 10:31 run it again, while a second call at 10:05 with no end does nothing.
         if (_AppStartTime < _AppEndTime ||  _AppStartTime == DateTime.MinValue)// only first time - since we're no longer into the BeginRequest
         {
            _AppStartTime = DateTime.Now;
            // The snapshot check runs before the swap check, so a snapshot request copies the
            // database file as it was before any pending replacement is applied.
            Common.InstallTempDirectoryPath(Common.GetFilePathToAppData()+Path.DirectorySeparatorChar+"TempDir");
            CheckOnAdminDBSnapshot();
            CheckOn2StepAfterRestartSwap_SetAdminDBAsByteArray();
        }
      }

     /// <summary>
     /// Names of App_Data files used by the restart handshakes; each starts with a directory
     /// separator so it can be appended directly to the App_Data path.
     /// </summary>
     public static string DatabaseCompact_NEWFILEAFTERRESTARTSWAP=Path.DirectorySeparatorChar+"DatabaseCompact_NEWFILEAFTERRESTARTSWAP.sdf";
     public static string DatabaseCompact_SnapshotRequest=Path.DirectorySeparatorChar+"DatabaseCompact.SnapshotRequest";
     public static string DatabaseCompact_Snapshot=Path.DirectorySeparatorChar+"DatabaseCompact_Snapshot.dbfile";
     public static string dbswitchtriggerfile=Path.DirectorySeparatorChar+"dbswitchtriggerfile.xml";
     public static string SampleRequestProgress=Path.DirectorySeparatorChar+"SampleRequestProgress.xml";

     /// <summary>
     /// On start, if a snapshot request exists, copies the live embedded database file to the
     /// snapshot file and deletes the request. If the copy fails it may drop an old request,
     /// restarts the process and throws; the outer catch logs this so start-up continues.
     /// </summary>
     public static  void CheckOnAdminDBSnapshot() //Reading new db on appstart
     {
           string dp = MapPathService.MapPath("~/App_Data");
           
           try
           {
           Common.CentralLogging("Checking CheckOnAdminDBSnapshot");
           if (File.Exists(dp+DatabaseCompact_SnapshotRequest))
           {
             bool done = false;
             // The old snapshot is deleted first because File.Copy without overwrite throws when
             // the destination exists.
             if (File.Exists(dp+DatabaseCompact_Snapshot)) File.Delete(dp+DatabaseCompact_Snapshot);
             try{ 
                if (Common.GetEmbeddedDBIsVistaDBNotCompact())
                 File.Copy(dp+Path.DirectorySeparatorChar+"DatabaseVistaDB.vdb6",dp+DatabaseCompact_Snapshot);
                else
                 File.Copy(dp+Path.DirectorySeparatorChar+"DatabaseCompact.sdf",dp+DatabaseCompact_Snapshot);
                File.Delete(dp+DatabaseCompact_SnapshotRequest);
                done = true; 
             }
             catch 
             { 
                // Runs before the restart, so a request older than 60 seconds is dropped and the
                // server stops restarting for it.
                ConsiderGiveUpSnapshot();
                RestartMDrivenServer("Tried to Snapshot AdminDb but file was locked");
                throw new Exception("Trying to Snapshot Admin db");//give up now,wait for restart
              }
             if (done)
             {
               Common.CentralLogging("Action DONE CheckOnAdminDBSnapshot, will try to update pwd to old db's pwd");
             }
            }
           else Common.CentralLogging("NoAction CheckOnAdminDBSnapshot");
          }
          catch(Exception x)
          {
            Common.CentralLogging("CheckOnAdminDBSnapshot",x);
          }

     }

      /// <summary>
      /// Deletes the snapshot request file when its timeOfSnapshotInTicks is more than 60 seconds
      /// old; for example, a request written 75 seconds ago is removed, while one written 30
      /// seconds ago stays for another attempt. A missing root or attribute leaves the file in
      /// place.
      /// </summary>
      public static void ConsiderGiveUpSnapshot()
      {
          string dp = MapPathService.MapPath("~/App_Data");
           if (File.Exists(dp+DatabaseCompact_SnapshotRequest))
           {
              var doc=System.Xml.Linq.XDocument.Load(dp+DatabaseCompact_SnapshotRequest);
              if (doc.Root!=null)
              {   
                  var snapshottimeins=doc.Root.Attribute("timeOfSnapshotInTicks");
                  if (snapshottimeins!=null)
                  {
                       long snapshottimeticks=long.Parse(snapshottimeins.Value);
                       if (TimeSpan.FromTicks(DateTime.Now.Ticks-snapshottimeticks).TotalSeconds>60)
                       {
                           Common.CentralLogging("Giving up on DBSnapshot - waited for file lock to release for 60 secs");
                           File.Delete(dp+DatabaseCompact_SnapshotRequest);
                       }
                  }
             }
          }
      }


     /// <summary>
     /// Second step of replacing the admin database: if the swap file exists, the live file is
     /// moved aside to DatabaseCompact_Moved.sdf and the new file is moved into the live name.
     /// Then, if the trigger file holds a password hash, the new database is evolved to the current
     /// admin schema and the hash is written onto user 'a'. All errors are logged, not thrown.
     /// </summary>
     public static  void CheckOn2StepAfterRestartSwap_SetAdminDBAsByteArray() //Reading new db on appstart
     {
           string dp = MapPathService.MapPath("~/App_Data");
           
           try{
           Common.CentralLogging("Checking SetAdminDBAsByteArray_2StepAfterRestartSwap");
           if (File.Exists(dp+DatabaseCompact_NEWFILEAFTERRESTARTSWAP))
           {
             var done = false;
             // The previous moved-aside copy is deleted because File.Move throws when the
             // destination exists, so only the most recently replaced database is kept.
             if (File.Exists(dp+Path.DirectorySeparatorChar+"DatabaseCompact_Moved.sdf"))
                 File.Delete(dp+Path.DirectorySeparatorChar+"DatabaseCompact_Moved.sdf");
             try{ 
                 if (Common.GetEmbeddedDBIsVistaDBNotCompact())
                 {
                     // For VistaDB the live file is also moved to the .sdf-named backup; the
                     // backup name does not follow the engine.
                     File.Move(dp+Path.DirectorySeparatorChar+"DatabaseVistaDB.vdb6",dp+Path.DirectorySeparatorChar+"DatabaseCompact_Moved.sdf");
                     File.Move(dp+DatabaseCompact_NEWFILEAFTERRESTARTSWAP,dp+Path.DirectorySeparatorChar+"DatabaseVistaDB.vdb6");
                 }
                 else
                 {
                     File.Move(dp+Path.DirectorySeparatorChar+"DatabaseCompact.sdf",dp+Path.DirectorySeparatorChar+"DatabaseCompact_Moved.sdf");
                     File.Move(dp+DatabaseCompact_NEWFILEAFTERRESTARTSWAP,dp+Path.DirectorySeparatorChar+"DatabaseCompact.sdf");
                 }
                 done = true; 
             }
             catch { 
                // If the live file is locked, the process restarts and the throw ends this
                // attempt; the new file stays in place, so the next start tries again.
                RestartMDrivenServer("Tried to replace AdminDb but file was locked");
                throw new Exception("Trying to apply Admin db");//give up now,wait for restart
                }
             if (done)
             {
              Common.CentralLogging("Action DONE SetAdminDBAsByteArray_2StepAfterRestartSwap, will try to update pwd to old db's pwd");
              if (File.Exists(dp +dbswitchtriggerfile))
              {
                var doc=System.Xml.Linq.XDocument.Load(dp +dbswitchtriggerfile);
                // The trigger file is deleted as soon as it is read, so the evolve and the
                // password restore run only once, even if they fail.
                File.Delete(dp +dbswitchtriggerfile);
                var attr=doc.Root.Attribute("existingpwd");
                if (attr!=null && attr.Value != null)
                {
                  Common.CentralLogging("Action DONE should really try and evolve db - since the oldone may very well have an old schema");
                  // The evolve runs before the password update because the swapped-in database may
                  // have an older schema than the admin model expects.
                  Common.CentralLogging("EvolveAdminDB: "+EvolveAdminDB());

                  UpdatePWDOnAToPwdHash(attr.Value); //pass in pwd to connect to new db can fetch new db
                }
                
              }
             }
            }
            else Common.CentralLogging("NoAction SetAdminDBAsByteArray_2StepAfterRestartSwap File not found: "+dp +DatabaseCompact_NEWFILEAFTERRESTARTSWAP);
            }
            catch(Exception x){
               Common.CentralLogging("SetAdminDBAsByteArray_2StepAfterRestartSwap",x);
            }
     }

     /// <summary>
     /// Sets the password of user 'a' to the given hash and saves; empty input or a missing user
     /// leaves the database unchanged and logs that the password was not kept.
     /// </summary>
     private static void UpdatePWDOnAToPwdHash(string orgpwdhash)
     {
          bool done = false;
          Common.CentralLogging("Trying to inject existing MDriven password...");
          
          if (! String.IsNullOrEmpty(orgpwdhash))
          {
            var adm = AppCompleteAdminEcoSpace.Borrow(true);
            try{
                adm.Active = true;
                var user = adm.Ocl.Evaluate("ASP_User.allinstances->select(name='a')->first").GetValue<Eco.Web.AspProviders.ASP_User>();
                if (user != null)
                {
                  user.Password = orgpwdhash; 
                  adm.UpdateDatabase(); 
                  done = true; 
                }
            }
            finally
            {
                AppCompleteAdminEcoSpace.BorrowedReturn(adm);
            }
          }

          if (done)
              Common.CentralLogging("Password of MDrivenServer retained!");
          else
              Common.CentralLogging("Unable to retrain Password of MDrivenServer");
  } 

 
      /// <summary>
      /// First step of replacing the admin database: writes the bytes to the swap file, writes
      /// dbswitchtriggerfile.xml holding the password hash to restore, then restarts. Returns a
      /// status text; file errors are caught and returned rather than thrown.
      /// </summary>
      public static  string  SetAdminDBAsByteArray(ref byte[] admindb, string pwdhash )
     {//Request file - > restart to database switch -> grab the file

         string ret = "";
         string dp = MapPathService.MapPath("~/App_Data");
         try
         {
             if (File.Exists(dp+DatabaseCompact_NEWFILEAFTERRESTARTSWAP))
             {
                 File.Delete(dp+DatabaseCompact_NEWFILEAFTERRESTARTSWAP);
             }
             // Only the swap file is written here; the live file is replaced on the next start by
             // CheckOn2StepAfterRestartSwap_SetAdminDBAsByteArray.
             File.WriteAllBytes(dp+DatabaseCompact_NEWFILEAFTERRESTARTSWAP, admindb);

             Common.CentralLogging("Created new db file: " + dp + DatabaseCompact_NEWFILEAFTERRESTARTSWAP );
             
             
             System.Xml.Linq.XDocument doc = System.Xml.Linq.XDocument.Parse("<root grabnewdbonstart='true' existingpwd='"+pwdhash+"'/>");
       
             if (File.Exists(dp + dbswitchtriggerfile)) File.Delete(dp + dbswitchtriggerfile );    
             
             doc.Save(dp + dbswitchtriggerfile );

             Common.CentralLogging("Created trigger file: " + dp + dbswitchtriggerfile );    

             // The restart result is appended; if a sample download is holding restarts, the files
             // stay in place and are applied on a later start.
             ret += "\r\nTrying to restart to make server take new db:"+RestartMDrivenServer("Apply new AdminDB");
         }
         catch(Exception x)
         {
             ret += "\r\nUnableto apply AdminDB\r\n" + x.Message;
         }
         return ret;
      } 
      
       ///For recreation
     public static   string  CreateAdminDB_OnlyIfNoneExists()
     {
      // Makes sure the unique id file exists, then provisions the admin database only when none is
      // present. VistaDB copies its start template and returns a message when the template is
      // missing; Compact copies its template when one exists and otherwise creates an empty
      // database with the full schema. An existing database is never overwritten.
      EnsureUniqueIdFile();
 
      string dirpath = MapPathService.MapPath("~/App_Data");
      string createnewfrom;
      string createnewto;
      if (Common.GetEmbeddedDBIsVistaDBNotCompact())
      {
       createnewfrom = dirpath+Path.DirectorySeparatorChar+"DatabaseVistaDB_TkStartDb.vdb6";
       if (!File.Exists(createnewfrom))
            return "DatabaseVistaDB_TkStartDb.vdb6 not found, remove file UseVistaDBIfThisFileExists.xml to use Compact";
        
       if (File.Exists(dirpath+Path.DirectorySeparatorChar+"DatabaseVistaDB.vdb6"))
            return "Cannot copy DatabaseVistaDB_TkStartDb.vdb6, db already in place";
        
       createnewto = dirpath+Path.DirectorySeparatorChar+"DatabaseVistaDB.vdb6";

       File.Copy(createnewfrom,createnewto);
       return "DatabaseVistaDB_TkStartDb.vdb6 copied";
      }
      else
      { 
       createnewfrom = dirpath+Path.DirectorySeparatorChar+"DatabaseCompact_TkStartDb.sdf";
       if (File.Exists(createnewfrom))
       {
        if (File.Exists(dirpath+Path.DirectorySeparatorChar+"DatabaseCompact.sdf"))
            return "Cannot copy DatabaseCompact_TkStartDb.sdf, db already in place";
        
        createnewto = dirpath+Path.DirectorySeparatorChar+"DatabaseCompact.sdf";
        File.Copy(createnewfrom,createnewto);
        return "DatabaseCompact_TkStartDb.sdf copied";
       }
      else
       {
             
         // The App_Data directory is created in case it is missing, before SQL CE creates the file
         // inside it.
         Directory.CreateDirectory(dirpath);
         return CreateAdminDB(dirpath+Path.DirectorySeparatorChar+"DatabaseCompact.sdf");
       }
      }
     }

  
  /// <summary>
  /// Overwrites UniqueIdFile.xml with the given guid and the current UTC time formatted as yyyyMMdd
  /// HH:mm:ss.
  /// </summary>
  public static void ReCreateUniqueIdFile(string aguid)
  {
      string dirpath = MapPathService.MapPath("~/App_Data");
      string fn=dirpath+Path.DirectorySeparatorChar+"UniqueIdFile.xml";
      if (File.Exists(fn))
      {
              File.Delete(fn);
      }
      var doc=System.Xml.Linq.XDocument.Parse("<root guid='"+aguid+"' created='" + DateTime.UtcNow.ToString("yyyyMMdd HH:mm:ss")+"' />");
      Directory.CreateDirectory(dirpath);
      doc.Save(fn);
  }
  
  /// <summary>
  /// Cache for the guid read from UniqueIdFile.xml; after the first read, later calls return it
  /// without reading the file, as long as the file still exists.
  /// </summary>
  private static bool _readUniqueIdOnceThisRun;
  private static string _readUniqueId;
  /// <summary>
  /// Returns the installation guid, creating the file with a new guid when none exists. A newly
  /// created guid is not cached, so the next call reads it back from the file.
  /// </summary>
  public static string EnsureUniqueIdFile()
  {
      string dirpath = MapPathService.MapPath("~/App_Data");
      string fn=dirpath+Path.DirectorySeparatorChar+"UniqueIdFile.xml";
      if (File.Exists(fn))
      {
          if (_readUniqueIdOnceThisRun)
          {
              return _readUniqueId;
          }
          else
          {
              var doc=System.Xml.Linq.XDocument.Load(fn);
              _readUniqueId=doc.Root.Attribute("guid").Value;
              _readUniqueIdOnceThisRun = true;
              return doc.Root.Attribute("guid").Value;
          }
      }
      else
      {
          var guid=Guid.NewGuid().ToString();
          ReCreateUniqueIdFile(guid);
          return guid;
      }
    
  }
     
     //creates an empty user_conf database at the cs db
     internal static   string CreateAdminDB(string pathandname)
     {
      // An existing file returns a message and is never recreated.
      if(File.Exists(pathandname)) 
      {
           return "You already have a " +pathandname; 
      }
      else
      {
           // Creates an empty case-sensitive SQL CE database with LCID 1033 at the given path.
           string cs = @"Data Source='"+pathandname+"'; LCID=1033; Case Sensitive = TRUE";
           SqlCeEngine engine =new SqlCeEngine(cs);
           engine.CreateDatabase();
           engine.Dispose();
  
           string cs2 = Common.GetConnectionStringToEmbeddedDB();
  
           // The schema is created through the configured admin mapper rather than the path
           // argument, so it goes into whatever database that mapper's connection points to.
           PersistenceMapperAdo2 persistence1 = CommonPMPBase.GetConfiguredSQLPMapper(DatabaseIdentity.Admin);
           persistence1.CreateDatabaseSchema(AppCompleteAdminEcoSpace.GetTypeSystemService(), new DefaultCleanPsConfig(true));
           return  "Admin database create done";
      }
     }

     #region supporting maintenance methods

     /// <summary>
     /// Replaces App_Data/actualname with a copy of App_Data/newSettingFileName; the delete comes
     /// first because File.Copy without overwrite throws on an existing target.
     /// </summary>
     internal static  void ChangeServicesSetting(string newSettingFileName, string actualname)
     {
       string destfolder = MapPathService.MapPath("~/App_Data");
       string destfile= destfolder+Path.DirectorySeparatorChar+actualname;
       string newsetting = destfolder+Path.DirectorySeparatorChar+ newSettingFileName;    
       if (File.Exists(destfile)) File.Delete(destfile);
       File.Copy(newsetting,destfile);
     }
  
     /// <summary>
     /// Stores an uploaded model as a new version of the slot's application. It checks the
     /// two-factor code when required, validates the model, recreates the database for the first
     /// version or evolves it otherwise, makes the version current and trims the history. Returns
     /// 'ok' or the two-factor message; afterwards the borrowed space is destroyed rather than
     /// pooled.
     /// </summary>
     internal static   string SubmitNewModel(byte[] modlrcontent, DatabaseIdentity dbid, bool automatedDeploy,string username,string modelidIfKnown,string twoFactorUploadCode)
     {
        var a =AppCompleteAdminEcoSpace.Borrow(false);
        try{
          a.Active=true;
          var app=ACApplication.EnsureApp(a,dbid);

          var globalsettings=a.Extents.AllInstances<GlobalSettings>().FirstOrDefault();
          // When two-factor upload is on and the code check fails, the method returns the message
          // before anything is added.
          if (globalsettings!=null && globalsettings.TwoFactorForModelUpload)
          {
            if (!globalsettings.TwoFactorCodeCheck(twoFactorUploadCode))
              return "This server "+globalsettings.NameOfServer+" requires 2 factor verification for upload "+globalsettings.TwoFactorCodeGet();
          }

          var newversion = new ACApplicationVersion(a);
          newversion.ModlrFile=modlrcontent;
          newversion.ModelId=modelidIfKnown;
          app.ACApplicationVersion.Add(newversion);
          newversion.UploadedBy=username;
          newversion.CheckModel();
          newversion.CheckModelSuccess();

          // Count is 1 right after the first add, so the first upload recreates the slot database
          // and later uploads evolve it.
          if (app.ACApplicationVersion.Count==1)//first appversion
            newversion.ReCreateDatabase();
          else
            newversion.EvolveModel();

          // Saved once before CurrentVersion is set and again after trimming, so the new version
          // is stored before it is referenced.
          a.UpdateDatabase();
          app.CurrentVersion=newversion;

          AppCompleteGenericCommon.Common.MajorEventOccuredTime=DateTime.Now;
          // Deletes from index 0 until at most 8 versions remain; for example, 10 versions lose
          // the two at the front of the list.
          while (app.ACApplicationVersion.Count > 8)
          {
            app.ACApplicationVersion[0].AsIObject().Delete();
          }
          
          a.UpdateDatabase();

          // A new code is forced after each successful upload, so each code works for one upload.
          if (globalsettings!=null && globalsettings.TwoFactorForModelUpload)
            globalsettings.TwoFactorCodeForceNewCode();

          return "ok";
        }
        finally
        {
            AppCompleteAdminEcoSpace.BorrowedReturnAndDestruct(a);
        }
     }

     /// <summary>
     /// Runs the mapper's column and field consistency check for the named database and returns its
     /// findings, or a single 'nothing found' line. The admin database is checked through a
     /// borrowed admin space switched to the configured mapper; an app slot gets a new
     /// running-model space built from the slot's current model version. Any exception becomes one
     /// entry in the list.
     /// </summary>
     public static List<string> ColumnFieldConsistencyCheck(string dbstring)
     {
       var result = new List<string>();
       try{
         var dbid=Common.GetDatabaseIdFromString(dbstring);
         
         if (dbid == DatabaseIdentity.Admin)
         {
           var s=AppCompleteAdminEcoSpace.Borrow(false);
           try
           {
               var pm=CommonPMPBase.GetConfiguredSQLPMapper(dbid);
               // Active is switched off before the mapper is swapped and back on after, so the
               // space runs on the newly configured mapper.
               s.Active=false;
               s.PersistenceMapper=pm;
               s.Active=true;
              pm.ColumnFieldConsistencyCheck(result,s.GetEcoService<ITypeSystemService>(),true);
           }
           finally
           {
               AppCompleteAdminEcoSpace.BorrowedReturnAndDestruct(s);
           }
         }
         else
         {
           var adminspace=AppCompleteAdminEcoSpace.Borrow(false);
           try
           {
               adminspace.Active=true;
               AppCompleteGenericCommon.Common.CentralLogging("Getting new Admin EcoSys for Validate");
               var appslot=ACApplication.GetFromDatabaseIdentity(adminspace,dbid);
               // A slot with no current version gives no findings, which ends as the 'nothing
               // found' line.
               if (appslot.CurrentVersion!=null)
               {
                 var settings=EcoSpaceGenericx.AppSlotSettings.GetAppSlotSettings(dbid);
                 var directorypathForTempAss=AppCompleteGenericCommon.Common.DirectoryForTempAss();
                 var tmpdirpath=directorypathForTempAss+Path.DirectorySeparatorChar+appslot.DatabaseIdentity;
                 var ecoModelLayerSpace = EcoSpaceGenericx.RunningModelEcoSpaceBase.GetModelLayerForACApplicationVersion(appslot.CurrentVersion.ModlrFile, tmpdirpath, settings.ServerMode);
                 var errors = new System.Text.StringBuilder();
                 bool hadErrors = false;
                 // Building the space compiles the model into tmpdirpath; if that reports errors,
                 // the check is skipped.
                 var ecospace=EcoSpaceGenericx.RunningModelEcoSpaceBase.PrototypeRunGetNewRunningModelEcoSpace_Typed(appslot.GetCurrentCheckSumstring(), ecoModelLayerSpace, tmpdirpath, errors, ref hadErrors,dbstring,null);
                 if (!hadErrors) 
                 {
                   var pm=CommonPMPBase.GetConfiguredSQLPMapper(dbid);
                   ecospace.PersistenceMapper=pm;
                   ecospace.Active=true;
                   pm.ColumnFieldConsistencyCheck(result,ecospace.GetEcoService<ITypeSystemService>(),true);
                 }
               }
           }
           finally
           {
               AppCompleteAdminEcoSpace.BorrowedReturnAndDestruct(adminspace);
           }
         }
       }
       catch (Exception x)
       {
          result.Add(x.Message);
       }
       if (result.Count==0)
       {
          result.Add("Check done - nothing found");
       }
       return result;
     }



     /// <summary>
     /// Follows the same flow as ColumnFieldConsistencyCheck but calls ValidateDataStructure on the
     /// mapper.
     /// </summary>
     public static List<string> ValidateDB(string dbstring)
     {
       var result = new List<string>();
       try{
         var dbid=Common.GetDatabaseIdFromString(dbstring);
         
         if (dbid == DatabaseIdentity.Admin)
         {
           var s=AppCompleteAdminEcoSpace.Borrow(false);
           try
           {
               var pm=CommonPMPBase.GetConfiguredSQLPMapper(dbid);
               s.Active=false;
               s.PersistenceMapper=pm;
               s.Active=true;
              pm.ValidateDataStructure(result,s.GetEcoService<ITypeSystemService>(),true);
           }
           finally
           {
               AppCompleteAdminEcoSpace.BorrowedReturnAndDestruct(s);
           }
         }
         else
         {
           var adminspace=AppCompleteAdminEcoSpace.Borrow(false);
           try
           {
               adminspace.Active=true;
               AppCompleteGenericCommon.Common.CentralLogging("Getting new Admin EcoSys for Validate");
               var appslot=ACApplication.GetFromDatabaseIdentity(adminspace,dbid);
               if (appslot.CurrentVersion!=null)
               {
                 var settings=EcoSpaceGenericx.AppSlotSettings.GetAppSlotSettings(dbid);
                 var directorypathForTempAss=AppCompleteGenericCommon.Common.DirectoryForTempAss();
                 var tmpdirpath=directorypathForTempAss+Path.DirectorySeparatorChar+appslot.DatabaseIdentity;
                 var ecoModelLayerSpace = EcoSpaceGenericx.RunningModelEcoSpaceBase.GetModelLayerForACApplicationVersion(appslot.CurrentVersion.ModlrFile, tmpdirpath, settings.ServerMode);
                 var errors = new System.Text.StringBuilder();
                 bool hadErrors = false;
                 var ecospace=EcoSpaceGenericx.RunningModelEcoSpaceBase.PrototypeRunGetNewRunningModelEcoSpace_Typed(appslot.GetCurrentCheckSumstring(), ecoModelLayerSpace, tmpdirpath, errors, ref hadErrors,dbstring,null);
                 if (!hadErrors) 
                 {
                   var pm=CommonPMPBase.GetConfiguredSQLPMapper(dbid);
                   ecospace.PersistenceMapper=pm;
                   ecospace.Active=true;
                   pm.ValidateDataStructure(result,ecospace.GetEcoService<ITypeSystemService>(),true);
                 }
               }
           }
           finally
           {
               AppCompleteAdminEcoSpace.BorrowedReturnAndDestruct(adminspace);
           }
         }
       }
       catch (Exception x)
       {
          result.Add(x.Message);
       }
       if (result.Count==0)
       {
          result.Add("Check done - nothing found");
       }
       return result;
     }

     /// <summary>
     /// Copies the SSL variant over WebServices_ActualWFC.Config.
     /// </summary>
     public static void EnterSSLConfigMode()
     {
       ChangeServicesSetting("Webservices_WithSSl.config","WebServices_ActualWFC.Config");
     }
     
     /// <summary>
     /// Copies the non-SSL variant over WebServices_ActualWFC.Config.
     /// </summary>
     public static void EnterNonSSLConfigModeInsecure()
     {
       ChangeServicesSetting("Webservices_NoSSl.config","WebServices_ActualWFC.Config");
     }

     /// <summary>
     /// Restarts the process when a VistaDB error message reports a file lock held by another
     /// process; any other message does nothing.
     /// </summary>
     public static void CheckForVistaFileLock(string message)
     {
         if (message.Contains("another process has locked a portion of the file"))
         {
             RestartMDrivenServer("VistDB - other process file lock discovered - force KILL KILL KILL everything and hope it recovers.");
         }
     }

    /// <summary>
    /// Time at which a sample download began; restarts are deferred while it is set and less than 5
    /// minutes old.
    /// </summary>
    static DateTime _HoldOfRestartWaitForSample = DateTime.MinValue;
     /// <summary>
     /// Restarts the server by unloading the AppDomain and killing the current process, and returns
     /// the reason text. Restarts are refused within 5 minutes of a sample download start; for
     /// example, a download started 3 minutes ago makes this return the deferral message without
     /// restarting.
     /// </summary>
     public static string RestartMDrivenServer(string aReason)
     {
         if (_HoldOfRestartWaitForSample > DateTime.MinValue && _HoldOfRestartWaitForSample > DateTime.Now.AddMinutes(-5))
         {
             AppCompleteGenericCommon.Common.CentralLogging("RestartMDrivenServer defered because of Sample download in progress");
             return "RestartMDrivenServer defered because of Sample download in progress";
         }
     
            AppCompleteGenericCommon.Common.CentralLogging("RestartMDrivenServer:"+aReason);
          var result= aReason + ", calling UnloadAppDomain and it worked";
          // The flag is set before the unload attempt and stays set even if both restart attempts
          // fail.
          AppCompleteGenericCommon.Common.ShutDownAndKillEverything=true;

          try
          {
           System.Web.HttpRuntime.UnloadAppDomain();
           var thisprog=System.Diagnostics.Process.GetCurrentProcess();
           thisprog.Kill();
          }
          catch (Exception x)
          {
           AppCompleteGenericCommon.Common.CentralLogging("RestartMDrivenServer Error:"+x.Message);
           var fn = MapPathService.MapPath("~/Web.Config");
           AppCompleteGenericCommon.Common.CentralLogging("RestartMDrivenServer By thouching web.config instead");
           try{
             // Bumping Web.Config's last-write time is the fallback when unloading or killing
             // throws; ASP.NET watches that file and restarts the application when it changes.
             File.SetLastWriteTimeUtc(fn, DateTime.UtcNow); //save time in file'
           } catch (Exception xx) {
             AppCompleteGenericCommon.Common.CentralLogging("RestartMDrivenServer By thouching web.config instead - failed"+xx.Message);
           }
          }
          return result;
     }


     /// <summary>
     /// Borrows a mapper for slot 0, 1 or 2 from that slot's provider; any other identity returns
     /// null. Every borrowed mapper must go back through ReturnPMDBForAppSlot with the same
     /// identity.
     /// </summary>
     public static PersistenceMapperAdapter GetPMDBForAppSlot(DatabaseIdentity dbid)
     {
            PersistenceMapperAdapter pm=null;
            switch(dbid)
            {
              case DatabaseIdentity.AppSlot0 : pm=A0_PMP.Instance.GetPersistenceMapper(A0_PMP.Instance.GetTypeSystemService(true)) as PersistenceMapperAdapter;
                 break;
              case DatabaseIdentity.AppSlot1 : pm=A1_PMP.Instance.GetPersistenceMapper(A1_PMP.Instance.GetTypeSystemService(true)) as PersistenceMapperAdapter;
                 break;
              case DatabaseIdentity.AppSlot2 : pm=A2_PMP.Instance.GetPersistenceMapper(A2_PMP.Instance.GetTypeSystemService(true)) as PersistenceMapperAdapter;
                 break;
            }
            return pm;
     }

     /// <summary>
     /// Returns the mapper to the provider it came from; identities other than the three slots are
     /// ignored.
     /// </summary>
     public static void ReturnPMDBForAppSlot(DatabaseIdentity dbid,PersistenceMapperAdapter pm)
     {
            switch(dbid)
            {
              case DatabaseIdentity.AppSlot0 : A0_PMP.Instance.ReturnPersistenceMapper(pm);
                 break;
              case DatabaseIdentity.AppSlot1 : A1_PMP.Instance.ReturnPersistenceMapper(pm);
                 break;
              case DatabaseIdentity.AppSlot2 : A2_PMP.Instance.ReturnPersistenceMapper(pm);
                 break;
            }
     }

     /// <summary>
     /// Maps slot 0, 1 or 2 to its provider singleton and any other identity to null.
     /// </summary>
     public static CommonPMPBaseForAppSlots GetPMPInstanceForAppSlot(DatabaseIdentity dbid)
     {
            CommonPMPBaseForAppSlots pm=null;
            switch(dbid)
            {
              case DatabaseIdentity.AppSlot0 : pm=A0_PMP.Instance;
                 break;
              case DatabaseIdentity.AppSlot1 : pm=A1_PMP.Instance;
                 break;
              case DatabaseIdentity.AppSlot2 : pm=A2_PMP.Instance;
                 break;
            }
            return pm;
     }
     
     
     
     /// <summary>
     /// Copies the Windows variants over both the WCF and the web UI security configs.
     /// </summary>
     internal static   void UseWindowsAuthentication()
     {
       ChangeServicesSetting("WebServices_SecurityWCFWindows.config", "WebServices_SecurityWCFActual.Config");
       ChangeServicesSetting("WebServices_SecurityWEBUIWindows.config", "WebServices_SecurityWEBUIActual.Config"); 

     }
     
     /// <summary>
     /// Copies the Forms variants over both the WCF and the web UI security configs.
     /// </summary>
     internal static   void UseFormsAuthentication()
     {
       ChangeServicesSetting("WebServices_SecurityWCFForms.config", "WebServices_SecurityWCFActual.Config");
       ChangeServicesSetting("WebServices_SecurityWEBUIForms.config", "WebServices_SecurityWEBUIActual.Config");      
     }

     /// <summary>
     /// Makes the roles SuperAdmin, AppUser and ServiceUser exist: missing ones are created, every
     /// role with another name is deleted, and the space is saved. Duplicates of a known name are
     /// kept, since they only set the flag again.
     /// </summary>
     internal static   void EnsureRoles(AppCompleteAdminEcoSpace ecoSpaceAdmin)
     {
     
        var allroles=ecoSpaceAdmin.Extents.AllInstances<Eco.Web.AspProviders.ASP_Role>();
        bool hasSuperAdmin=false;
        bool hasAppUser=false;
        bool hasServiceUser=false;
        
        // Deletions are collected and done after the loop, so the collection being enumerated is
        // not changed during the loop.
        var trash = new List<Eco.Web.AspProviders.ASP_Role>(); 
        foreach (var r in allroles)
        {
            if (r.Name == "SuperAdmin")
                hasSuperAdmin=true;
            else
                if (r.Name == "AppUser")
                    hasAppUser=true;
            else
                if (r.Name == "ServiceUser")
                    hasServiceUser=true;
            else
                    trash.Add(r);
        }
        if (!hasSuperAdmin)
            new Eco.Web.AspProviders.ASP_Role(ecoSpaceAdmin){Name="SuperAdmin"};
        if (!hasAppUser)
            new Eco.Web.AspProviders.ASP_Role(ecoSpaceAdmin){Name="AppUser"};
        if (!hasServiceUser)
            new Eco.Web.AspProviders.ASP_Role(ecoSpaceAdmin){Name="ServiceUser"};

        foreach (var r in trash)
           r.AsIObject().Delete();

        ecoSpaceAdmin.UpdateDatabase();

     }

     /// <summary>
     /// Starts an asynchronous download of a zipped sample database to App_Data/SampleDB.zip and
     /// returns at once. When the download completes, the first .sdf entry is extracted to memory
     /// and injected as the new admin database, then the server restarts; each stage is recorded in
     /// SampleRequestProgress.xml.
     /// </summary>
     internal static string ApplySampleModel(string thevalue)
     {
           var wc = new System.Net.WebClient();           
           var filename = Common.GetFilePathToAppData()+Path.DirectorySeparatorChar+"SampleDB.zip";
           SampleExtractProgress("started");
           // The handler is attached before the download starts, so the completion event cannot be
           // missed.
           wc.DownloadFileCompleted+=(s,e)  => 
            {
              try{
                Common.CentralLogging("Download of SampleDB complete from "+thevalue);
                try{
                SampleExtractProgress("downloadedNotExtracted");
                Common.CentralLogging("Download of SampleDB reading zip "+filename);

                 using (var zf = Eco.Runtime.Zip.ZipFile.Read(filename))
                 {
                   foreach (var en in zf.EntryFileNames)
                   {
                     if (Path.GetExtension(en) == ".sdf")
                     {
                       Common.CentralLogging("Download of SampleDB found .sdf "+en);
                       var ms = new System.IO.MemoryStream(); 
                       // CRC errors are ignored for the entry, so a checksum mismatch does not
                       // stop extraction.
                       zf[en].DoNotThrowOnCRCError = true;
                       zf[en].Extract(ms);
                       ms.Position = 0;
                       ms.GetBuffer();
                       Common.CentralLogging("Download of SampleDB trying InjectAdminDB with bytelength "+ms.Length);

                       SampleExtractProgress("extacted");
                       // InjectAdminDB itself calls RestartMDrivenServer, but the hold is still
                       // set at that point, so that restart is deferred; the hold is cleared next,
                       // and the explicit restart below goes through.
                       string result =InjectAdminDB(ms.ToArray());
                       SampleExtractProgress("restartinitiated");

                       Common.CentralLogging("Download of SampleDB InjectAdminDB: "+result);
                       _HoldOfRestartWaitForSample = DateTime.MinValue;

                       CommonServer.RestartMDrivenServer("Sample requires restart to apply");

                       // Only the first .sdf entry is used; return leaves the loop, and the
                       // finally block still clears the hold.
                       return;
                     }
                     Common.CentralLogging("Download of SampleDB skipping since it is not sdf: "+en);
                     SampleExtractProgress("skippingNotSDF");
                   }
                 }
                 }
                 finally
                 {
                     // The hold is cleared on every path, including a zip with no .sdf entry, so
                     // later restarts are not blocked.
                     _HoldOfRestartWaitForSample = DateTime.MinValue;
                 }

              }
              catch (Exception x)
              {
                  Common.CentralLogging("Download of SampleDB Failed "+x.Message);
                  SampleExtractProgress("error "+x.Message);
              }
            };
           // The hold is set just before the download, so restarts requested meanwhile are
           // deferred until the handler runs or 5 minutes pass.
           _HoldOfRestartWaitForSample = DateTime.Now;
           wc.DownloadFileAsync(new Uri(thevalue),filename);
           
           return "Download of sample started - it will be applied thereafter";
     }

     /// <summary>
     /// Overwrites SampleRequestProgress.xml with the status and the current ticks; a null status
     /// is written as an empty attribute.
     /// </summary>
     private static void SampleExtractProgress(string status)
     {
      string dirpath = MapPathService.MapPath("~/App_Data");
      string fn=SampleRequestProgress;

      var doc=new System.Xml.Linq.XDocument(new System.Xml.Linq.XElement("root",
          new System.Xml.Linq.XAttribute("time",DateTime.Now.Ticks),
          new System.Xml.Linq.XAttribute("statusOfSampleFileDownloadAttempt",status ?? "")));
      doc.Save(dirpath+fn);
     }

     
     //revert
     internal static   string RevertBackToDefaultModel()
     {
       // Reads the start template for the embedded engine in use and injects it as the admin
       // database, which keeps the password hash of user 'a' and restarts the server.
       string path = Common.GetFilePathToAppData() + Path.DirectorySeparatorChar + "DatabaseCompact_TkStartDb.sdf";
       if (Common.GetEmbeddedDBIsVistaDBNotCompact())
           path = Common.GetFilePathToAppData() + Path.DirectorySeparatorChar + "DatabaseVistaDB_TkStartDb.vdb6";
       byte[] startdb = System.IO.File.ReadAllBytes(path);
     
      return CommonServer.InjectAdminDB(startdb);
     }

     /// <summary>
     /// Draws the named timing's work points as a 900x40 JPEG in a memory stream positioned at 0,
     /// which the caller owns. Bands for the last 10 hours, 2 hours, 20 minutes, 5 minutes and 1
     /// minute each start 6 pixels lower, and ongoing work is drawn in crimson over the one-minute
     /// band.
     /// </summary>
     internal static MemoryStream CreateAndWriteImageToStream(string timingName)
     {
      WorkPoint[] list;
      WorkPoint[] listOngoing;
      // Both arrays are read under the Timings lock, and drawing happens after it is released.
      lock(LogUsage.Timings)
      {
          list= LogUsage.Timings[timingName].List;
          listOngoing=LogUsage.Timings[timingName].ListOngoing;
      }

      int w=900;
      int h=40;

      using (Bitmap bmp = new Bitmap(w, h))
        {
          using (var g=Graphics.FromImage(bmp))
            {
                g.Clear(Color.WhiteSmoke);
                
                // All bands share this end time, so the right edge of each band is now.
                var last = DateTime.Now;
                
                DoOneIntervall(list,w, g, new Pen(Color.Blue){Width=3},0,DateTime.Now.AddHours(-10),last,false);
                DoOneIntervall(list,w, g, new Pen(Color.Green){Width=3},6,DateTime.Now.AddHours(-2),last,false);
                DoOneIntervall(list,w, g, new Pen(Color.DarkOrange){Width=3},12,DateTime.Now.AddMinutes(-20),last,false);
                DoOneIntervall(list,w, g, new Pen(Color.Orchid){Width=3},18,DateTime.Now.AddMinutes(-5),last,false);
                DoOneIntervall(list,w, g, new Pen(Color.Red){Width=3},24,DateTime.Now.AddMinutes(-1),last,false);//!!!assuming last is time NOW
                
                DoOneIntervall(listOngoing,w, g, new Pen(Color.Crimson){Width=3},24,DateTime.Now.AddMinutes(-1),last,true);

                var s = new System.IO.MemoryStream(); 
                bmp.Save(s, System.Drawing.Imaging.ImageFormat.Jpeg);
          
                //resetting position of the stream  
                s.Position = 0; 
                return s;
            }
        }

     }

     #region Timing diagram methods
     /// <summary>
     /// Maps each work point onto the width: x is w times the point's offset from first divided by
     /// the span, and the length is scaled the same way with a minimum of 1 pixel. For example, w
     /// 900 and a one-minute span with a point starting 30 seconds in and lasting 6 seconds give x
     /// 450 and length 90. Rows move down one pixel per point and cycle through the six rows below
     /// the offset; points before first get a negative x and fall off the left edge.
     /// </summary>
     private static void DoOneIntervall(WorkPoint[] list, int w, Graphics g, Pen pen, int yoffset, DateTime first, DateTime last, bool isOnGoing)
     {
        int yw=yoffset;
        double totms = (last - first).TotalMilliseconds;
        // The pen is disposed when drawing ends, so each call must be given a new pen.
        using (pen)
        foreach(var wp in list)
        {
          if (last > first)
          {
             yw++;

             var s = (wp.Start - first);
             int xs = (int)Math.Round(w * s.TotalMilliseconds / totms);
             
             int xw = 1;
             if (wp.Duration> TimeSpan.Zero)
             {
              xw = (int)Math.Round( w * wp.Duration.TotalMilliseconds / totms);
              xw = Math.Max(xw, 1);
             }

             g.DrawLine(pen, xs, yw, xs +xw, yw);
       
             if (yw > yoffset + 5)
                yw = yoffset;
         } 
       } 
      }
      #endregion Timing diagarm methods


     /// <summary>
     /// Replaces all server-side view models of the slot's application with the given job
     /// definitions and saves once, returning one line per added job. Blocking defaults to true and
     /// CachedAndAutoUpdated to false when they are not given.
     /// </summary>
     public static string UpdateServerSideJobsInternal(DatabaseIdentity dbid, ServerSideJobDefinition[] jobs)
     {
          var a =AppCompleteAdminEcoSpace.Borrow(true);
        try{
          a.Active=true;
          var app=ACApplication.EnsureApp(a,dbid);
          // A null app returns a message before anything is deleted.
          if (app==null) 
              return "Appslot not instansiated";

          string report="";
          var existing=app.ServerSideViewModel;
          // ToArray takes a copy first, because deleting members changes the collection being
          // enumerated.
          foreach (var ex in existing.ToArray())
          {
              ex.AsIObject().Delete();
          }
          foreach (var job in jobs)
          {
            var svm = new ServerSideViewModel(a);
            svm.Interval=job.Interval;
            svm.MaxAnswers=job.MaxItemsPerBatch;
            svm.Name=job.ViewModelName;
            svm.OclText=job.SelectOcl;
            svm.PreEAL=job.PreEAL;
            svm.Variables=job.Variables;
            if (job.Blocking.HasValue)
              svm.Blocking=job.Blocking.Value;
            else
              svm.Blocking=true;
            if (job.CachedAndAutoUpdated.HasValue)
                svm.CachedAndAutoUpdated=job.CachedAndAutoUpdated.Value;
            else
                svm.CachedAndAutoUpdated=false;
            
            

            app.ServerSideViewModel.Add(svm);
            report +="Added serverSideViewModel "+svm.Name+"\r\n";
          }
          a.UpdateDatabase();

          return report;

        }
        finally
        {
            AppCompleteAdminEcoSpace.BorrowedReturn(a);
        }
     }

    #endregion

     /// <summary>
     /// Provisions an admin database when none exists and then evolves it; the evolve result is not
     /// checked here.
     /// </summary>
     internal static void SanityCheckAtAppStart()
     {
      CommonServer.CreateAdminDB_OnlyIfNoneExists();
      CommonServer.EvolveAdminDB();

     }
  }
}
