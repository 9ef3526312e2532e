/*
 * Maps a JSON array of client objects onto objects in the ecospace held since construction. Update
 * resolves or creates every object keyed by its externalid, then sets its attributes and
 * single-valued links. Delete removes objects by externalid. A key containing "new" asks for a
 * creation, and any other key is looked up as an existing external id. Update runs four ordered
 * passes so that every referenced object exists before attributes and links are written, which
 * lets one new object link to another in the same request. Changes stay in memory; the caller owns
 * the transaction and the save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using AppCompleteGeneric;
using Eco.ObjectRepresentation;
using Eco.Services;
using Eco.UmlRt;
using Eco.ViewModel.Runtime;
using System.Xml;

namespace AppCompleteGeneric
{
    public class JSonToEco
    {
        // this class want's to have ecospace between commands to work with objects before applying updates
        EcoSpaceGenericx.RunningModelEcoSpaceBase _es;

        public JSonToEco(EcoSpaceGenericx.RunningModelEcoSpaceBase es)
        {
            _es = es;
        }

        /// <summary>
        /// Update objects in ecomodel
        ///  (new objects are starting with string new, and links are having an id same as the embedding array, e.g. ,{ "class":"boolean", "externalid":"new3", "Exam1_Review" : "new4" , "Exam1_Students" : "3" }
        /// </summary>
        /// <param name="jsonArrayOfUpdateObjects"></param>
        /// <param name="keyedEcosUpdate"></param>
        public void Update(string jsonArrayOfUpdateObjects, out Dictionary<string, IEcoObject> keyedEcosUpdate)
        {
            // The text goes through the platform's JSON-to-XML reader and is wrapped in a
            // JsonObject whose top element is named root.
            JsonObject jsonObj = StringToJson(jsonArrayOfUpdateObjects);
            JsonArray ja = null; 
            try // Root is server side name bug
            {
                // The array is looked up at root.root first; if that lookup throws, the
                // single-level root is used instead.
                ja = jsonObj["root"]["root"] as JsonArray;
            }
            catch
            {
                ja = jsonObj["root"] as JsonArray;
            }

            Dictionary<string, AppCompleteGeneric.JsonObject> keyedJ = new Dictionary<string, AppCompleteGeneric.JsonObject>();
            
            keyedEcosUpdate = new Dictionary<string, IEcoObject>();
            // Only the first entry per externalid is kept and later duplicates are ignored. Every
            // entry must carry an externalid string.
            for (int i = 0; i < ja.Count(); i++)
            {
                AppCompleteGeneric.JsonObject item_j = ja[i] as AppCompleteGeneric.JsonObject; 
                if (!keyedJ.ContainsKey((string)item_j["externalid"]))
                    keyedJ.Add((string)item_j["externalid"], item_j);
            }

            // Pass1. Create new objects on ecospace.
            foreach (var item in keyedJ)
            {
                // Contains matches "new" anywhere in the key, so "new3" is treated as a creation
                // request.
                if (item.Key.Contains("new")) // create
                {
                    string className = (string)item.Value["class"];
                    IClass umlType = _es.TypeSystem.AllClasses.GetItemByName(className) as IClass;
                    // Link objects of association classes are not created here; pass 2 creates
                    // them once both ends can be resolved.
                    if (umlType.IsAssociationClass)
                    { // shall not externally create a new instance of this one. 
                    }
                    else
                    {
                        keyedEcosUpdate.Add(item.Key, _es.GetEcoService<IObjectFactoryService>().CreateNewObject(className) as IEcoObject);
                    }
                        
                }
                else
                {
                    // get
                    IEcoObject iEcoObject = _es.GetEcoService<IExternalIdService>().ObjectForId(item.Key);
                    // An existing id that names no object is dropped, so the attributes and links
                    // given for it are ignored.
                    if (iEcoObject != null)
                        keyedEcosUpdate.Add(item.Key, iEcoObject);
                }
            }


            // Pass2 Create new  links
            foreach (var item in keyedJ)
            {
                if (item.Key.Contains("new")) // create
                {
                    string className = (string)item.Value["class"];
                    IClass umlType = _es.TypeSystem.AllClasses.GetItemByName(className) as IClass;
                    if (umlType.IsAssociationClass)
                    { // shall not externally create a new instance of this one.
                        IAssociationEnd ass1 = umlType.Association[0];
                        IAssociationEnd ass2 = umlType.Association[1];

                        // The two link ends are taken as the last two structural features of the
                        // association class. The JSON names each end by key, either a new key from
                        // this request or an existing external id.
                        IAssociationEnd linkEnd1 = ((umlType.AllStructuralFeatures[umlType.AllStructuralFeatures.Count - 1] as IAssociationEnd));
                        IAssociationEnd linkEnd2 = ((umlType.AllStructuralFeatures[umlType.AllStructuralFeatures.Count - 2] as IAssociationEnd));

                        // If either end is missing, no link object is made and the entry gets no
                        // attributes or links in the later passes.
                        if (item.Value.HasProperty(linkEnd1.Name) &&
                            item.Value.HasProperty(linkEnd2.Name))
                        {
                            string ln1Id = (string)item.Value[linkEnd1.Name];
                            string ln2Id = (string)item.Value[linkEnd2.Name];
                            IEcoObject lnO1 = null;
                            IEcoObject lnO2 = null;

                            // A new key must have been created in pass 1; otherwise the dictionary
                            // lookup throws and the caller rolls back.
                            if (ln1Id.Contains("new"))
                                lnO1 = keyedEcosUpdate[ln1Id];
                            else
                                lnO1 = _es.GetEcoService<IExternalIdService>().ObjectForId(ln1Id);

                            if (ln2Id.Contains("new"))
                                lnO2 = keyedEcosUpdate[ln2Id];
                            else
                                lnO2 = _es.GetEcoService<IExternalIdService>().ObjectForId(ln2Id);


                            IEcoObject niu = _es.GetEcoService<IObjectFactoryService>().CreateNewLinkObject(lnO1, lnO2, umlType.Association);
                            keyedEcosUpdate.Add(item.Key, niu);
                        }
                    }

                }

            }


            // Pass3 Apply attributes
            foreach (var item in keyedEcosUpdate)
            {
                // Every key in keyedEcosUpdate came from keyedJ, so this lookup always finds the
                // source JSON.
                ApplyAttributes(keyedJ[item.Key], item.Value); 
            }

            // Pass4 Apply embedded associations
            foreach (var item in keyedEcosUpdate)
            {
                // Links are written after all attributes, and every target either comes from this
                // request or already exists.
                ApplyEmbeddedAssociations(item.Key, keyedJ[item.Key], item.Value, keyedEcosUpdate);
            }
        }

        /// <summary>
        /// The string is UTF-8 encoded before reading. MaxArrayLength is raised to Int32.MaxValue
        /// so large payloads pass the reader quota.
        /// </summary>
        private static JsonObject StringToJson(string jsonArrayOfUpdateObjects)
        {
            UTF8Encoding enc = new UTF8Encoding();
            XmlDictionaryReaderQuotas quotas = new XmlDictionaryReaderQuotas();

            quotas.MaxArrayLength = Int32.MaxValue;

            XmlDictionaryReader jsfReader = JsonReaderWriterFactory.CreateJsonReader(enc.GetBytes(jsonArrayOfUpdateObjects), quotas);
            return new AppCompleteGeneric.JsonObject(jsfReader);
        }

        /// <summary>
        /// Writes only single-valued links stored in the object itself, and skips derived ends and
        /// ends that lead to link objects.
        /// </summary>
        private void ApplyEmbeddedAssociations(string key, AppCompleteGeneric.JsonObject jsonObject, IEcoObject iEcoObject, Dictionary<string, IEcoObject> keyedEcosUpdate)
        {
            foreach (var item in iEcoObject.AsIObject().UmlClass.AllStructuralFeatures)
            {
                IAssociationEnd ia = item as IAssociationEnd;
                if (ia != null && ia.IsStoredInObject && ia.AssociationEndKind != AssociationEndKind.ToLinkObject)  
                {
                    if (!ia.IsDerived)
                    {
                        if (jsonObject.HasProperty(ia.Name))
                        {
                            string OtherKey;
                            // If the property is not a string, for example an embedded array or
                            // object, the cast fails and this end is skipped instead of failing
                            // the request.
                            try
                            {
                                OtherKey = (string)jsonObject[ia.Name]; // lazy
                            }
                            catch
                            {
                                continue;
                            }

                            IEcoObject actualObject = null;
                            bool actualNullObject = false;
                            // Three cases: a new key from this request, "-1" to clear the link, or
                            // an existing external id.
                            if (OtherKey.Contains("new"))
                                actualObject = keyedEcosUpdate[OtherKey];
                            else if (OtherKey == "-1")
                                actualNullObject = true; 
                            else
                                actualObject = _es.GetEcoService<IExternalIdService>().ObjectForId(OtherKey);

                            // A null-instance target also clears the link instead of being
                            // assigned.
                            if (actualNullObject || (actualObject != null && actualObject.AsIObject().IsNullInstance))
                                iEcoObject.AsIObject().Properties[ia].AsObject = null;
                            else if (actualObject != null) // an id that names no object leaves the link as it is
                            {
                                iEcoObject.AsIObject().Properties[ia].Assign(actualObject.AsIObject());
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies each JSON property that matches a writable attribute. Derived and DBAssign
        /// attributes are never written, and Freeze attributes are written only while the object is
        /// still new.
        /// </summary>
        private void ApplyAttributes(AppCompleteGeneric.JsonObject jsonObject, IEcoObject iEcoObject)
        {
            IStateService iss = _es.GetEcoService<IStateService>();
            foreach (var item in iEcoObject.AsIObject().UmlClass.AllStructuralFeatures)
            {
                IAttribute ia = item as IAttribute;
                if (ia != null)
                {
                    if (!ia.IsDerived && ia.SaveAction != SaveAction.DBAssign)
                    {
                        if (ia.SaveAction == SaveAction.Freeze && !iss.IsNew(iEcoObject))
                        {
 
                        }
                        else
                        {
                            if (jsonObject.HasProperty(ia.Name))
                            {
                                // String values are converted to the attribute's type. DateTime
                                // goes through DateTime.TryParse, which keeps the raw string when
                                // parsing fails, and other types go through the persistence string
                                // converter. Non-string JSON values such as numbers and booleans
                                // are assigned as read.
                                Type thisType = jsonObject.TypeOfProperty(ia.Name);
                                object value = jsonObject[ia.Name].Value;
                                if (thisType == typeof(string))
                                {
                                    if (ia.Type_.ObjectType == typeof(DateTime))
                                    {
                                        DateTime dt;
                                        if (DateTime.TryParse(value as string, out dt))
                                            value = dt;
                                    }
                                    else
                                        value = Eco.Persistence.DatablockConverter.ConvertValueFromString(ia, value as string);

                                }

                                iEcoObject.AsIObject().Properties[ia].AsObject = value;
                            }
                        }
                    }
                }
            }

        }
        /// <summary>
        /// Delete items by their externalid like delete:1,delete:5
        /// </summary>
        /// <param name="jsonArrayOfDeleteObjects"></param>
        public void Delete(string jsonArrayOfDeleteObjects)
        {
            // Unlike Update, this method accepts only the array nested at root.root.
            JsonObject jsonObj = StringToJson(jsonArrayOfDeleteObjects);
            JsonArray ja = jsonObj["root"]["root"] as JsonArray;

            for (int i = 0; i < ja.Count(); i++)
            {
                AppCompleteGeneric.JsonObject item_j = ja[i] as AppCompleteGeneric.JsonObject;

                // Stays "???" in the error message when reading the externalid itself fails.
                string key = "???";
                try
                {
                    key = (string)item_j["externalid"];
                    IEcoObject iEcoObject = _es.GetEcoService<IExternalIdService>().ObjectForId(key);
                    // When no object has this id the call fails, and the exception is rethrown
                    // with the key, which makes the caller roll back.
                    iEcoObject.AsIObject().Delete();
                }
                catch (Exception ex)
                {
                    throw new Exception("could not delete an object with key " + key + ". Do you have externalid in object? Is key in correct format?\r\n" + ex.Message);
                }
            }
        }
    }
}
