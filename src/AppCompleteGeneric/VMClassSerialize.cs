/*
 * Writes ecospace objects as JSON through the platform's JSON writer, which turns XML elements
 * with a type attribute into JSON values. QueryResultAsJson runs an OCL query and writes a root
 * array with one object per hit. Each object is shaped either by a named view model through
 * ExpandVmClassAsJSon or by its own model class through ExpandObjectToJSon. Every object starts
 * with class and externalid fields. This is the shape JSonToEco reads back for updates, including
 * "-1" for an empty single link.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using AppCompleteGeneric;
using Eco.ViewModel.Runtime;
using Eco.UmlRt;
using Eco.ObjectRepresentation;
using Eco.Services;

namespace AppCompleteGeneric
{
    public class VMClassSerialize
    {
        /// <summary>
        /// Set by SkipEnableAndVisibleAttributes. When true, view-model columns whose names end in
        /// _Visible, _Enabled or _ReadOnly are left out.
        /// </summary>
        private bool _skipEnableAndVisibleAttributes;

        /// <summary>
        /// Recursive: a single association becomes a nested object, and a many association becomes
        /// an array of objects, each expanded by this same method. A null vmclass writes nothing,
        /// so the caller's enclosing element stays empty. An empty single association is left out
        /// entirely rather than written as -1.
        /// </summary>
        public void ExpandVmClassAsJSon(XmlDictionaryWriter writer, VMClass vmclass)
        {
            if (vmclass != null)
            {
                writer.WriteStartElement("class");
                writer.WriteAttributeString("type", "string");
                writer.WriteValue(vmclass.VMClassDescriptor.ViewModelClass.IClass.Name);
                writer.WriteEndElement();

                // externalid is written only for rows backed by an eco object.
                if (vmclass.Element is IEcoObject)
                {
                    writer.WriteStartElement("externalid");
                    writer.WriteAttributeString("type", "string");
                    writer.WriteValue(vmclass.Element.GetEcoService<IExternalIdService>().IdForObject(vmclass.Element as IEcoObject));
                    writer.WriteEndElement();
                }

                foreach (var item in vmclass.AsDictionary)
                {
                    VMAbstractMember am = item.Value;
                    if (am is VMNativeTypeAttribute)
                    {
                        if (_skipEnableAndVisibleAttributes)
                        {
                            // there is no need for sending these attributes, since we recalculate them all the time
                            if (am.Name.EndsWith("_Visible") || am.Name.EndsWith("_Enabled") || am.Name.EndsWith("_ReadOnly"))
                                continue;
                        }

                        object val = (am as VMNativeTypeAttribute).Value;
                        val = WriteEcoAttribute(writer, am.Name, val);
                    }
                    else if (am is VMSingleAssociation)
                    {
                        if ((am as VMSingleAssociation).Value != null)
                        {
                            writer.WriteStartElement(am.Name);
                            writer.WriteAttributeString("type", "object");
                            ExpandVmClassAsJSon(writer, (am as VMSingleAssociation).Value);
                            writer.WriteEndElement();
                        }
                    }
                    else if (am is VMManyAssociation)
                    {
                        writer.WriteStartElement(am.Name);
                        writer.WriteAttributeString("type", "array");
                        foreach (var item2 in (am as VMManyAssociation))
                        {
                            writer.WriteStartElement("item");
                            writer.WriteAttributeString("type", "object");
                            ExpandVmClassAsJSon(writer, item2 as VMClass);
                            writer.WriteEndElement();
                        }
                        writer.WriteEndElement();
                    }
                }
            }
        }

        /// <summary>
        /// Unwraps an element to its value and an eco object to its default string, then picks the
        /// JSON type. A bool becomes boolean, an int or double becomes number, and everything else
        /// becomes a string through ToString. A null value writes no element at all.
        /// </summary>
        private static object WriteEcoAttribute(XmlDictionaryWriter writer, string name, object valuetowrite)
        {
            if (valuetowrite is IElement) valuetowrite = (valuetowrite as IElement).AsObject;
            if (valuetowrite is IEcoObject) valuetowrite = (valuetowrite as IEcoObject).AsIObject().DefaultStringRepresentation;
            if (valuetowrite != null)
            {
                writer.WriteStartElement(name);
                if (valuetowrite is bool)
                {
                    writer.WriteAttributeString("type", "boolean");
                    writer.WriteValue(valuetowrite);
                }
                else if ((valuetowrite is int) || (valuetowrite is double))
                {
                    writer.WriteAttributeString("type", "number");
                    writer.WriteValue(valuetowrite);
                }
                else
                {
                    writer.WriteAttributeString("type", "string");
                    writer.WriteValue(valuetowrite.ToString());
                }
                writer.WriteEndElement();
            }
            return valuetowrite;
        }

        /// <summary>
        /// Throws a FaultException whose detail carries the three given texts, with a fixed reason.
        /// </summary>
        public void FaultException(string type, string message, string description)
        {
            throw new System.ServiceModel.FaultException<CustomException>(new CustomException { ErrorType = type, ErrorMessage = message, ErrorDescription = description }, new System.ServiceModel.FaultReason("System created exception"));
        }
        public void SkipEnableAndVisibleAttributes()
        {
            _skipEnableAndVisibleAttributes = true;
        }

        public string QueryResultAsJson(string selectingOclExpression, string viewModelName, int maxAnswers, int offSet, EcoSpaceGenericx.RunningModelEcoSpaceBase ecoSpaceX)
        {
            MemoryStream mstream = new MemoryStream();
            // The writer fills the memory stream with UTF-8 JSON, which is rewound and read back
            // as a string at the end.
            XmlDictionaryWriter writer = JsonReaderWriterFactory.CreateJsonWriter(mstream);

            // maxAnswers and offSet are passed straight to the OCL query to page its hits.
            IObjectList l = ecoSpaceX.GetEcoService<IOclPsService>().Execute(selectingOclExpression, maxAnswers, offSet);

            writer.WriteStartDocument(true);
            writer.WriteStartElement("root");
            writer.WriteAttributeString("type", "array");

            // A fresh serializer with those columns skipped writes the rows, so this instance's
            // own flag does not change the output.
            VMClassSerialize vmCSer = new VMClassSerialize();
            vmCSer.SkipEnableAndVisibleAttributes();

            foreach (IObject io in l)
            {
                writer.WriteStartElement("item");
                writer.WriteAttributeString("type", "object");

                if (!String.IsNullOrEmpty(viewModelName))
                {
                    // A view model instance is built around each hit and then serialized through
                    // its columns.
                    VMClass vmc = ViewModelHelper.CreateFromViewModel(viewModelName, ecoSpaceX, io as IEcoObject, false);
                    vmCSer.ExpandVmClassAsJSon(writer, vmc);
                }
                else
                {
                    vmCSer.ExpandObjectToJSon(writer, io);
                }

                writer.WriteEndElement();
            }

            writer.WriteEndElement();
            
            writer.WriteEndDocument();
            writer.Flush();
            mstream.Flush();
            // Rewinding is needed before reading; otherwise ReadToEnd would start at the end and
            // return an empty string.
            mstream.Position = 0;

            using (StreamReader reader = new StreamReader(mstream, Encoding.UTF8))
            {
                string json = reader.ReadToEnd();
                mstream.Close();
                return json;
            }
        }



        /// <summary>
        /// Writes every attribute and each single link stored in the object itself, using the same
        /// filter as JSonToEco.ApplyEmbeddedAssociations, so these links are the ones Update reads
        /// back.
        /// </summary>
        public void ExpandObjectToJSon(XmlDictionaryWriter writer, IObject io)
        {
            writer.WriteStartElement("class");
            writer.WriteAttributeString("type", "string");
            writer.WriteValue(io.UmlClass.Name);
            writer.WriteEndElement();

            writer.WriteStartElement("externalid");
            writer.WriteAttributeString("type", "string");
            writer.WriteValue(io.GetEcoService<IExternalIdService>().IdForObject(io as IEcoObject));
            writer.WriteEndElement();

            foreach (IStructuralFeature feature in io.UmlClass.AllStructuralFeatures)
            {
                if (feature is IAttribute)
                {
                    writer.WriteStartElement(feature.Name);

                    // The JSON type follows the attribute's declared type, while the value is
                    // always written as text; for example, a true bool becomes "true" with type
                    // boolean.
                    if (feature.Type_.ObjectType == typeof(bool))
                        writer.WriteAttributeString("type", "boolean");
                    else if (feature.Type_.ObjectType == typeof(double) || feature.Type_.ObjectType == typeof(int))
                        writer.WriteAttributeString("type", "number");
                    else
                        writer.WriteAttributeString("type", "string");
                    
                    string value;


                        // DateTime uses the fixed yyyy-MM-dd HH:mm:ss format, bool becomes true or
                        // false, a null value becomes "$null$", and other types go through the
                        // persistence string converter.
                        if (feature.Type_.ObjectType == typeof(System.DateTime))
                            value = ((DateTime)io.Properties[feature].AsObject).ToString("yyyy-MM-dd HH:mm:ss"); //  this format is careful of timefomat on client
                        else if (feature.Type_.ObjectType == typeof(bool))
                        {
                            if ((bool)io.Properties[feature].AsObject)
                                value = "true";
                            else
                                value = "false";
                        }
                        else if (io.Properties[feature].AsObject == null)
                        {
                            value = "$null$";
                        }

                        else
                            value = Eco.Persistence.DatablockConverter.ConvertValueToString(feature as IAttribute, io.Properties[feature].AsObject);

                    writer.WriteValue(value);
                    writer.WriteEndElement();
                }
                else if (feature is IAssociationEnd)
                {
                    IAssociationEnd ia = feature as IAssociationEnd;
                    if (ia != null && ia.IsStoredInObject && ia.AssociationEndKind != AssociationEndKind.ToLinkObject)
                    {
                        writer.WriteStartElement(ia.Name);
                        writer.WriteAttributeString("type", "string");
                        IObject ioTo = io.Properties[ia].AsObject as IObject;
                        // An empty or null-instance link is written as -1, which Update reads as
                        // clearing the link.
                        if (ioTo == null || ioTo.AsIObject().IsNullInstance)
                            writer.WriteValue(-1);
                        else
                            writer.WriteValue(io.GetEcoService<IExternalIdService>().IdForObject(ioTo as IEcoObject));
                            writer.WriteEndElement();
                    }
                }
            }
        }
    }
}
