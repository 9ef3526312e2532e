using System.ServiceModel;
using System.ServiceModel.Web;

namespace AppCompleteGeneric
{
    /// <summary>
    /// The WCF contract of JSONService: read and write the objects of a running model (app slot
    /// "A0", "A1" or "A2") as JSON text. Both operations take and return plain strings that hold
    /// JSON, so the contract works over SOAP bindings as well as over web (JSON) bindings.
    /// </summary>
    [ServiceContract(Namespace = "AppCompleteGeneric")]
    public interface IJSONService
    {
        /// <summary>
        /// Creates or changes the objects of jsonArrayOfUpdateObjects (external ids starting with
        /// "new" are created) and deletes those of jsonArrayOfDeleteObjects, in one transaction.
        /// Returns {'updated':n , 'changedids':[...]} or the error text.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "Update?databaseIdentity={databaseIdentity}&jsonArrayOfUpdateObjects={jsonArrayOfUpdateObjects}&jsonArrayOfDeleteObjects={jsonArrayOfDeleteObjects}", ResponseFormat = WebMessageFormat.Json)]
        string Update(string databaseIdentity, string jsonArrayOfUpdateObjects, string jsonArrayOfDeleteObjects);

        /// <summary>
        /// Runs the OCL-PS expression (maxans answers from offset) and returns the hits as a JSON
        /// array, each shaped by the named ViewModel or, without one, by the class's own members.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomException))]
        [WebInvoke(Method = "POST", UriTemplate = "Query?databaseIdentity={databaseIdentity}&ocl={ocl}&viewmodel={viewmodel}&maxans={maxans}&offset={offset}", ResponseFormat = WebMessageFormat.Json)]
        string Query(string databaseIdentity, string ocl, string viewmodel, int maxans, int offset);
    }
}
