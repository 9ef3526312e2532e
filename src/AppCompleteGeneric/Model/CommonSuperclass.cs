using System;
using Eco.ObjectRepresentation;
using Eco.Services;

namespace AppCompleteGeneric
{
    /// <summary>
    /// Superclass of every class of the admin model: an identity that survives copies of the
    /// admin database (Guid; the one of GlobalSettings is the server's portal id) and the times
    /// the object was created and last changed. Abstract, so it has no table of its own.
    /// </summary>
    public abstract class CommonSuperclass : EcoModelObject
    {
        protected CommonSuperclass(IEcoServiceProvider serviceProvider)
            : base(serviceProvider)
        {
            Guid = Guid.NewGuid();
            Createtime = DateTime.Now;
            Changetime = Createtime;
        }

        public Guid Guid { get; set; }

        public DateTime Createtime { get; set; }

        public DateTime Changetime { get; set; }

        /// <summary>
        /// Marks the object as changed now.
        /// </summary>
        protected void Touch()
        {
            Changetime = DateTime.Now;
        }
    }

    /// <summary>
    /// Where the database of an app slot lives: Local is the embedded database file in App_Data;
    /// SqlServer means ACApplication.AlternateConnectionString names a SQL Server database.
    /// </summary>
    public enum ConnectionType
    {
        Local = 0,
        SqlServer = 1,
    }

    /// <summary>
    /// One row of the server's log kept in the admin database; rows older than
    /// GlobalSettings.KeepLogForDays are deleted when the log file is truncated.
    /// </summary>
    public class LogRow : CommonSuperclass
    {
        public LogRow(IEcoServiceProvider serviceProvider)
            : base(serviceProvider)
        {
        }

        public string Category { get; set; }

        public string Text { get; set; }
    }

    /// <summary>
    /// One recorded value of a key performance indicator: a kpi* column of a server-side job's
    /// ViewModel (GroupName = the ViewModel, Name = the column) in an app slot (DatabaseIdentity).
    /// </summary>
    public class KPIValue : CommonSuperclass
    {
        public KPIValue(IEcoServiceProvider serviceProvider)
            : base(serviceProvider)
        {
        }

        public DateTime Time { get; set; }

        public int Value { get; set; }

        public string DatabaseIdentity { get; set; }

        public string GroupName { get; set; }

        public string Name { get; set; }
    }
}
