using DatabaseIdentity = MDriven.MDrivenServer.DatabaseIdentity;

namespace AppCompleteGeneric.APP_A2
{
    /// <summary>
    /// Persistence mapper provider of app slot A2: its database and the model running in it.
    /// Served over WCF by A2_PMPWCF and over Web API by A2_WebApiController.
    /// </summary>
    public class A2_PMP : CommonPMPBaseForAppSlots
    {
        public A2_PMP()
            : base()
        {
        }

        /// <summary>
        /// The one instance; after ReleaseInstance&lt;A2_PMP&gt;() the next use makes a new one.
        /// </summary>
        public static A2_PMP Instance
        {
            get { return GetInstance<A2_PMP>(); }
        }

        public override DatabaseIdentity DatabaseIdentity
        {
            get { return DatabaseIdentity.A2; }
        }
    }
}
