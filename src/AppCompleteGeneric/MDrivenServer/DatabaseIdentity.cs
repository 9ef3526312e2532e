namespace MDriven.MDrivenServer
{
    /// <summary>
    /// The databases this server serves: its own admin database and the three app slots a model
    /// can be deployed to. The files name the same slot in several ways (A0, AppSlot0, PServer40,
    /// DefaultApp ...); such names have the same value. For the short text of a slot use
    /// AppCompleteGenericCommon.Common.GetDatabaseIdAsString, since ToString may give any of the
    /// names that share a value.
    /// </summary>
    public enum DatabaseIdentity
    {
        Invalid = 0,

        // the server's own admin database
        Admin = 1,
        admin = Admin,
        ACAdminMaster = Admin,

        // app slot 0: the default application
        A0 = 2,
        AppSlot0 = A0,
        PServer40 = A0,
        DefaultApp = A0,

        // app slot 1: set up as slave by default
        A1 = 3,
        AppSlot1 = A1,
        PServer41 = A1,
        DefaultSlave = A1,

        // app slot 2: set up as master by default
        A2 = 4,
        AppSlot2 = A2,
        PServer42 = A2,
        DefaultMaster = A2,
    }
}
