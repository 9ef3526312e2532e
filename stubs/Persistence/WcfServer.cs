// Stand-in for the modelling framework's WCF persistence service host (not available here): the
// service class behind a .svc that serves the persistence mapper of the provider T. Each call
// first raises CheckSecurityContext (a handler throws to refuse it); an update can be taken over
// by a subclass (CheckUpdateOverride / UpdateOverride).
using System;
using Eco.DataRepresentation;
using Eco.Persistence;
using Eco.Wcf.Common;

namespace Eco.Wcf.Server
{
    public class CheckSecurityContextArgs : EventArgs
    {
        public CheckSecurityContextArgs(string operation)
        {
            Operation = operation;
        }

        /// <summary>The service operation being called (Fetch, Update).</summary>
        public string Operation { get; }
    }

    public class PersistenceMapperProviderWCF<T> : IPersistenceMapperWCF where T : PersistenceMapperProvider
    {
        public event EventHandler<CheckSecurityContextArgs> CheckSecurityContext;

        protected T Provider => (T)PersistenceMapperProvider.GetInstance(typeof(T));

        protected virtual void OnCheckSecurityContext(string operation)
        {
            CheckSecurityContext?.Invoke(this, new CheckSecurityContextArgs(operation));
        }

        /// <summary>True: Update hands the write to UpdateOverride instead of the provider's mapper.</summary>
        protected virtual bool CheckUpdateOverride() => false;

        protected virtual void UpdateOverride(IPersistenceMapper originalpmapper, Datablock datablock, UpdatePrecondition precondition, out IdTranslationList translationList, out int version, out SyncVersion syncVersion, out UpdateResult result)
        {
            originalpmapper.Update(datablock, precondition, out translationList, out version, out syncVersion, out result);
        }

        public Datablock Fetch(ObjectIdList idList, int[] memberIdList)
        {
            OnCheckSecurityContext(nameof(Fetch));
            var provider = Provider;
            var mapper = provider.GetPersistenceMapper(provider.GetTypeSystemService(true));
            try
            {
                mapper.Fetch(idList, out var datablock, memberIdList);
                return datablock;
            }
            catch (Exception x)
            {
                provider.AddWCFServerEncounteredException(x);
                throw;
            }
            finally
            {
                provider.ReturnPersistenceMapper(mapper);
            }
        }

        public void Update(Datablock datablock, UpdatePrecondition precondition, out IdTranslationList translationList, out int version, out SyncVersion syncVersion, out UpdateResult result)
        {
            OnCheckSecurityContext(nameof(Update));
            var provider = Provider;
            var mapper = provider.GetPersistenceMapper(provider.GetTypeSystemService(true));
            try
            {
                if (CheckUpdateOverride())
                    UpdateOverride(mapper, datablock, precondition, out translationList, out version, out syncVersion, out result);
                else
                    mapper.Update(datablock, precondition, out translationList, out version, out syncVersion, out result);
            }
            catch (Exception x)
            {
                provider.AddWCFServerEncounteredException(x);
                throw;
            }
            finally
            {
                provider.ReturnPersistenceMapper(mapper);
            }
        }
    }
}
