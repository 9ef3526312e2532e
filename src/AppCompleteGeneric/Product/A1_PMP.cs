using DatabaseIdentity = MDriven.MDrivenServer.DatabaseIdentity;

namespace AppCompleteGeneric.APP_A1
{
    /// <summary>
    /// Persistence mapper provider of app slot A1: its database and the model running in it.
    /// Served over WCF by A1_PMPWCF and over Web API by A1_WebApiController.
    /// </summary>
    public class A1_PMP : CommonPMPBaseForAppSlots
    {
        public A1_PMP()
            : base()
        {
        }

        /// <summary>
        /// The one instance; after ReleaseInstance&lt;A1_PMP&gt;() the next use makes a new one.
        /// </summary>
        public static A1_PMP Instance
        {
            get { return GetInstance<A1_PMP>(); }
        }

        public override DatabaseIdentity DatabaseIdentity
        {
            get { return DatabaseIdentity.A1; }
        }
    }
}
