using System.Runtime.Serialization;

namespace AppCompleteGeneric
{
    // Second half of ServerSideJobDefinition (PortalPushConfiguration.cs): the member added to the
    // message after the first ones.
    public partial class ServerSideJobDefinition
    {
        private bool? _CachedAndAutoUpdated;
        /// <summary>
        /// Nullable like Blocking: a sender that does not know the member leaves it absent, and the
        /// server then stores false (CommonServer.UpdateServerSideJobsInternal).
        /// </summary>
        [DataMember]
        public bool? CachedAndAutoUpdated
        {
            get { return _CachedAndAutoUpdated; }
            set { _CachedAndAutoUpdated = value; }
        }
    }
}
