/*
 * Exposes A0_PMP as a WCF persistence mapper service, inheriting initialization, security checks
 * and update routing from PMapperAppCompleteBase.
 */
using System.Web;
using Eco.Wcf.Server;
using Eco.Wcf.Common;
using AppCompleteGeneric.admin;
using System.Net.Http;

namespace AppCompleteGeneric
{
	public class A0_PMPWCF : AppCompleteGeneric.admin.PMapperAppCompleteBase<A0_PMP>, IPersistenceMapperWCF
	{
		public A0_PMPWCF() : base()
		{
		}

		void A0_PMPWCF_CheckSecurityContext(object sender, Eco.Wcf.Server.CheckSecurityContextArgs e)
		{
		}
	}
}
