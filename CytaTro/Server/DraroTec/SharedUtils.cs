/*
 * Static helpers for service responses held in RUDataSet containers, which carry a "Result" table
 * and a "Metadata" table of key/value rows. Metadata lookups scan the rows, compare column 0 with
 * a key and return column 1. The merge helpers fold the tables from every single response of a
 * DraroTecResponse into the first one. ToSystemDataTable then converts the merged RUDataTable into
 * a System.Data.DataTable, unpacking XML node arrays found in row items. The rest is an XML
 * serialization round trip, where Deserialize strips the byte-order mark that SerializeXmlAsBytes
 * writes, and a reflective pass that overwrites attributed property values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;
using CytaTro.Utils;

namespace CytaTro.Server.DraroTec
{
    public static class SharedUtils
    {
        // Metadata constants
        public const string DATATABLE_RESULT = "Result";

        public const string DATATABLE_METADATA = "Metadata";

        public const string METADATA_VISIBLECOLUMNS = "VisibleColumns";

        public const string METADATA_TOTALRECORDS = "TotalRecords";

        public const long METADATA_TOTALRECORDS_UNINITIALIZED = -2;

        public const long METADATA_TOTALRECORDS_UNKNOWN = -1;

        public const string METADATA_RETURNCODE = "ReturnCode";

        public const string METADATA_SERVER_VERSION = "ServerVersion";

        public const string METADATA_MFA_CONFIGURED_PROVIDER = "MfaConfiguredProvider";

        public const string METADATA_MFA_RETURN_CODE = "MfaReturnCode";

        public const string METADATA_MFA_ADDITIONAL_INFORMATION = "MfaAdditionalInformation";

        public static RUDataTable GetResultTable(RUDataSet set)
        {
            return set.GetTable(DATATABLE_RESULT);
        }

        public static RUDataTable GetMetadataTable(RUDataSet set)
        {
            return set.GetTable(DATATABLE_METADATA);
        }

        public static MfaResult GetMfaResult(RUDataSet set, string providerType)
        {
            return MfaResult.CreateFromRUDataSet(set, providerType);
        }

        /// <summary>
        /// Returns column 1 of the first row whose column 0 text matches the key, or null when no
        /// row matches. The comparison here is culture-sensitive, while GetVisibleColumns and
        /// FindMetadataRowByName compare ordinally.
        /// </summary>
        public static string GetMetaDataTableValue(RUDataSet set, string keyToFind)
        {
            RUDataTable table = set.GetTable(DATATABLE_METADATA);
            foreach (RUDataRow row in table.Rows)
            {
                if (string.Equals(row[0].ToString(), keyToFind, StringComparison.CurrentCulture))
                {
                    return row[1].ToString();
                }
            }
            return null;
        }

        // Converts a RUDataTable to a System.Data.DataTable
        public static System.Data.DataTable ToSystemDataTable(this RUDataTable rUDataTable)
        {
            // A null table gives null, so GetMergedResultTables and GetMergedMetadataTables return
            // null for a response with no single responses rather than throwing.
            if (rUDataTable == null)
            {
                return null;
            }

            System.Data.DataTable result = new System.Data.DataTable(rUDataTable.Name);

            foreach (RUDataColumn rUDataColumn in rUDataTable.Columns)
            {
                // Each column's DataType string must resolve through Type.GetType, for example
                // "System.String", and keeps the source column's null and read-only flags.
                System.Data.DataColumn column = new System.Data.DataColumn(rUDataColumn.ColumnName)
                {
                    AllowDBNull = rUDataColumn.AllowDBNull,
                    ReadOnly = rUDataColumn.ReadOnly,
                    DataType = Type.GetType(rUDataColumn.DataType)
                };
                result.Columns.Add(column);
            }

            foreach (RUDataRow rUDataRow in rUDataTable.Rows)
            {
                object[] rowItems = new object[result.Columns.Count];

                int index = 0;
                // Rows are checked one at a time before filling, so a row with more or fewer items
                // than there are columns stops the conversion with both counts in the message.
                if (rUDataRow.Items.Count != result.Columns.Count)
                {
                    throw new ApplicationException(string.Format("The # of columns does not match the # of row items in RUDataTable conversion!{0}!={1}", rUDataRow.Items.Count, result.Columns.Count));
                }

                foreach (var item in rUDataRow.Items)
                {
                    if (item is XmlNode[] nodes)
                    {
                        // Three nodes, with an attribute in the XML Schema instance namespace
                        // named "type" at index 1 and a value at index 2, are read as an
                        // xs:duration; for example "PT1H30M" becomes a TimeSpan of 1:30:00. The
                        // attribute's value is not checked, so the third node's text must be a
                        // duration string.
                        if (nodes != null && nodes.Length == 3 && nodes[1] is XmlAttribute && nodes[2] != null && string.Equals(nodes[1].LocalName, "type") && nodes[1].NamespaceURI == "http://www.w3.org/2001/XMLSchema-instance")
                        {
                            var t = XmlConvert.ToTimeSpan(nodes[2].Value);
                            rowItems[index] = t;
                        }
                        else
                        {
                            // Otherwise the first node is skipped and every later node contributes
                            // its InnerText, so four nodes give a string array of three entries
                            // stored in the cell.
                            int nodeCount = nodes.Length;
                            string[] arr = new string[nodeCount - 1];
                            for (int i = 1; i < arr.Length + 1; i++)
                            {
                                arr[i - 1] = nodes[i].InnerText ?? "";
                            }
                            rowItems[index] = arr;
                        }
                    }
                    else
                    {
                        rowItems[index] = item;
                    }

                    // An empty string becomes null only when the source column allows DB nulls; in
                    // a non-nullable column it stays an empty string.
                    if (rowItems[index] is string strItem)
                    {
                        if (string.IsNullOrEmpty(strItem) && rUDataTable.Columns[index].AllowDBNull)
                        {
                            rowItems[index] = null;
                        }
                    }

                    index++;
                }

                // Adding the row converts each value to its column's DataType, so a value that
                // cannot convert fails here.
                result.Rows.Add(rowItems);
            }

            return result;
        }

        public static List<string> GetVisibleColumns(RUDataSet set)
        {
            RUDataTable tmpTable = GetMetadataTable(set);
            return GetVisibleColumns(tmpTable);
        }

        /// <summary>
        /// Only the first VisibleColumns row counts; its value is split on semicolons with empty
        /// parts dropped, so "Name;;Size" gives ["Name", "Size"]. A missing row or empty value
        /// gives an empty list, never null.
        /// </summary>
        public static List<string> GetVisibleColumns(RUDataTable table)
        {
            List<string> visibleColumns = null;
            foreach (RUDataRow row in table.Rows)
            {
                // The key is read with "as string", so a key cell that is not a string never
                // matches.
                if (string.Equals(row.Items[0] as string, METADATA_VISIBLECOLUMNS, StringComparison.Ordinal))
                {
                    string tmp = row.Items[1] as string;
                    if (string.IsNullOrEmpty(tmp))
                    {
                        break;
                    }

                    visibleColumns = new List<string>(tmp.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                    break;
                }
            }

            if (visibleColumns == null)
            {
                visibleColumns = new List<string>();
            }

            return visibleColumns;
        }

        /// <summary>
        /// The first response's table is the merge target itself, so later merges modify it in
        /// place. Returns null when ServiceResponses is empty.
        /// </summary>
        public static RUDataTable GetMergedResultRUDataTables(DraroTecResponse response)
        {
            RUDataTable mergedResultTable = null;
            foreach (DraroTecSingleResponse singleResponse in response.ServiceResponses)
            {
                var tmpResultTable = GetResultTable(singleResponse.ResponseData);
                if (mergedResultTable == null)
                {
                    mergedResultTable = tmpResultTable;
                }
                else
                {
                    mergedResultTable.Merge(tmpResultTable);
                }
            }

            return mergedResultTable;
        }

        /// <summary>
        /// Same pattern as the result merge: the first response's metadata table becomes the target
        /// and is changed in place, and an empty ServiceResponses gives null.
        /// </summary>
        public static RUDataTable GetMergedMetadataRUDataTables(DraroTecResponse response)
        {
            RUDataTable mergedMetadataTable = null;
            foreach (DraroTecSingleResponse singleResponse in response.ServiceResponses)
            {
                var tmpTable = GetMetadataTable(singleResponse.ResponseData);
                if (mergedMetadataTable == null)
                {
                    mergedMetadataTable = tmpTable;
                }
                else
                {
                    mergedMetadataTable.Merge(tmpTable);
                }
            }

            return mergedMetadataTable;
        }

        /// <summary>
        /// Whitespace is kept so that whitespace in text content survives. A leading byte-order
        /// mark, as Serialize writes, is removed first.
        /// </summary>
        public static T Deserialize<T>(string xml)
        {
            var settings = new XmlReaderSettings();
            settings.IgnoreWhitespace = false;
            using (var sr = new StringReader(RemovePreamble(xml)))
            using (var reader = XmlReader.Create(sr, settings))
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
                return (T)xmlSerializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// Because the bytes are written by a StreamWriter using Encoding.UTF8, they begin with the
        /// UTF-8 byte-order mark, which decodes to a leading U+FEFF character here; Deserialize
        /// strips it through RemovePreamble.
        /// </summary>
        public static string Serialize<T>(T obj)
        {
            var xmlBytes = SerializeXmlAsBytes(obj);
            return Encoding.UTF8.GetString(xmlBytes, 0, xmlBytes.Length);
        }

        public static byte[] SerializeXmlAsBytes<T>(T obj)
        {
            var settings = new XmlWriterSettings();
            // The XML declaration is kept, and with no indentation or newline handling the output
            // is one line.
            settings.OmitXmlDeclaration = false;
            settings.Indent = false;
            settings.NewLineHandling = NewLineHandling.None;
            using (var sw = new StreamWriter(new MemoryStream(), Encoding.UTF8))
            using (var writer = XmlWriter.Create(sw, settings))
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
                xmlSerializer.Serialize(writer, obj);

                // The MemoryStream is reached through the StreamWriter's BaseStream; ToArray
                // copies its whole contents regardless of position.
                return ((MemoryStream)sw.BaseStream).ToArray();
            }
        }

        /// <summary>
        /// Overwrite Sensitive Properties (includes only those with OverwriteValueAttribute)
        /// </summary>
        public static T OverwriteSensitiveProperties<T>(T obj)
        {
            // Null input is returned unchanged, which also ends the recursion for null property
            // values.
            if (obj == null)
            {
                return obj;
            }

            var type = obj.GetType();
            // Only public instance properties are visited. An attributed property must have a
            // public setter and accept attr.Value, or SetValue throws.
            PropertyInfo[] properties = type.GetProperties();

            foreach (var property in properties)
            {
                var attr = property.GetCustomAttribute<OverwriteValueAttribute>();
                if (attr != null)
                {
                    property.SetValue(obj, attr.Value);
                }
                else
                {
                    // Only var with the OverwriteValueAttribute are used. There shouldn't be any sensitive information in the various file settings.
                    var pType = property.PropertyType;
                    // Values, strings and indexers hold no attributed properties to overwrite.
                    if ((pType.FullName == null || !pType.FullName.Contains("CytaTro.Server.DraroTec.Data.Settings")) && !pType.IsValueType && pType != typeof(string) && property.GetIndexParameters().Length == 0)
                    {
                        object val = property.GetValue(obj);
                        OverwriteSensitiveProperties(val);
                    }
                }
            }

            return obj;
        }

        public static string RemovePreamble(string serialized)
        {
            // The UTF-8 preamble is three bytes that decode to the single character U+FEFF, so at
            // most one leading character is removed, and null or empty input is returned as is.
            var preamble = Encoding.UTF8.GetPreamble();
            var preamblestring = Encoding.UTF8.GetString(preamble, 0, preamble.Length);
            if (!string.IsNullOrEmpty(serialized) && serialized.StartsWith(preamblestring, StringComparison.Ordinal))
            {
                return serialized.Substring(preamblestring.Length);
            }

            return serialized;
        }

        public static DataTable GetMergedResultTables(DraroTecResponse response)
        {
            return GetMergedResultRUDataTables(response).ToSystemDataTable();
        }

        public static DataTable GetMergedMetadataTables(DraroTecResponse response)
        {
            return GetMergedMetadataRUDataTables(response).ToSystemDataTable();
        }

        /// <summary>
        /// Names absent from the table are dropped first. The rest are moved in order to ordinals
        /// 0, 1, 2 and so on, and the other columns follow in their previous relative order. With
        /// columns A,B,C and order {C,X,A}, the list becomes {C,A}; C moves to 0, giving C,A,B, and
        /// A stays at 1. A duplicated name is placed twice at its first index.
        /// </summary>
        public static void ReorderTable(ref System.Data.DataTable table, string[] order)
        {
            if (order == null)
            {
                order = Array.Empty<string>();
            }

            var lOrder = new List<string>(order);
            foreach (var s in order)
            {
                if (!table.Columns.Contains(s))
                {
                    lOrder.Remove(s);
                }
            }

            foreach (var s in lOrder)
            {
                table.Columns[s].SetOrdinal(lOrder.IndexOf(s));
            }
        }

        /// <summary>
        /// Returns true only when a CredentialsUsed row exists and its value parses as a boolean
        /// such as "True". A missing row, an empty value or text like "yes" gives false, because
        /// the FormatException is swallowed.
        /// </summary>
        public static bool FindIfCredentialsUsed(System.Data.DataTable metadataTable)
        {
            var rowFound = false;
            var metadataRow = FindMetadataRowByName(metadataTable, "CredentialsUsed");
            if (metadataRow != null)
            {
                try
                {
                    rowFound = Convert.ToBoolean(metadataRow[1]?.ToString() ?? "");
                }
                catch (Exception)
                {
                    // do nothing
                }
            }

            return rowFound;
        }

        /// <summary>
        /// Returns 0 when the HyperVNamespaceVersion row is missing or its value is empty, not
        /// numeric or out of Int32 range; the conversion exceptions are swallowed.
        /// </summary>
        public static int FindHyperVNamespaceVersion(System.Data.DataTable metadataTable)
        {
            int namespaceVersion = 0;
            var metadataRow = FindMetadataRowByName(metadataTable, "HyperVNamespaceVersion");
            if (metadataRow != null)
            {
                try
                {
                    namespaceVersion = Convert.ToInt32(metadataRow[1]?.ToString() ?? "");
                }
                catch (Exception)
                {
                    // do nothing
                }
            }

            return namespaceVersion;
        }

        /// <summary>
        /// Converts the whole table on every call, then returns the first matching value, or an
        /// empty string when the key is absent.
        /// </summary>
        public static string FindMetaDataValue(RUDataTable metadataTable, string findKey)
        {
            string metaDataValue = "";
            var metadataRow = FindMetadataRowByName(metadataTable.ToSystemDataTable(), findKey);
            if (metadataRow != null)
            {
                try
                {
                    metaDataValue = metadataRow[1]?.ToString() ?? "";
                }
                catch (Exception)
                {
                    // do nothing
                }
            }

            return metaDataValue;
        }

        /// <summary>
        /// Matches on column 0 with an ordinal, case-sensitive comparison and returns the first
        /// such row, or null when none matches. A DBNull key reads as empty text.
        /// </summary>
        public static DataRow FindMetadataRowByName(System.Data.DataTable metadataTable, string name)
        {
            foreach (DataRow metadataRow in metadataTable.Rows)
            {
                var key = metadataRow[0]?.ToString() ?? "";
                if (string.Equals(key, name))
                {
                    return metadataRow;
                }
            }

            return null;
        }
    }
}
