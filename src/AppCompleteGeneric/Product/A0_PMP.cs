using DatabaseIdentity = MDriven.MDrivenServer.DatabaseIdentity;

namespace AppCompleteGeneric.APP_A0
{
    /// <summary>
    /// Persistence mapper provider of app slot A0: its database and the model running in it.
    /// Served over WCF by A0_PMPWCF and over Web API by A0_WebApiController.
    /// </summary>
    public class A0_PMP : CommonPMPBaseForAppSlots
    {
        public A0_PMP()
            : base()
        {
        }

        /// <summary>
        /// The one instance; after ReleaseInstance&lt;A0_PMP&gt;() the next use makes a new one.
        /// </summary>
        public static A0_PMP Instance
        {
            get { return GetInstance<A0_PMP>(); }
        }

        public override DatabaseIdentity DatabaseIdentity
        {
            get { return DatabaseIdentity.A0; }
        }
    }
}
