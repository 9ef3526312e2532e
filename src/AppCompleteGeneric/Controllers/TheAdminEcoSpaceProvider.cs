/*
 * Lends admin EcoSpaces wrapped in ESWrapper and takes them back, always borrowing with readerSync
 * on.
 */
using Eco.Handles;
using Eco.MVC;

namespace AppCompleteGeneric.Controllers
{ /// <summary>
  /// EcoSpaceProvider for Admin
  /// </summary> 
    public class TheAdminEcoSpaceProvider : IEcoSpaceCacheProvider
    {
        /// <summary>
        /// The wrapper passed in is not used; a separate space is borrowed each time.
        /// </summary>
        public IEcoSpaceCacheWrapper BorrowAgain(IEcoSpaceCacheWrapper ecoSpaceWrapperInterface)
        { 
            return new ESWrapper { EcoSpace = AppCompleteAdminEcoSpace.Borrow(readerSync: true) }; 
        }
        public IEcoSpaceCacheWrapper BorrowEcoSpace(EcoSpaceRequestInfo requestInfo)
        { 
            return new ESWrapper {EcoSpace = AppCompleteAdminEcoSpace.Borrow(readerSync:true)}; 
        }
        public void ReturnEcoSpace(IEcoSpaceCacheWrapper ecoSpaceWrapperInterface)
        { 
            AppCompleteAdminEcoSpace.BorrowedReturn(ecoSpaceWrapperInterface.EcoSpace as AppCompleteAdminEcoSpace); 
        }
    }     
}
