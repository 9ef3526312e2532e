/*
 * Supplies eco spaces for the pool override: a requested space type is mapped to its database
 * identity and fetched through ServicesLogic, and only running-model spaces are handed back.
 */
using System;
using Eco.Web;
using MDriven.MDrivenServer;
using EcoSpaceGenericx;
using Eco.Handles;

namespace AppCompleteGeneric
{
	public class EcoSpacePoolOverride: IEcoSpacePoolOverride
	{
		public EcoSpace GetEcoSpace(Type ecoSpaceType)
		{
            DatabaseIdentity dbid = RunningModelEcoSpaceBase.GetDBIdFromType(ecoSpaceType);
            return ServicesLogic.GetEcoSpaceX(dbid);
		}

        public void ReturnEcoSpace(EcoSpace ecoSpace)
        {
            if (ecoSpace is RunningModelEcoSpaceBase)
                ServicesLogic.ReturnEcoSpace(ecoSpace as RunningModelEcoSpaceBase);
        }
	}	
}
