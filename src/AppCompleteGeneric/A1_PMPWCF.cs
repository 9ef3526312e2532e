/*
 * Exposes A1_PMP as a WCF persistence mapper service; all behavior comes from
 * PMapperAppCompleteBase.
 */
using System.Web;
using Eco.Wcf.Server;
using Eco.Wcf.Common;
using AppCompleteGeneric.admin;
using System.Net.Http;

namespace AppCompleteGeneric
{
	public class A1_PMPWCF : AppCompleteGeneric.admin.PMapperAppCompleteBase<A1_PMP>, IPersistenceMapperWCF
	{
		public A1_PMPWCF() : base()
		{
		}
	}
}
