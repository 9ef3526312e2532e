// Stand-in for the modelling framework's database cleaning options (not available here): what a
// schema creation does with what is already in the database.
namespace Eco.Persistence.Cleaner
{
    public interface ICleanPsConfig
    {
        /// <summary>True: tables of an earlier schema are dropped before the new ones are created.</summary>
        bool DropExistingTables { get; }
    }
}
