/*
 * Exposes AppCompleteGenericPMP as a WCF persistence mapper service that runs CommonServer's
 * security check whenever the base raises CheckSecurityContext.
 */
using System.Web;
using Eco.Wcf.Server;
using Eco.Wcf.Common;
using AppCompleteGeneric.admin;
using System.Net.Http;

namespace AppCompleteGeneric
{
	/// <summary>
	/// Multiple concurrency lets WCF dispatch calls on one instance in parallel, so handlers must
	/// tolerate concurrent calls.
	/// </summary>
	[System.ServiceModel.ServiceBehavior(ConcurrencyMode = System.ServiceModel.ConcurrencyMode.Multiple)]
	public class AppCompleteGenericPMPWCF : PersistenceMapperProviderWCF<AppCompleteGenericPMP>, IPersistenceMapperWCF
	{
		public AppCompleteGenericPMPWCF() : base()
		{
			this.CheckSecurityContext += AppCompleteGenericPMPWCF_CheckSecurityContext;
		}

		void AppCompleteGenericPMPWCF_CheckSecurityContext(object sender, Eco.Wcf.Server.CheckSecurityContextArgs e)
		{
			AppCompleteGeneric.admin.CommonServer.CheckSecurityContext();
		}
	}
}
