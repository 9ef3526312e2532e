// Stand-in for the modelling framework's WCF service contract for remote persistence (not
// available here): a client object space fetches and saves through it instead of a local database.
using System.ServiceModel;
using Eco.DataRepresentation;
using Eco.Persistence;

namespace Eco.Wcf.Common
{
    [ServiceContract(Namespace = "http://standin.eco/persistence")]
    public interface IPersistenceMapperWCF
    {
        [OperationContract]
        Datablock Fetch(ObjectIdList idList, int[] memberIdList);

        [OperationContract]
        void Update(Datablock datablock, UpdatePrecondition precondition, out IdTranslationList translationList, out int version, out SyncVersion syncVersion, out UpdateResult result);
    }
}
