using Eco.ObjectRepresentation;
using Eco.Services;

namespace AppCompleteGeneric
{
    /// <summary>
    /// A server-side job of an app slot: every Interval seconds the watch loop runs the OCL-PS
    /// selection OclText (at most MaxAnswers objects) in the slot's running model and, for each
    /// object found, executes the actions of the ViewModel called Name. Variables ("name:type" per
    /// line) and PreEAL prepare the variables the selection and the actions see; those of the
    /// ACApplication come first. Deployed with the model (UpdateServerSideJobs).
    /// </summary>
    public class ServerSideViewModel : CommonSuperclass
    {
        private ACApplication _aCApplication;

        public ServerSideViewModel(IEcoServiceProvider serviceProvider)
            : base(serviceProvider)
        {
            Blocking = true;
        }

        /// <summary>The name of the ViewModel in the running model whose actions are run.</summary>
        public string Name { get; set; }

        /// <summary>Seconds between two runs.</summary>
        public int? Interval { get; set; }

        /// <summary>Most objects handled in one run.</summary>
        public int? MaxAnswers { get; set; }

        /// <summary>The OCL-PS selection of the objects to run the ViewModel on.</summary>
        public string OclText { get; set; }

        public string PreEAL { get; set; }

        public string Variables { get; set; }

        public bool Blocking { get; set; }

        public bool CachedAndAutoUpdated { get; set; }

        /// <summary>
        /// Set by RunASAP (a user asked for a run now); the watch loop takes it with
        /// TakeRunASAPRequest.
        /// </summary>
        public bool RunASAPRequested { get; set; }

        /// <summary>The selection the watch loop runs (derived from OclText).</summary>
        public string Ocl
        {
            get { return OclText; }
        }

        /// <summary>
        /// The selection as it is run, shown in the OCL-PS tool (Data_A0/OclPsFromSS): OclText
        /// without surrounding white space.
        /// </summary>
        public string OclEffective
        {
            get { return OclText == null ? null : OclText.Trim(); }
        }

        public ACApplication ACApplication
        {
            get { return _aCApplication; }
            set { AdminModelLinks.SetSingleEnd(ref _aCApplication, value, this, o => o.ServerSideViewModel); }
        }

        /// <summary>
        /// Asks for a run at the next lap of the watch loop, without waiting for Interval.
        /// </summary>
        public void RunASAP()
        {
            RunASAPRequested = true;
            Touch();
        }

        /// <summary>
        /// True once after RunASAP, clearing the request.
        /// </summary>
        public bool TakeRunASAPRequest()
        {
            if (!RunASAPRequested)
                return false;
            RunASAPRequested = false;
            return true;
        }
    }
}
