// Stand-in for the modelling framework's persistence handler (not available here): builds the
// Datablock of a set of cached objects, as the export code needs.
using System.Collections.Generic;
using System.Linq;
using Eco.Cache;
using Eco.DataRepresentation;
using Eco.ObjectRepresentation;
using Eco.UmlRt;
using Eco.UmlRt.Impl;

namespace Eco.Framework.DefaultImpl
{
    public static class PersistenceHandlerImpl
    {
        /// <summary>
        /// The contents of the objects behind the locators: attributes as values, single links as
        /// SingleAssociationEnd, multi links as MultiAssociationEnd (when includeMulti).
        /// </summary>
        public static Datablock BuildBlockForUpdate(ICache cache, IList<Locator> locators, bool includeAll, bool includeMulti)
        {
            var block = new Datablock(locators?.Count ?? 0);
            if (locators == null) return block;
            foreach (var l in locators)
            {
                var obj = l?.Object;
                IClass c = obj?.AsIObject().UmlClass;
                if (c == null) continue;
                var oc = new ObjectContents(cache.GetIdByLocator(l), c.AllStructuralFeatures.Count);
                for (int i = 0; i < c.AllStructuralFeatures.Count; i++)
                {
                    var f = c.AllStructuralFeatures[i] as ModelStructuralFeature;
                    if (f == null || f.IsDerived) continue;
                    object v = f.GetValue(obj);
                    if (f is IAssociationEnd ae)
                    {
                        var space = Eco.Handles.EcoSpace.From(obj.ServiceProvider);
                        var oscache = space?.GetEcoService<ICache>() as ObjectSpaceCache;
                        if (ae.Multiplicity.IsSingle)
                            v = new SingleAssociationEnd((v as EcoModelObject) == null || oscache == null ? null : oscache.LocatorFor((EcoModelObject)v).Id);
                        else if (includeMulti && oscache != null && v is System.Collections.IEnumerable e)
                            v = new MultiAssociationEnd(e.OfType<EcoModelObject>().Select(x => oscache.LocatorFor(x).Id));
                        else
                            continue;
                    }
                    oc.SetMember(i, v);
                }
                block.Add(oc);
            }
            return block;
        }
    }
}
