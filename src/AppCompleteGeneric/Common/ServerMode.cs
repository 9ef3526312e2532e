namespace AppCompleteGenericCommon
{
    /// <summary>
    /// The part an app slot plays: a normal application, a slave that copies a master's commits
    /// (AppSlave: writes go to the master), a read-only history slave, a slave keeping history of
    /// a transformed model (Historic), or a master that slaves read from.
    /// </summary>
    public enum ServerMode
    {
        Normal = 0,
        AppSlave = 1,
        HistorySlave = 2,
        Historic = 3,
        Master = 4,
    }
}
