/*
 * Exposes A2_PMP as a WCF persistence mapper service; all behavior comes from
 * PMapperAppCompleteBase.
 */
using System.Web;
using Eco.Wcf.Server;
using Eco.Wcf.Common;
using AppCompleteGeneric.admin;
using System.Net.Http;

namespace AppCompleteGeneric
{
	public class A2_PMPWCF : AppCompleteGeneric.admin.PMapperAppCompleteBase<A2_PMP>, IPersistenceMapperWCF
	{
		public A2_PMPWCF() : base()
		{
		}
	}
}
