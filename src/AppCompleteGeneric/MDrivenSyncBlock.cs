/*
 * Bundles a serialized commit block with its time, model id and version number into one WCF data
 * contract.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using Eco.Wcf.Common;

namespace AppCompleteGeneric
{
    /// <summary>
    /// WCF asks KnownTypesHelper.GetKnownTypes for the extra types that may appear inside these
    /// serialized members.
    /// </summary>
    [DataContract]
    [ServiceKnownType("GetKnownTypes",typeof(KnownTypesHelper))]
    public class MDrivenSyncBlock
    {

        [DataMember]
        public CommitBlockSerielizable CommitBlock { get; set; }

        [DataMember]
        public DateTime Time { get; set; }

        [DataMember]
        public string ModelId { get; set; }

        [DataMember]
        public int VersionId { get; set; }

    }
}
