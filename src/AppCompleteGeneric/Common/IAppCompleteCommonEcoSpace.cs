namespace AppCompleteGeneric
{
    /// <summary>
    /// What the admin EcoSpace (AppCompleteAdminEcoSpace) and the EcoSpace of an uploaded model
    /// (EcoSpaceGenericx.RunningModelEcoSpaceBase) have in common for services that work on
    /// either of them, e.g. ServiceExcel's import.
    /// </summary>
    public interface IAppCompleteCommonEcoSpace
    {
        /// <summary>
        /// Saves the changed objects of the space to its database.
        /// </summary>
        void UpdateDatabase();
    }
}
