/*
 * Defines the data-contract shapes that WCF serializes for portal clients: a settings string
 * paired with a signature string, a server-side job description, and a commit block that holds
 * changed values and old values as Datablock objects. Only the properties marked DataMember are
 * serialized; the private backing fields are plain storage. None of these classes check their
 * values, so null or empty strings reach the client unchanged.
 */
using Eco.DataRepresentation;
using Eco.Services;
using Eco.Web.AspProviders;
using System.Runtime.Serialization;
using System.ServiceModel;
using Eco.Wcf.Common;

namespace AppCompleteGeneric
{
	/// <summary>
	/// Portal client will get this serializeble object when asking: Please-Download-Portal-Configuration
	/// </summary>
	[DataContract]
	public class PortalPushConfiguration
	{
		private string _PortalSettings;
		[DataMember]
		public string PortalSettings
		{
			get { return _PortalSettings; }
			set { _PortalSettings = value; }
		}

		/// <summary>
		/// The signature is stored separately from PortalSettings and nothing here computes or
		/// verifies it, so the two match only if whoever sets them keeps them in step.
		/// </summary>
		private string _PortalSignatureOfSettings;
		[DataMember]
		public string PortalSignatureOfSettings
		{
			get { return _PortalSignatureOfSettings; }
			set { _PortalSignatureOfSettings = value; }
		}

	}

    // Portal client will get this serializeble object as part of the answer to server when asking: Please-Download-Portal-Configuration
    [DataContract]
    public partial class ServerSideJobDefinition
    {
        private string _ViewModelName;
        [DataMember]
        public string ViewModelName
        {
            get { return _ViewModelName; }
            set { _ViewModelName = value; }
        }

        private string _SelectOcl;
        [DataMember]
        public string SelectOcl
        {
            get { return _SelectOcl; }
            set { _SelectOcl = value; }
        }

        private int _Interval;
        [DataMember]
        public int Interval
        {
            get { return _Interval; }
            set { _Interval = value; }
        }

        private int _MaxItemsPerBatch;
        [DataMember]
        public int MaxItemsPerBatch
        {
            get { return _MaxItemsPerBatch; }
            set { _MaxItemsPerBatch = value; }
        }

        private string _PreEAL;
        [DataMember]
        public string PreEAL
        {
            get { return _PreEAL; }
            set { _PreEAL = value; }
        }

        private string _Variables;
        [DataMember]
        public string Variables
        {
            get { return _Variables; }
            set { _Variables = value; }
        }

        /// <summary>
        /// This is nullable, so a serialized job can leave Blocking unset, and a reader can tell
        /// null apart from false.
        /// </summary>
        private bool? _Blocking;
        [DataMember]
        public bool? Blocking
        {
            get { return _Blocking; }
            set { _Blocking = value; }
        }
    }



    /// <summary>
    /// The ServiceKnownType attribute names the static GetKnownTypes method on KnownTypesHelper as
    /// the source of extra known types for serialization.
    /// </summary>
    [DataContract]
    [ServiceKnownType("GetKnownTypes", typeof(KnownTypesHelper))]
    public class CommitBlockSerielizable
    {
        private Datablock _Changes;
        [DataMember]
        public Datablock Changes
        {
            get { return _Changes; }
            set { _Changes = value; }
        }

        private Datablock _OldValues;
        [DataMember]
        public Datablock OldValues
        {
            get { return _OldValues; }
            set { _OldValues = value; }
        }
    }
}
