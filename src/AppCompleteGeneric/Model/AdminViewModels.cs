/*
 * Holds, as string constants, the names and the single XML definition of eight admin ViewModels.
 * Each name constant equals the Name attribute of one ViewModel element in Xml, and that match is
 * what lets a page find its ViewModel by constant, so renaming one means renaming the other too.
 * The ViewModels bind OCL expressions over ACApplication, ServerSideViewModel, ASP_User, ASP_Role,
 * GlobalSettings and XmlExportGroup and lay their cells out on an X/Y grid. Some actions carry no
 * Expression, and their work falls to the hosting page.
 */
namespace AppCompleteGeneric
{
    /// <summary>
    /// The ViewModels of the admin model, in the ViewModel definition format of the framework
    /// (see ViewModelDefinitionsInApplication.Register): the admin pages (admin/*.aspx) and the
    /// Home controller's admin views show them. AppCompleteAdminEcoSpace registers them for its
    /// type when the type is first used.
    /// </summary>
    public static class AdminViewModels
    {
        /// <summary>The names the pages and controllers use.</summary>
        public const string AdminViewModel = "AdminViewModel";
        /// <summary>
        /// Rooted in one ACApplication. Rows 1 to 5 edit that app's job-related fields: variables,
        /// PreEAL, mail host, port, SSL, sender and credentials. Row 6 is an editable grid of every
        /// ServerSideViewModel of every app, ordered by Name, with the owning app's
        /// DatabaseIdentity read-only. Row 7 repeats every app's settings read-only, so the slots
        /// can be compared side by side while one is edited.
        /// </summary>
        public const string AdminViewModelPeriodicActions = "AdminViewModelPeriodicActions";
        /// <summary>
        /// The edit fields bind through the variable vPickedApp, not through the root object. Rows
        /// 1 to 5 therefore follow whichever app the picklist selects, with each app shown by its
        /// DatabaseIdentity, and they have nothing to show until one is picked. Row 0 lists every
        /// app's master and slave settings read-only. The four slave-progress variables are shown
        /// Static, and nothing in Xml assigns them, so any value they show is set by the code
        /// hosting the ViewModel.
        /// </summary>
        public const string AdminViewModelMasterAndSlave = "AdminViewModelMasterAndSlave";
        /// <summary>
        /// Has no Class attribute, so it needs no root object; both grids come from allinstances.
        /// The only editable cells are CacheInvalidationEnabled per app and CachedAndAutoUpdated
        /// per job. The job grid selects only jobs whose CachedAndAutoUpdated is already true, so
        /// it lists just the jobs that currently take part.
        /// </summary>
        public const string AdminViewModelCacheInvalidation = "AdminViewModelCacheInvalidation";
        /// <summary>
        /// The Users grid edits approval, lock-out and comment and shows each user's roles.
        /// RolesOfUser follows the current row of that grid through vCurrent_Users, and AllRoles
        /// lists every role by name. TakeRole and GiveRole are enabled only when both a user and a
        /// role are current, and both change RoleUser.Roles rather than the user's own Roles. When
        /// the user has no ASP_RoleUser yet, GiveRole first creates one and sets its UserName to
        /// the user's Name, then adds the role.
        /// </summary>
        public const string UserAndRolesAdmin = "UserAndRolesAdmin";
        /// <summary>
        /// Binds the one GlobalSettings object, obtained through oclSingleton, in a single nested
        /// column. All of its server-wide switches are editable except TwoFactorCode and PortalId,
        /// and PortalId shows the object's Guid.
        /// </summary>
        public const string AdminFunc = "AdminFunc";
        /// <summary>
        /// Neither action has an Expression, so pressing one changes nothing inside the ViewModel
        /// itself. The two String variables are the exchange area: vResult is shown Static at row
        /// 1, and vDBScript is an editable cell styled dbscript that spans 2 columns and 8 rows.
        /// </summary>
        public const string EvolveDebugPage = "EvolveDebugPage";
        /// <summary>
        /// Rooted in one ACApplication. The grid named self lists the root's XmlExportGroup rows.
        /// The Expressions grid follows the current group through vCurrent_self, so picking a group
        /// shows its export expressions. The three actions have no Expression. PlaceForFileUpload
        /// is a Static cell with an empty Presentation that only holds grid position 0,4 next to
        /// Import.
        /// </summary>
        public const string XmlExportViewModel = "XmlExportViewModel";

        /// <summary>
        /// One ViewModels document holds all eight definitions. The AdminViewModel name, whose
        /// constant is declared above the others, matches the first of them. Expressions are OCL,
        /// where self is the root object and v-prefixed names are variables. allinstances with
        /// orderby keeps the row order stable between renders. ReadOnlyExpression,
        /// EnableExpression, Action and Static decide whether a cell is editable, clickable or
        /// display-only. In AdminViewModel, Start is enabled only while State is not 'Started' and
        /// Stop only while it is. Because this is a verbatim string, each quote is written doubled
        /// and the less-than and greater-than signs appear as entities.
        /// </summary>
        public const string Xml = @"<ViewModels>

  <!-- Captions stand in the cell left of their field (X-1), so fields are at odd X. -->
  <!-- Applications and their model versions (Home/ModelInfo, admin/AdminApp.aspx; root: the app shown) -->
  <ViewModel Name=""AdminViewModel"" Class=""ACApplication"">
    <Column Name=""Apps"" Expression=""ACApplication.allinstances->orderby(a|a.DatabaseIdentity)"" Class=""ACApplication"" X=""0"" Y=""0"" ColSpan=""6"">
      <Column Name=""DatabaseIdentity"" Expression=""self.DatabaseIdentity"" ReadOnlyExpression=""true"" />
      <Column Name=""Name"" Expression=""self.Name"" />
      <Column Name=""State"" Expression=""self.State"" ReadOnlyExpression=""true"" />
      <Column Name=""CurrentVersion"" Expression=""self.CurrentVersion.VersionNumber"" ReadOnlyExpression=""true"" />
      <Column Name=""CurrentVersionState"" Expression=""self.CurrentVersion.State"" ReadOnlyExpression=""true"" />
      <Column Name=""AppVersions"" Expression=""self.ACApplicationVersion->orderby(v|v.VersionNumber)"" Class=""ACApplicationVersion"">
        <Column Name=""VersionNumber"" Expression=""self.VersionNumber"" ReadOnlyExpression=""true"" />
        <Column Name=""State"" Expression=""self.State"" ReadOnlyExpression=""true"" />
        <Column Name=""UploadedBy"" Expression=""self.UploadedBy"" ReadOnlyExpression=""true"" />
        <Column Name=""Changetime"" Expression=""self.Changetime"" ReadOnlyExpression=""true"" />
      </Column>
    </Column>
    <Column Name=""DatabaseIdentity"" Expression=""self.DatabaseIdentity"" ReadOnlyExpression=""true"" X=""1"" Y=""1"" />
    <Column Name=""Name"" Expression=""self.Name"" X=""3"" Y=""1"" />
    <Column Name=""State"" Expression=""self.State"" ReadOnlyExpression=""true"" X=""5"" Y=""1"" />
    <Column Name=""ConnectionType"" Expression=""self.ConnectionType"" X=""1"" Y=""2"" />
    <Column Name=""AlternateConnectionString"" Expression=""self.AlternateConnectionString"" X=""3"" Y=""2"" ColSpan=""3"" />
    <Column Name=""IsReversedDB"" Expression=""self.IsReversedDB"" X=""1"" Y=""3"" />
    <Column Name=""CurrentVersionNumber"" Expression=""self.CurrentVersion.VersionNumber"" ReadOnlyExpression=""true"" X=""3"" Y=""3"" />
    <Column Name=""CurrentVersionState"" Expression=""self.CurrentVersion.State"" ReadOnlyExpression=""true"" X=""5"" Y=""3"" />
    <Column Name=""ScheduledClosingMessage"" Expression=""self.ScheduledClosingMessage"" X=""1"" Y=""4"" ColSpan=""3"" />
    <Column Name=""ScheduledClosingTime"" Expression=""self.ScheduledClosingTime"" X=""5"" Y=""4"" />
    <Column Name=""Start"" Action=""true"" Expression=""self.Start()"" EnableExpression=""self.State&lt;&gt;'Started'"" X=""1"" Y=""5"" />
    <Column Name=""Stop"" Action=""true"" Expression=""self.Stop()"" EnableExpression=""self.State='Started'"" X=""3"" Y=""5"" />
    <Column Name=""Versions"" Expression=""self.ACApplicationVersion->orderby(v|v.VersionNumber)"" Class=""ACApplicationVersion"" X=""0"" Y=""6"" ColSpan=""6"">
      <Column Name=""VersionNumber"" Expression=""self.VersionNumber"" ReadOnlyExpression=""true"" />
      <Column Name=""State"" Expression=""self.State"" ReadOnlyExpression=""true"" />
      <Column Name=""UploadedBy"" Expression=""self.UploadedBy"" ReadOnlyExpression=""true"" />
      <Column Name=""Changetime"" Expression=""self.Changetime"" ReadOnlyExpression=""true"" />
      <Column Name=""ModelId"" Expression=""self.ModelId"" ReadOnlyExpression=""true"" />
      <Column Name=""CodeDressingStatus"" Expression=""self.CodeDressingStatus"" ReadOnlyExpression=""true"" />
      <Column Name=""ServerDBCreateAndEvolveLog"" Expression=""self.ServerDBCreateAndEvolveLog"" ReadOnlyExpression=""true"" />
    </Column>
  </ViewModel>

  <!-- An application's job settings, and the server-side jobs of all apps (Home/PeriodicActions, admin/AdminAppPeriodicActions.aspx) -->
  <ViewModel Name=""AdminViewModelPeriodicActions"" Class=""ACApplication"">
    <Column Name=""DatabaseIdentity"" Expression=""self.DatabaseIdentity"" ReadOnlyExpression=""true"" X=""1"" Y=""0"" />
    <Column Name=""Variables"" Expression=""self.Variables"" X=""1"" Y=""1"" ColSpan=""5"" />
    <Column Name=""PreEAL"" Expression=""self.PreEAL"" X=""1"" Y=""2"" ColSpan=""5"" />
    <Column Name=""EmailHost"" Expression=""self.EmailHost"" X=""1"" Y=""3"" />
    <Column Name=""EmailHostPort"" Expression=""self.EmailHostPort"" X=""3"" Y=""3"" />
    <Column Name=""EmailHostSSL"" Expression=""self.EmailHostSSL"" X=""5"" Y=""3"" />
    <Column Name=""EmailFrom"" Expression=""self.EmailFrom"" X=""1"" Y=""4"" />
    <Column Name=""EmailFromPresentation"" Expression=""self.EmailFromPresentation"" X=""3"" Y=""4"" />
    <Column Name=""EmailUseDefaultCredentials"" Expression=""self.EmailUseDefaultCredentials"" X=""5"" Y=""4"" />
    <Column Name=""EmailHostPWD"" Expression=""self.EmailHostPWD"" X=""1"" Y=""5"" />
    <Column Name=""Jobs"" Expression=""ServerSideViewModel.allinstances->orderby(s|s.Name)"" Class=""ServerSideViewModel"" X=""0"" Y=""6"" ColSpan=""6"">
      <Column Name=""App"" Expression=""self.ACApplication.DatabaseIdentity"" ReadOnlyExpression=""true"" />
      <Column Name=""Name"" Expression=""self.Name"" />
      <Column Name=""Interval"" Expression=""self.Interval"" />
      <Column Name=""MaxAnswers"" Expression=""self.MaxAnswers"" />
      <Column Name=""OclText"" Expression=""self.OclText"" />
      <Column Name=""Variables"" Expression=""self.Variables"" />
      <Column Name=""PreEAL"" Expression=""self.PreEAL"" />
      <Column Name=""Blocking"" Expression=""self.Blocking"" />
      <Column Name=""CachedAndAutoUpdated"" Expression=""self.CachedAndAutoUpdated"" />
      <Column Name=""RunASAPRequested"" Expression=""self.RunASAPRequested"" />
    </Column>
    <Column Name=""Apps"" Expression=""ACApplication.allinstances->orderby(a|a.DatabaseIdentity)"" Class=""ACApplication"" X=""0"" Y=""7"" ColSpan=""6"">
      <Column Name=""DatabaseIdentity"" Expression=""self.DatabaseIdentity"" ReadOnlyExpression=""true"" />
      <Column Name=""Variables"" Expression=""self.Variables"" ReadOnlyExpression=""true"" />
      <Column Name=""PreEAL"" Expression=""self.PreEAL"" ReadOnlyExpression=""true"" />
      <Column Name=""EmailHost"" Expression=""self.EmailHost"" ReadOnlyExpression=""true"" />
      <Column Name=""EmailHostPort"" Expression=""self.EmailHostPort"" ReadOnlyExpression=""true"" />
      <Column Name=""EmailHostSSL"" Expression=""self.EmailHostSSL"" ReadOnlyExpression=""true"" />
      <Column Name=""EmailFrom"" Expression=""self.EmailFrom"" ReadOnlyExpression=""true"" />
      <Column Name=""EmailFromPresentation"" Expression=""self.EmailFromPresentation"" ReadOnlyExpression=""true"" />
      <Column Name=""EmailUseDefaultCredentials"" Expression=""self.EmailUseDefaultCredentials"" ReadOnlyExpression=""true"" />
    </Column>
  </ViewModel>

  <!-- Master and slave settings of the picked app slot and the slave's progress (Home/MasterSlave, admin/AdminAppMasterAndSlav.aspx) -->
  <ViewModel Name=""AdminViewModelMasterAndSlave"" Class=""ACApplication"">
    <Variable Name=""vPickedApp"" Type=""ACApplication"" />
    <Variable Name=""vLatestCountUnmergedInSlave"" Type=""Int32"" />
    <Variable Name=""vLatestTimeMergeInSlave"" Type=""DateTime"" />
    <Variable Name=""vLatestTimeSeenInSlave"" Type=""DateTime"" />
    <Variable Name=""vSlaveMergedToTime"" Type=""DateTime"" />
    <Column Name=""Apps"" Expression=""ACApplication.allinstances->orderby(a|a.DatabaseIdentity)"" Class=""ACApplication"" X=""0"" Y=""0"" ColSpan=""6"">
      <Column Name=""DatabaseIdentity"" Expression=""self.DatabaseIdentity"" ReadOnlyExpression=""true"" />
      <Column Name=""ServerMode"" Expression=""self.ServerMode"" ReadOnlyExpression=""true"" />
      <Column Name=""MasterWhenSlaveURL"" Expression=""self.MasterWhenSlaveURL"" ReadOnlyExpression=""true"" />
      <Column Name=""MasterWhenSlaveAppSlot"" Expression=""self.MasterWhenSlaveAppSlot"" ReadOnlyExpression=""true"" />
      <Column Name=""MasterWhenSlaveUser"" Expression=""self.MasterWhenSlaveUser"" ReadOnlyExpression=""true"" />
      <Column Name=""MasterQueueLengthInDays"" Expression=""self.MasterQueueLengthInDays"" ReadOnlyExpression=""true"" />
      <Column Name=""PingServers"" Expression=""self.PingServers"" ReadOnlyExpression=""true"" />
      <Column Name=""ModelIdBeforeHistoryTransformation"" Expression=""self.ModelIdBeforeHistoryTransformation"" ReadOnlyExpression=""true"" />
    </Column>
    <Column Name=""PickedApp"" Expression=""vPickedApp"" PickList=""ACApplication.allinstances->orderby(a|a.DatabaseIdentity)"" PickListPresentation=""self.DatabaseIdentity"" X=""1"" Y=""1"" />
    <Column Name=""ServerMode"" Expression=""vPickedApp.ServerMode"" X=""3"" Y=""1"" />
    <Column Name=""MasterWhenSlaveURL"" Expression=""vPickedApp.MasterWhenSlaveURL"" X=""1"" Y=""2"" ColSpan=""3"" />
    <Column Name=""MasterWhenSlaveAppSlot"" Expression=""vPickedApp.MasterWhenSlaveAppSlot"" X=""5"" Y=""2"" />
    <Column Name=""MasterWhenSlaveUser"" Expression=""vPickedApp.MasterWhenSlaveUser"" X=""1"" Y=""3"" />
    <Column Name=""MasterWhenSlavePWD"" Expression=""vPickedApp.MasterWhenSlavePWD"" X=""3"" Y=""3"" />
    <Column Name=""MasterQueueLengthInDays"" Expression=""vPickedApp.MasterQueueLengthInDays"" X=""5"" Y=""3"" />
    <Column Name=""PingServers"" Expression=""vPickedApp.PingServers"" X=""1"" Y=""4"" ColSpan=""5"" />
    <Column Name=""ModelIdBeforeHistoryTransformation"" Expression=""vPickedApp.ModelIdBeforeHistoryTransformation"" X=""1"" Y=""5"" ColSpan=""5"" />
    <Column Name=""LatestCountUnmergedInSlave"" Expression=""vLatestCountUnmergedInSlave"" Static=""true"" X=""1"" Y=""6"" />
    <Column Name=""LatestTimeMergeInSlave"" Expression=""vLatestTimeMergeInSlave"" Static=""true"" X=""3"" Y=""6"" />
    <Column Name=""LatestTimeSeenInSlave"" Expression=""vLatestTimeSeenInSlave"" Static=""true"" X=""1"" Y=""7"" />
    <Column Name=""SlaveMergedToTime"" Expression=""vSlaveMergedToTime"" Static=""true"" X=""3"" Y=""7"" />
  </ViewModel>

  <!-- Which applications and jobs take part in cache invalidation (Home/Cacheinvalidation) -->
  <ViewModel Name=""AdminViewModelCacheInvalidation"">
    <Column Name=""Apps"" Expression=""ACApplication.allinstances->orderby(a|a.DatabaseIdentity)"" Class=""ACApplication"" X=""0"" Y=""0"">
      <Column Name=""DatabaseIdentity"" Expression=""self.DatabaseIdentity"" ReadOnlyExpression=""true"" />
      <Column Name=""Name"" Expression=""self.Name"" ReadOnlyExpression=""true"" />
      <Column Name=""CacheInvalidationEnabled"" Expression=""self.CacheInvalidationEnabled"" />
    </Column>
    <Column Name=""CachedJobs"" Expression=""ServerSideViewModel.allinstances->select(s|s.CachedAndAutoUpdated)"" Class=""ServerSideViewModel"" X=""0"" Y=""1"">
      <Column Name=""App"" Expression=""self.ACApplication.DatabaseIdentity"" ReadOnlyExpression=""true"" />
      <Column Name=""Name"" Expression=""self.Name"" ReadOnlyExpression=""true"" />
      <Column Name=""CachedAndAutoUpdated"" Expression=""self.CachedAndAutoUpdated"" />
    </Column>
  </ViewModel>

  <!-- Users and roles of the server (Home/Users, admin/UsersAndRolesAdmin.aspx): pick a user and a role, then give or take it -->
  <ViewModel Name=""UserAndRolesAdmin"">
    <Column Name=""Users"" Expression=""ASP_User.allinstances->orderby(u|u.Name)"" Class=""ASP_User"" X=""0"" Y=""0"" ColSpan=""2"">
      <Column Name=""Name"" Expression=""self.Name"" ReadOnlyExpression=""true"" />
      <Column Name=""IsApproved"" Expression=""self.IsApproved"" />
      <Column Name=""IsLockedOut"" Expression=""self.IsLockedOut"" />
      <Column Name=""Comment"" Expression=""self.Comment"" />
      <Column Name=""Roles"" Expression=""self.Roles"" Class=""ASP_Role"">
        <Column Name=""Name"" Expression=""self.Name"" ReadOnlyExpression=""true"" />
      </Column>
    </Column>
    <Column Name=""RolesOfUser"" Expression=""vCurrent_Users.Roles"" Class=""ASP_Role"" X=""0"" Y=""1"">
      <Column Name=""Name"" Expression=""self.Name"" ReadOnlyExpression=""true"" />
    </Column>
    <Column Name=""AllRoles"" Expression=""ASP_Role.allinstances->orderby(r|r.Name)"" Class=""ASP_Role"" X=""1"" Y=""1"">
      <Column Name=""Name"" Expression=""self.Name"" ReadOnlyExpression=""true"" />
    </Column>
    <Column Name=""TakeRole"" Action=""true"" EnableExpression=""vCurrent_Users->notEmpty and vCurrent_AllRoles->notEmpty"" Presentation=""Take the picked role from the user"" Expression=""vCurrent_Users.RoleUser.Roles.remove(vCurrent_AllRoles)"" X=""0"" Y=""2"" />
    <Column Name=""GiveRole"" Action=""true"" EnableExpression=""vCurrent_Users->notEmpty and vCurrent_AllRoles->notEmpty"" Presentation=""Give the picked role to the user"" Expression=""if vCurrent_Users.RoleUser->isEmpty then ASP_RoleUser.create.UserName := vCurrent_Users.Name endif; vCurrent_Users.RoleUser.Roles.add(vCurrent_AllRoles)"" X=""1"" Y=""2"" />
  </ViewModel>

  <!-- The server's global settings (Home/Admin) -->
  <ViewModel Name=""AdminFunc"">
    <Column Name=""Settings"" Expression=""GlobalSettings.oclSingleton"" Class=""GlobalSettings"" X=""0"" Y=""0"">
      <Column Name=""NameOfServer"" Expression=""self.NameOfServer"" />
      <Column Name=""ColorOfHeader"" Expression=""self.ColorOfHeader"" />
      <Column Name=""TurnOffRegistration"" Expression=""self.TurnOffRegistration"" />
      <Column Name=""AdminRequireIdentification"" Expression=""self.AdminRequireIdentification"" />
      <Column Name=""ServicesRequireIdentification"" Expression=""self.ServicesRequireIdentification"" />
      <Column Name=""HideServerFromLoadBalancerUntil"" Expression=""self.HideServerFromLoadBalancerUntil"" />
      <Column Name=""KeepLogForDays"" Expression=""self.KeepLogForDays"" />
      <Column Name=""TwoFactorForModelUpload"" Expression=""self.TwoFactorForModelUpload"" />
      <Column Name=""TwoFactorCode"" Expression=""self.TwoFactorCode"" ReadOnlyExpression=""true"" />
      <Column Name=""PortalId"" Expression=""self.Guid"" ReadOnlyExpression=""true"" />
    </Column>
  </ViewModel>

  <!-- Read and replace the OR-mapping row of the admin database (admin/EvolveDebugPage.aspx does the work of the actions) -->
  <ViewModel Name=""EvolveDebugPage"">
    <Variable Name=""vDBScript"" Type=""String"" />
    <Variable Name=""vResult"" Type=""String"" />
    <Column Name=""GetFromCurrent"" Action=""true"" Presentation=""Get mapping from the database"" X=""1"" Y=""0"" />
    <Column Name=""UpdateCurrentWithGiven"" Action=""true"" Presentation=""Write this mapping to the database"" X=""2"" Y=""0"" />
    <Column Name=""Result"" Expression=""vResult"" Static=""true"" X=""1"" Y=""1"" ColSpan=""2"" />
    <Column Name=""DBScript"" Expression=""vDBScript"" Style=""dbscript"" X=""1"" Y=""2"" ColSpan=""2"" RowSpan=""8"" />
  </ViewModel>

  <!-- XML export groups of an app slot (exportimport.aspx does the work of the actions; root: the app) -->
  <ViewModel Name=""XmlExportViewModel"" Class=""ACApplication"">
    <Column Name=""DatabaseIdentity"" Expression=""self.DatabaseIdentity"" ReadOnlyExpression=""true"" X=""0"" Y=""0"" />
    <Column Name=""self"" Expression=""self.XmlExportGroup"" Class=""XmlExportGroup"" X=""0"" Y=""1"" ColSpan=""3"">
      <Column Name=""Name"" Expression=""self.Name"" />
      <Column Name=""IdentityKeyName"" Expression=""self.IdentityKeyName"" />
    </Column>
    <Column Name=""Expressions"" Expression=""vCurrent_self.XmlExportExpression"" Class=""XmlExportExpression"" X=""0"" Y=""2"" ColSpan=""3"">
      <Column Name=""Expression"" Expression=""self.Expression"" />
    </Column>
    <Column Name=""CreateExportAllGroup"" Action=""true"" Presentation=""New group exporting everything"" X=""0"" Y=""3"" />
    <Column Name=""Export"" Action=""true"" Presentation=""Export the selected group"" X=""1"" Y=""3"" />
    <Column Name=""PlaceForFileUpload"" Static=""true"" Presentation="""" X=""0"" Y=""4"" />
    <Column Name=""Import"" Action=""true"" Presentation=""Import the uploaded file"" X=""1"" Y=""4"" />
  </ViewModel>

</ViewModels>";
    }
}
