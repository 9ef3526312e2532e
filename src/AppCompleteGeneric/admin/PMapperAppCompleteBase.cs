/*
 * Serves a persistence mapper provider of type T over WCF and hands security checks and updates to
 * shared CommonServer logic. The constructor initializes CommonServer and then hooks its security
 * check. Update checks and updates pass typeof(T), so CommonServer can tell the providers apart.
 */
using AppCompleteGeneric.admin;
using Eco.DataRepresentation;
using Eco.Persistence;
using Eco.Wcf.Common;
using Eco.Wcf.Server;
using System.Web;

namespace AppCompleteGeneric.admin
{
	[System.ServiceModel.ServiceBehavior(ConcurrencyMode = System.ServiceModel.ConcurrencyMode.Multiple)]
	public class PMapperAppCompleteBase<T> : PersistenceMapperProviderWCF<T>
	  where T : Eco.Persistence.PersistenceMapperProvider
	{
		/// <summary>
		/// Starts null and is passed by ref to CommonUpdateOverride, which can create it or reuse
		/// it across updates on this instance.
		/// </summary>
		MDriven.WebApi.Client.PersistenceMapperWEBAPIClient _persistenceMapperWEBAPIClient;

		public PMapperAppCompleteBase()
		{
			// Runs before the security handler is attached, so CommonServer is initialized before
			// any check can use it.
			CommonServer.EnsureInit();
			this.CheckSecurityContext += PMapperAppCompleteBase_CheckSecurityContext;
		}

		void PMapperAppCompleteBase_CheckSecurityContext(object sender, Eco.Wcf.Server.CheckSecurityContextArgs e)
		{
			CommonServer.CheckSecurityContext();
		}

		protected override bool CheckUpdateOverride()
		{
			return CommonServer.CommonCheckOverride(typeof(T));
		}

		protected override void UpdateOverride(Eco.Persistence.IPersistenceMapper originalpmapper, Eco.DataRepresentation.Datablock datablock, Eco.Persistence.UpdatePrecondition precondition, out Eco.DataRepresentation.IdTranslationList translationList, out int version, out Eco.Persistence.SyncVersion syncVersion, out Eco.Persistence.UpdateResult result)
		{
			CommonServer.CommonUpdateOverride(typeof(T), ref _persistenceMapperWEBAPIClient, originalpmapper, datablock, precondition, out translationList, out version, out syncVersion, out result);
		}
	} // class PMapperAppCompleteBase
} // namespace AppCompleteGeneric.admin
