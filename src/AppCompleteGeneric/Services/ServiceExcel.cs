/*
 * Service operation that imports tab-separated bytes into a database's ecospace through a named
 * view model and then saves them. The security context is checked unless SetIsLocalCall was called
 * on this instance first. The borrowed ecospace is always returned in the finally block.
 */
using System;
using System.Web;
using System.ServiceModel;
using System.Xml.Serialization;
using AppCompleteGeneric;
using Eco.ObjectRepresentation;
using Eco.UmlRt;
using Eco.Services;
using Eco.Persistence;
using AppCompleteGeneric.admin;
using System.IO;
using System.ServiceModel.Activation;

namespace AppCompleteGeneric.Services
{
    [ServiceContract(Namespace = "AppCompleteGeneric")]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public partial class ServiceExcel
    {
        private bool _isLocalCall;

        /// <summary>
        /// Call this before ImportTabSeparated to skip the security check for in-process callers.
        /// </summary>
        internal void SetIsLocalCall()
        {
            _isLocalCall = true;
        }

        private object GetXmlSafeStr(string p)
        {
            return p.Replace('"', '!').Replace('\'', '!').Replace('<', '!').Replace('>', '!');
        }

        [OperationContract]
        public void ImportTabSeparated(byte[] data, string databaseIdentity, string viewmodelName, bool useKey, string keycolumn)
        {
            if (!_isLocalCall)
                CommonServer.CheckSecurityContext();
            MDriven.MDrivenServer.DatabaseIdentity dbId = AppCompleteGenericCommon.Common.GetDatabaseIdFromString(databaseIdentity);
            IAppCompleteCommonEcoSpace e = ServicesLogic.GetEcoSpaceX(dbId) as IAppCompleteCommonEcoSpace;
            // When no ecospace is available the call ends quietly and imports nothing.
            if (e == null)
                return;

            try
            {
                MemoryStream ms = new MemoryStream(data);
                // The import changes objects in memory only, so the following UpdateDatabase is
                // what stores them.
                Eco.ViewModel.Runtime.ImportTabSeperated.ImportTabSep(ms, viewmodelName, useKey, keycolumn, "", e as Eco.Handles.EcoSpace, true);
                e.UpdateDatabase();
            }
            finally
            {
                ServicesLogic.ReturnEcoSpace(e as Eco.Handles.DefaultEcoSpace);
            }
        }
    }
}
