/*
 * Turns the hits of an OCL-PS query into a spreadsheet download. GetExcelDoc borrows the slot's
 * ecospace and reads each hit into a row that maps names to values, through ReadViewModelRow or
 * ReadObjectRow. Both of these feed AddCell, which also grows the one ordered column list the rows
 * share. After the ecospace is returned, BuildSpreadsheet writes the header and the rows as
 * OpenDocument XML, chooses a typed cell for each value in Cell, and zips the parts into an .ods
 * byte array.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Xml.Linq;
using Eco.ObjectRepresentation;
using Eco.Services;
using Eco.UmlRt;
using Eco.ViewModel.Runtime;
using AppCompleteGeneric.admin;

namespace AppCompleteGeneric.Services
{
    // Second half of ServiceExcel (Services/ServiceExcel.cs): the spreadsheet download of
    // Services/Excel.aspx.
    public partial class ServiceExcel
    {
        static readonly XNamespace office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
        static readonly XNamespace table = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
        static readonly XNamespace text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
        static readonly XNamespace manifest = "urn:oasis:names:tc:opendocument:xmlns:manifest:1.0";
        const string SpreadsheetMimeType = "application/vnd.oasis.opendocument.spreadsheet";

        /// <summary>
        /// Runs the OCL-PS expression in the slot's running model (maxans hits from offset) and
        /// returns them as an OpenDocument spreadsheet (.ods): one header row, then one row per
        /// hit. With a ViewModel name the columns are that ViewModel's attribute columns for each
        /// hit; without one they are the attributes of the hit's class. Returns an empty sheet when
        /// the slot has no running model.
        /// </summary>
        [OperationContract]
        public byte[] GetExcelDoc(string databaseIdentity, string ocl, string viewmodelName, int maxans, int offset)
        {
            // Local calls skip the security check; every other call must pass
            // CommonServer.CheckSecurityContext first.
            if (!_isLocalCall)
                CommonServer.CheckSecurityContext();

            var columns = new List<string>();
            var rows = new List<Dictionary<string, object>>();

            var dbId = AppCompleteGenericCommon.Common.GetDatabaseIdFromString(databaseIdentity);
            var e = ServicesLogic.GetEcoSpaceX(dbId);
            // A null ecospace leaves columns and rows empty, and the result is a sheet whose
            // header row has no cells.
            if (e != null)
            {
                try
                {
                    IObjectList hits = e.GetEcoService<IOclPsService>().Execute(ocl, maxans, offset);
                    foreach (IObject io in hits)
                    {
                        var row = new Dictionary<string, object>();
                        // Every hit adds a row, even one that contributes no cells; a null
                        // VMClass, for instance, gives a blank row.
                        if (!string.IsNullOrEmpty(viewmodelName))
                            ReadViewModelRow(ViewModelHelper.CreateFromViewModel(viewmodelName, e, io as IEcoObject, false), row, columns);
                        else
                            ReadObjectRow(io, row, columns);
                        rows.Add(row);
                    }
                }
                finally
                {
                    // Returned in finally, so the ecospace goes back even when the query or a
                    // ViewModel fails. The sheet is built only after that.
                    ServicesLogic.ReturnEcoSpace(e);
                }
            }

            string sheetName = string.IsNullOrEmpty(viewmodelName) ? "Sheet1" : GetXmlSafeStr(viewmodelName).ToString();
            return BuildSpreadsheet(sheetName, columns, rows);
        }

        private static void ReadViewModelRow(VMClass vmclass, Dictionary<string, object> row, List<string> columns)
        {
            if (vmclass == null)
                return;
            // Only native-typed attributes of the ViewModel class become cells; nested grids and
            // other members are skipped.
            foreach (var item in vmclass.AsDictionary)
            {
                var attribute = item.Value as VMNativeTypeAttribute;
                if (attribute == null)
                    continue;
                // The ViewModel's UI helper columns say nothing about the data.
                if (attribute.Name.EndsWith("_Visible") || attribute.Name.EndsWith("_Enabled") || attribute.Name.EndsWith("_ReadOnly"))
                    continue;
                AddCell(row, columns, attribute.Name, attribute.Value);
            }
        }

        /// <summary>
        /// Walks the structural features of the hit's class and keeps only the attributes, so
        /// association ends never become columns.
        /// </summary>
        private static void ReadObjectRow(IObject io, Dictionary<string, object> row, List<string> columns)
        {
            foreach (IStructuralFeature feature in io.UmlClass.AllStructuralFeatures)
            {
                if (feature is IAttribute)
                    AddCell(row, columns, feature.Name, io.Properties[feature].AsObject);
            }
        }

        /// <summary>
        /// Columns keep the order in which names are first seen across all rows. If the first hit
        /// gives Name and Age and the second adds City, the columns are Name, Age, City, and the
        /// first row's City cell stays empty. A repeated name within one row overwrites the earlier
        /// value. Object values are stored as their DefaultStringRepresentation text.
        /// </summary>
        private static void AddCell(Dictionary<string, object> row, List<string> columns, string name, object value)
        {
            if (value is IElement)
                value = (value as IElement).AsObject;
            if (value is IEcoObject)
                value = (value as IEcoObject).AsIObject().DefaultStringRepresentation;
            if (!columns.Contains(name))
                columns.Add(name);
            row[name] = value;
        }

        /// <summary>
        /// The .ods package: the "mimetype" entry first and stored uncompressed (so readers can
        /// recognise the file), the manifest, and content.xml with the one table.
        /// </summary>
        internal static byte[] BuildSpreadsheet(string sheetName, List<string> columns, List<Dictionary<string, object>> rows)
        {
            var sheet = new XElement(table + "table", new XAttribute(table + "name", sheetName));
            // The declared column count is never zero: with no columns it still declares one.
            sheet.Add(new XElement(table + "table-column",
                new XAttribute(table + "number-columns-repeated", Math.Max(columns.Count, 1))));

            var header = new XElement(table + "table-row");
            foreach (var c in columns)
                header.Add(StringCell(c));
            sheet.Add(header);

            foreach (var row in rows)
            {
                var xrow = new XElement(table + "table-row");
                foreach (var c in columns)
                {
                    object value;
                    // When a row lacks a column, value stays null and Cell writes an empty cell,
                    // which keeps the later cells under their headers.
                    row.TryGetValue(c, out value);
                    xrow.Add(Cell(value));
                }
                sheet.Add(xrow);
            }

            var content = new XDocument(new XDeclaration("1.0", "UTF-8", null),
                new XElement(office + "document-content",
                    new XAttribute(XNamespace.Xmlns + "office", office),
                    new XAttribute(XNamespace.Xmlns + "table", table),
                    new XAttribute(XNamespace.Xmlns + "text", text),
                    new XAttribute(office + "version", "1.2"),
                    new XElement(office + "body",
                        new XElement(office + "spreadsheet", sheet))));

            // The manifest lists the package root with the spreadsheet media type, plus
            // content.xml.
            var manifestDoc = new XDocument(new XDeclaration("1.0", "UTF-8", null),
                new XElement(manifest + "manifest",
                    new XAttribute(XNamespace.Xmlns + "manifest", manifest),
                    new XAttribute(manifest + "version", "1.2"),
                    new XElement(manifest + "file-entry",
                        new XAttribute(manifest + "full-path", "/"),
                        new XAttribute(manifest + "version", "1.2"),
                        new XAttribute(manifest + "media-type", SpreadsheetMimeType)),
                    new XElement(manifest + "file-entry",
                        new XAttribute(manifest + "full-path", "content.xml"),
                        new XAttribute(manifest + "media-type", "text/xml"))));

            using (var zip = new Ionic.Zip.ZipFile())
            {
                var mimetype = zip.AddEntry("mimetype", Encoding.ASCII.GetBytes(SpreadsheetMimeType));
                mimetype.CompressionMethod = Ionic.Zip.CompressionMethod.None;
                zip.AddEntry("META-INF/manifest.xml", XmlBytes(manifestDoc));
                zip.AddEntry("content.xml", XmlBytes(content));
                using (var ms = new MemoryStream())
                {
                    zip.Save(ms);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Writes UTF-8 without a byte-order mark, the encoding the XML declarations state.
        /// </summary>
        private static byte[] XmlBytes(XDocument doc)
        {
            using (var ms = new MemoryStream())
            {
                using (var writer = System.Xml.XmlWriter.Create(ms, new System.Xml.XmlWriterSettings() { Encoding = new UTF8Encoding(false) }))
                    doc.Save(writer);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Null text becomes an empty paragraph rather than a missing one.
        /// </summary>
        private static XElement StringCell(string value)
        {
            return new XElement(table + "table-cell",
                new XAttribute(office + "value-type", "string"),
                new XElement(text + "p", value ?? ""));
        }

        /// <summary>
        /// The type tests run in order. A value whose type is not listed here, such as an unsigned
        /// integer, an enum or a Guid, falls through to a string cell.
        /// </summary>
        private static XElement Cell(object value)
        {
            if (value == null)
                return new XElement(table + "table-cell");
            if (value is bool)
            {
                var b = (bool)value;
                return new XElement(table + "table-cell",
                    new XAttribute(office + "value-type", "boolean"),
                    new XAttribute(office + "boolean-value", b ? "true" : "false"),
                    new XElement(text + "p", b ? "TRUE" : "FALSE"));
            }
            // The Kind of the DateTime is ignored. The value is written with invariant formatting
            // as yyyy-MM-ddTHH:mm:ss and shown as yyyy-MM-dd HH:mm:ss.
            if (value is DateTime)
            {
                var d = (DateTime)value;
                return new XElement(table + "table-cell",
                    new XAttribute(office + "value-type", "date"),
                    new XAttribute(office + "date-value", d.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)),
                    new XElement(text + "p", d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
            }
            // Numbers are formatted with the invariant culture, so 1234.5 becomes "1234.5" with a
            // dot, both as the value and as the shown text.
            if (value is byte || value is short || value is int || value is long || value is float || value is double || value is decimal)
            {
                var n = Convert.ToString(value, CultureInfo.InvariantCulture);
                return new XElement(table + "table-cell",
                    new XAttribute(office + "value-type", "float"),
                    new XAttribute(office + "value", n),
                    new XElement(text + "p", n));
            }
            return StringCell(value.ToString());
        }
    }
}
