/*
 * Imports objects described in an XDocument into a target EcoSpace, matching them to existing
 * target objects by a per-class key attribute. The XML is converted to a datablock and written
 * into the source space's bottom cache as loaded, persistent data, and each entry is then read
 * back as a source object. Target objects for ordinary classes are found or created first, then
 * link objects between them, then attributes and stored association ends are copied across. Two
 * maps are shared by all steps: source object to chosen target, and class to key value to target
 * instance. Model side effects stay off in both spaces for the whole import and are switched back
 * on even if it fails.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using Eco.Persistence;
using Eco.Handles;
using Eco.Cache;
using Eco.Framework;
using Eco.UmlRt;
using Eco.DataRepresentation;
using Eco.ObjectRepresentation;
using Eco.Services;

namespace AppCompleteGeneric
{
    public class ImportObjectsFromXml : ImportExportBase
    {
        /// <summary>
        /// Per-class index from key attribute value to target instance. Each class's index is built
        /// from the target extent on first lookup and extended when objects are created, so a
        /// second source object with the same key reuses the first target instead of creating
        /// another.
        /// </summary>
        private Dictionary<IClass, Dictionary<object, IObjectInstance>> targetObjectsByClass
            = new Dictionary<IClass, Dictionary<object, IObjectInstance>>();
        private ICache sourceCache;
        private IObjectRepresentationProvider sourceOrp;
        private IStateService targetStateService;
        private DefaultEcoSpace targetEcoSpace;
        /// <summary>
        /// Source object to the target chosen for it during the current import; replaced at the
        /// start of every Import call.
        /// </summary>
        private Dictionary<IObject, IObjectInstance> locatedObjects;
        public ImportObjectsFromXml(KeyAttributeDictionary keyAttributes)
            : base(keyAttributes)
        {
        }

        public void Import(XDocument doc, DefaultEcoSpace targetEcoSpace, DefaultEcoSpace sourceEcoSpace)
        {
            this.targetEcoSpace = targetEcoSpace;

            // Creating objects and assigning properties below would otherwise run model side
            // effects in either space; the finally block restores them on success and on
            // exceptions.
            targetEcoSpace.ActionLanguage.TurnOffAllModelSideEffects(true);
            sourceEcoSpace.ActionLanguage.TurnOffAllModelSideEffects(true);
            try
            {
                locatedObjects = new Dictionary<IObject, IObjectInstance>();
                targetObjectsByClass.Clear(); // filled from this import's target space
                DatablockConverter dbc = new DatablockConverter(targetEcoSpace.TypeSystem);
                Datablock datablock = dbc.ConvertToDatablock(doc);
                // The source cache must hold the datablock values before the loop below reads
                // source objects from it.
                FillCache(sourceEcoSpace, datablock);
                sourceCache = sourceEcoSpace.GetEcoService<ICache>();
                sourceOrp = sourceEcoSpace.GetEcoService<IObjectRepresentationProvider>();
                targetStateService = targetEcoSpace.GetEcoService<IStateService>();
                Dictionary<ObjectId, IObjectInstance> sourceObjects = new Dictionary<ObjectId, IObjectInstance>();
                foreach (ObjectContents oc in datablock)
                {
                    Locator locator = sourceCache.GetEnsuredLocatorById(oc.ObjectId);
                    IObjectInstance sourceObject = sourceOrp.IObjectForLocator(locator);
                    // Dictionary.Add throws if the datablock lists the same ObjectId twice.
                    sourceObjects.Add(oc.ObjectId, sourceObject);
                }
                // The order matters: link objects need both end objects to exist in the target,
                // and copying attributes and associations needs every target resolved.
                EnsureTargetObjects(sourceObjects);
                EnsureTargetLinkObjects(sourceObjects);
                CopyTargetAttributes(sourceObjects);
                CopyTargetAssociations(sourceObjects);
            }
            finally
            {
                targetEcoSpace.ActionLanguage.TurnOffAllModelSideEffects(false);
                sourceEcoSpace.ActionLanguage.TurnOffAllModelSideEffects(false);
            }
        }

        /// <summary>
        /// For each source object, copies each non-derived association end that is stored in the
        /// object and not a link-object end, pointing the target at the target counterpart of the
        /// referenced object, or at null.
        /// </summary>
        private void CopyTargetAssociations(Dictionary<ObjectId, IObjectInstance> sourceObjects)
        {
            foreach (ObjectId id in sourceObjects.Keys)
            {
                IObject sourceObj = sourceObjects[id];
                //only target 'single' association ends
                IObject targetObj = LocateTargetObject(id, sourceObj, targetEcoSpace);

                foreach (IStructuralFeature s in sourceObj.UmlClass.AllStructuralFeatures)
                {
                    IAssociationEnd me = s as IAssociationEnd;
                    if (me != null
                        && me.IsStoredInObject
                        && me.AssociationEndKind != AssociationEndKind.ToLinkObject)
                    {
                        if (!me.IsDerived)
                        {
                            var sourceMe = sourceObj.Properties[me] as IObjectReference;
                            var seObj = sourceMe.ObjectInstance;
                            if (seObj == null || seObj.IsNullInstance)
                                targetObj.Properties[me].AsObject = null;
                            else
                            {
                                // A referenced object with no key match in the target gets a new
                                // target object here that carries only its key.
                                IObjectInstance targetObj2 = LocateTargetObject(GetIdFromObj(seObj), seObj, targetEcoSpace);
                                targetObj.Properties[me].Assign(targetObj2);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies non-derived attributes onto each target, skipping DBAssign attributes and writing
        /// Freeze attributes only when the target object is new. For example, a Freeze attribute on
        /// a target found by key keeps its existing value.
        /// </summary>
        private void CopyTargetAttributes(Dictionary<ObjectId, IObjectInstance> sourceObjects)
        {
            foreach (ObjectId id in sourceObjects.Keys)
            {
                IObject sourceObj = sourceObjects[id];
                IObject targetObj = LocateTargetObject(id, sourceObj, targetEcoSpace);

                foreach (IStructuralFeature s in sourceObj.UmlClass.AllStructuralFeatures)
                {
                    IAttribute att = s as IAttribute;

                    if (att != null)
                    {
                        if (!att.IsDerived && att.SaveAction != SaveAction.DBAssign
                            && (att.SaveAction != SaveAction.Freeze
                            || (targetStateService.IsNew(targetObj))))
                        {
                            // State attributes are written straight into the target cache with
                            // SetCurrentValue instead of through the property's Assign.
                            if ((targetObj.Properties[att].StructuralFeature is IAttribute)
                                && (targetObj.Properties[att].StructuralFeature as IAttribute).IsStateAttribute)
                            {
                                ICache targetCache = targetEcoSpace.GetEcoService<ICache>();
                                targetCache.SetCurrentValue(
                                    targetObj.ServiceProvider.GetEcoService<IObjectRepresentationProvider>().LocatorForIObject(targetObj.ObjectInstance),
                                    targetObj.Properties[att].StructuralFeature,
                                    sourceObj.Properties[att].AsObject);
                            }
                            else targetObj.Properties[att].Assign(sourceObj.Properties[att]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles objects whose class is an association class: when no target with the same key
        /// exists, a link object is created between the target counterparts of its two ends and
        /// given the source key.
        /// </summary>
        private void EnsureTargetLinkObjects(Dictionary<ObjectId, IObjectInstance> sourceObjects)
        {
            foreach (ObjectId id in sourceObjects.Keys)
            {
                IObject obj = sourceObjects[id];

                if (obj.UmlClass.Association != null)
                {
                    {
                        IObjectInstance targetObj = this.LocateTargetObjectNoCreate(
                            id,
                            obj,
                            targetEcoSpace);

                        if (targetObj == null)
                        {
                            // The two ends are read as the last two structural features of the
                            // class, so the class needs at least two features and both must be
                            // association ends for the property lookups below.
                            var lastSf = obj.UmlClass.AllStructuralFeatures[obj.UmlClass.AllStructuralFeatures.Count - 1] as IAssociationEnd;
                            var secondLastSf = obj.UmlClass.AllStructuralFeatures[obj.UmlClass.AllStructuralFeatures.Count - 2] as IAssociationEnd;
                            var secondLastObjRef = obj.Properties[secondLastSf] as IObjectReference;
                            var lastObjRef = obj.Properties[lastSf] as IObjectReference;

                            IObjectInstance lastSide = lastObjRef.ObjectInstance;

                            IObjectInstance secondLastSide = secondLastObjRef.ObjectInstance;

                            IObjectInstance secondLastTargetSide = this.LocateTargetObject(GetIdFromObj(lastSide), lastSide, targetEcoSpace);

                            IObjectInstance lastTargetSide = this.LocateTargetObject(GetIdFromObj(secondLastSide), secondLastSide, targetEcoSpace);

                            // Both end objects are resolved with LocateTargetObject, so an end
                            // with no key match in the target is created before the link object.
                            targetObj = targetEcoSpace.GetEcoService<IObjectFactoryService>().CreateNewLinkObject(
                                secondLastTargetSide,
                                lastTargetSide,
                                obj.UmlClass.Association);

                            var keyAttr = KeyAttributes.KeyAttributeForType(targetObj.AsObject.GetType());
                            // Setting the key and recording the pair lets the attribute and
                            // association passes find this link object through locatedObjects.
                            targetObj.Properties[keyAttr].AsObject = id.Key;
                            locatedObjects[obj] = targetObj;
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Finds or creates the target for every source object that is not a link object; the
        /// result is not used here because LocateTargetObject records it in both maps.
        /// </summary>
        private void EnsureTargetObjects(Dictionary<ObjectId, IObjectInstance> sourceObjects)
        {
            foreach (ObjectId id in sourceObjects.Keys)
            {
                IObject obj = sourceObjects[id];

                if (obj.UmlClass.Association == null)
                {
                    this.LocateTargetObject(
                        id,
                        obj,
                        targetEcoSpace);
                }
            }
        }

        /// <summary>
        /// Resolves an object's ObjectId through the cache and representation provider of the space
        /// that owns it; used for referenced objects, whose ids are not the dictionary keys being
        /// iterated.
        /// </summary>
        private ObjectId GetIdFromObj(IObject obj)
        {
            return obj.ServiceProvider.GetEcoService<ICache>()
                .GetIdByLocator(
                obj.ServiceProvider.GetEcoService<IObjectRepresentationProvider>()
                .LocatorForIObject(
                obj.ObjectInstance));
        }

        /// <summary>
        /// Writes every datablock entry into the bottom cache in two passes. The first ensures a
        /// locator for each object and marks it Loaded before any member is written, so a single
        /// link to another object in the same datablock resolves to an already loaded locator
        /// whatever the entry order.
        /// </summary>
        private void FillCache(DefaultEcoSpace ecoSpace, Datablock datablock)
        {
            ICache cache = ecoSpace.GetEcoService<ICache>();
            // find bottom cache in cache chain
            while (cache is ChainedCacheBase)
            {
                cache = (cache as ChainedCacheBase).NextCache;
            }

            IObjectRepresentationProvider orp = ecoSpace.GetEcoService<IObjectRepresentationProvider>();

            foreach (ObjectContents oc in datablock)
            {
                Locator locator = cache.GetEnsuredLocatorById(oc.ObjectId);
                cache.SetExistenceState(locator, ExistenceState.Loaded);
            }
            foreach (ObjectContents oc in datablock)
            {
                Locator locator = cache.GetEnsuredLocatorById(oc.ObjectId);
                IClass cls = ecoSpace.TypeSystem.AllClasses[oc.ObjectId.ClassId];

                for (int member = 0; member < oc.MemberCount; member++)
                {
                    if (oc.IsMemberAssigned(member))
                    {
                        // Member indexes follow the order of AllStructuralFeatures of the class
                        // named by the entry's ClassId.
                        IStructuralFeature sf = cls.AllStructuralFeatures[member];

                        if (!sf.IsDerived && sf.Persistent)
                        {
                            object val = oc.GetMember(member);

                            if (sf is IAssociationEnd)
                            {
                                IAssociationEnd sfe = sf as IAssociationEnd;
                                // Only single ends stored in the object are written; other
                                // association ends are skipped but still marked persistent below.
                                // A missing SingleAssociationEnd or one without an Id writes a
                                // null locator, and an OrderNo of -1 leaves the order number
                                // unset.
                                if (sfe.Multiplicity.IsSingle
                                    && sfe.IsStoredInObject)
                                {
                                    SingleAssociationEnd sae = val as SingleAssociationEnd;
                                    Locator valLocator = null;
                                    if (sae != null && sae.Id != null)
                                    {
                                        valLocator = cache.GetEnsuredLocatorById(sae.Id);
                                    }
                                    cache.SetCurrentAndFetchedValue(locator, sf, valLocator);
                                    if ((sae != null) && (sae.OrderNo != -1))
                                        cache.SetCurrentAndFetchedOrderNo(locator, sf, sae.OrderNo);
                                }
                            }
                            else cache.SetCurrentAndFetchedValue(locator, sf, val);

                            // With the current and fetched values set equal, this leaves each
                            // written member in the Persistent state.
                            cache.SetMemberPersistenceState(locator, sf, PersistenceState.Persistent);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Looks in locatedObjects first, then in the class's key index, which on first use is
        /// filled with every target instance of that class keyed by its key attribute value; a
        /// later instance with the same value replaces an earlier one. Returns null when nothing
        /// matches. The index compares keys with object equality, so id.Key and the stored
        /// attribute value must be the same type to match.
        /// </summary>
        private IObjectInstance LocateTargetObjectNoCreate(ObjectId id, IObject sourceObj, DefaultEcoSpace targetEcoSpace)
        {
            IObjectInstance targetObj;
            if (locatedObjects.TryGetValue(sourceObj, out targetObj)) return targetObj;
            string keyAttr = KeyAttributes.KeyAttributeForType(sourceObj.AsObject.GetType());
            if (!targetObjectsByClass.TryGetValue(sourceObj.UmlClass, out var dic))
            {
                dic = new Dictionary<object, IObjectInstance>();
                IObjectList objects = targetEcoSpace.Extents.AllInstances(sourceObj.UmlClass);
                foreach (IObject obj in objects) dic[obj.Properties[keyAttr].AsObject] = obj.ObjectInstance;
                targetObjectsByClass[sourceObj.UmlClass] = dic;
                
            }
            if (dic.TryGetValue(id.Key, out targetObj)) locatedObjects[sourceObj] = targetObj;

            return targetObj;

        }

        /// <summary>
        /// Same lookup as LocateTargetObjectNoCreate, but on a miss creates a new object of the
        /// source class, sets its key to id.Key and records it in both maps.
        /// </summary>
        private IObjectInstance LocateTargetObject(ObjectId id, IObject sourceObj, DefaultEcoSpace targetEcoSpace)
        {
            IObjectInstance targetObj = LocateTargetObjectNoCreate(id, sourceObj, targetEcoSpace);
            if (targetObj == null)
            {
                string keyAttr = KeyAttributes.KeyAttributeForType(sourceObj.AsObject.GetType());
                targetObj = targetEcoSpace.GetEcoService<IObjectFactoryService>().CreateNewObject(sourceObj.UmlClass);
                targetObj.Properties[keyAttr].AsObject = id.Key;
                locatedObjects[sourceObj] = targetObj;
                // The class index always exists at this point because LocateTargetObjectNoCreate
                // builds it for this class before returning.
                targetObjectsByClass.TryGetValue(sourceObj.UmlClass, out var dic);
                dic[id.Key] =targetObj.ObjectInstance; 
            }
            
            return targetObj;
        }
    }
}
