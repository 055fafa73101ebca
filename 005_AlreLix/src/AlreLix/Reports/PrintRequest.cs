using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System.Text.Json;
using System.Text;

namespace AlreLix.Reports
{
    public class PrintRequest
    {
        public Guid? ReportId { get; set; }
        public string ReportDescription { get; set; }

        /// <summary>
        /// Name of the printer to print to.
        /// </summary>
        public string PrinterName { get; set; }

        /// <summary>
        /// Number of copies to print.
        /// </summary>
        public int Copies { get; set; } = 1;

        /// <summary>
        /// Indicates whether this is a kitchen print.
        /// </summary>
        public bool IsKitchenPrint { get; set; }

        /// <summary>
        /// Indicates whether to show confirmation dialog before printing.
        /// </summary>
        public bool ConfirmPrint { get; set; }

        public string ReceiptNumber { get; set; }
        public string SimpleReceiptNumber { get; set; }

        public string BusinessObjectBase64 { get; set; }

        /// <summary>
        /// Named parameters to pass to the report.
        /// Key = parameter name, Value = parameter value.
        /// </summary>
        public Dictionary<string, object> Parameters { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// Converts the Base64 encoded JSON data into a DataSet compatible with Stimulsoft reports.
        /// Each array property of the root object becomes a table.
        /// </summary>
        public DataSet GetDataSet()
        {
            // Any failure (bad Base64, invalid JSON, a root that is not an object, duplicate
            // names) shows the message and returns null. A blank input also returns null, so
            // callers cannot tell the two cases apart.
            try
            {
                if (string.IsNullOrWhiteSpace(BusinessObjectBase64))
                    return null;

                byte[] bytes = Convert.FromBase64String(BusinessObjectBase64);
                string json = Encoding.UTF8.GetString(bytes);
                // Disposing the document returns its pooled buffers. Only CLR values copied out of
                // the elements may outlive this block.
                using var root = JsonDocument.Parse(json);
                var ds = new DataSet();

                // Process each property that contains an array (tables)
                foreach (var property in root.RootElement.EnumerateObject())
                {
                    // Only array properties become tables. Scalar or object properties of the root
                    // are dropped.
                    if (property.Value.ValueKind != JsonValueKind.Array)
                        continue;

                    // Parse table name: "SaleMaster.details" -> DataSet: "SaleMaster", Table: "Details"
                    var propName = property.Name;
                    int dotIndex = propName.IndexOf('.');

                    string tableName = propName;
                    // dotIndex > 0 means a leading dot (".x") keeps the whole name as the table
                    // name. Only the first dot splits: "a.b.c" gives DataSet "A" and table "B.c".
                    // Every dotted property overwrites DataSetName, so the last one wins.
                    if (dotIndex > 0)
                    {
                        // Extract dataset name and table name
                        string dataSetName = propName.Substring(0, dotIndex);
                        tableName = propName.Substring(dotIndex + 1);

                        // Set the DataSet name
                        ds.DataSetName = Capitalize(dataSetName);
                    }

                    // Create DataTable with capitalized name
                    var dt = new DataTable(Capitalize(tableName));

                    // Process each row in the array
                    foreach (var row in property.Value.EnumerateArray())
                    {
                        // Non-object array items produce no row.
                        if (row.ValueKind != JsonValueKind.Object)
                            continue;

                        // Create new row for this entry
                        var dataRow = dt.NewRow();

                        // Add all properties as columns
                        foreach (var col in row.EnumerateObject())
                        {
                            // Columns are created in the order keys first appear. A key seen only
                            // in later rows adds a column, and earlier rows hold DBNull there.
                            var columnName = Capitalize(col.Name);
                            var columnValue = ConvertJsonElement(col.Value);

                            DataColumn columnDefinition;

                            if (!dt.Columns.Contains(columnName))
                            {
                                // Create column with inferred type
                                Type columnType = InferColumnType(columnValue);
                                columnDefinition = dt.Columns.Add(columnName, columnType);
                            }
                            else
                            {
                                columnDefinition = dt.Columns[columnName];
                            }

                            // Only long columns are ever widened. Example: rows 5 then 2.5 turn
                            // the column into double and the earlier 5 into 5.0.
                            if (RequiresColumnPromotion(columnDefinition.DataType, columnValue))
                            {
                                columnDefinition = PromoteColumnType(dt, columnDefinition, columnValue);
                            }

                            // A value the column type cannot take becomes DBNull. For example,
                            // "abc" in a long column gives DBNull, while "12" gives 12.
                            object normalizedValue = NormalizeToColumnType(columnValue, columnDefinition.DataType);
                            dataRow[columnName] = normalizedValue ?? DBNull.Value;
                        }

                        // The row joins the table only after all its columns exist, so a column
                        // added mid-row is not left without a value.
                        dt.Rows.Add(dataRow);
                    }

                    // Add table to dataset
                    ds.Tables.Add(dt);
                }

                return ds;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Capitalizes the first letter of a string.
        /// "saleMaster" -> "SaleMaster", "details" -> "Details"
        /// </summary>
        private static string Capitalize(string input)
        {
            if (string.IsNullOrEmpty(input))
                return input;
            // Only the first character changes. The invariant culture keeps the result the same on
            // every machine locale.
            return char.ToUpperInvariant(input[0]) + input.Substring(1);
        }

        /// <summary>
        /// Infers the column type from the value.
        /// </summary>
        private static Type InferColumnType(object value)
        {
            if (value == null)
                return typeof(string);

            // DateTimeOffset values are stored as DateTime
            if (value is DateTimeOffset)
                return typeof(DateTime);

            // Nested arrays and objects give List<object> and Dictionary<string, object> columns.
            return value.GetType();
        }

        /// <summary>
        /// Normalizes CLR values so they can be stored inside a DataTable that was inferred from previous rows.
        /// This ensures dates remain DateTime, GUIDs remain Guid, etc., independent from row ordering.
        /// </summary>
        private static object NormalizeToColumnType(object value, Type targetType)
        {
            if (value == null)
                return null;

            if (targetType == typeof(DateTime))
            {
                if (value is DateTime dateValue)
                    return dateValue;

                if (value is DateTimeOffset dateOffset)
                    return dateOffset.UtcDateTime;

                // A string that does not parse falls through the later checks and ends as null.
                if (value is string textValue && DateTime.TryParse(textValue, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed))
                    return parsed;
            }

            if (targetType == typeof(Guid))
            {
                if (value is Guid guidValue)
                    return guidValue;

                if (value is string textValue && Guid.TryParse(textValue, out var parsedGuid))
                    return parsedGuid;
            }

            if (targetType == typeof(long))
            {
                if (value is long longValue)
                    return longValue;

                if (value is int intValue)
                    return (long)intValue;

                // The cast truncates toward zero, for example 2.9 becomes 2. In GetDataSet a
                // fractional double promotes the column first.
                if (value is double doubleValue)
                    return (long)doubleValue;

                // NumberStyles.Any also accepts group separators, currency symbols and
                // parentheses, for example "1,234" becomes 1234.
                if (value is string textValue && long.TryParse(textValue, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
                    return parsed;
            }

            if (targetType == typeof(double))
            {
                if (value is double dblValue)
                    return dblValue;

                if (value is long longValue)
                    return (double)longValue;

                if (value is int intValue)
                    return (double)intValue;

                if (value is string textValue && double.TryParse(textValue, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
                    return parsed;
            }

            if (targetType == typeof(decimal))
            {
                if (value is decimal decValue)
                    return decValue;

                if (value is double doubleValue)
                    return (decimal)doubleValue;

                if (value is long longValue)
                    return (decimal)longValue;

                if (value is int intValue)
                    return (decimal)intValue;

                if (value is string textValue && decimal.TryParse(textValue, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
                    return parsed;
            }

            // Every non-null value fits a string column. DateTime and double text follow the
            // current culture, because ToString is called without a culture.
            if (targetType == typeof(string))
                return value.ToString();

            if (targetType.IsInstanceOfType(value))
                return value;

            // Fallback: values that cannot be stored in the typed column are left empty
            return null;
        }

        /// <summary>
        /// Checks whether the existing column type must be promoted to accommodate the incoming value.
        /// </summary>
        private static bool RequiresColumnPromotion(Type currentType, object value)
        {
            // A string or bool in a long column never promotes. It is left to normalization, which
            // gives the long or null.
            if (value == null)
                return false;

            if (currentType == typeof(long))
            {
                if (value is double dblValue && HasFractionalPart(dblValue))
                    return true;

                if (value is decimal decValue && HasFractionalPart(decValue))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Promotes an existing column to a more general numeric type and converts existing rows accordingly.
        /// </summary>
        private static DataColumn PromoteColumnType(DataTable table, DataColumn existingColumn, object sampleValue)
        {
            // A decimal sample gives a decimal column. Anything else gives double.
            Type newType = sampleValue is decimal ? typeof(decimal) : typeof(double);

            if (existingColumn.DataType == newType)
                return existingColumn;

            string columnName = existingColumn.ColumnName;
            int ordinal = existingColumn.Ordinal;

            // A temporary name is needed because names in a column collection must be unique while
            // both columns exist. An existing "<name>_Temp" column would make Add throw.
            var newColumn = new DataColumn($"{columnName}_Temp", newType);
            table.Columns.Add(newColumn);
            // Keeps the column at its old position.
            newColumn.SetOrdinal(ordinal);

            // Only rows already added are copied. The row being built gets this column's value
            // from the caller afterwards.
            foreach (DataRow row in table.Rows)
            {
                var oldValue = row[existingColumn];
                if (oldValue == DBNull.Value)
                {
                    row[newColumn] = DBNull.Value;
                    continue;
                }

                var converted = NormalizeToColumnType(oldValue, newType);
                row[newColumn] = converted ?? DBNull.Value;
            }

            // The old column is removed before the rename so the original name is free.
            table.Columns.Remove(existingColumn);
            newColumn.ColumnName = columnName;

            return newColumn;
        }

        /// <summary>
        /// Indicates whether a double has a fractional component.
        /// </summary>
        private static bool HasFractionalPart(double value)
        {
            // % keeps the sign, hence Abs: -2.5 % 1 is -0.5. double.Epsilon is the smallest
            // positive double, so any nonzero remainder counts.
            return Math.Abs(value % 1) > double.Epsilon;
        }

        /// <summary>
        /// Indicates whether a decimal has a fractional component.
        /// </summary>
        private static bool HasFractionalPart(decimal value)
        {
            // 2.50m differs from Truncate's 2, so it is fractional. 2.00m equals 2, so it is not.
            return value != Math.Truncate(value);
        }

        /// <summary>
        /// Converts a JsonElement to the appropriate .NET object type.
        /// </summary>
        private static object ConvertJsonElement(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    return ConvertStringSmart(element);

                case JsonValueKind.Number:
                    // Try to preserve integer types when possible
                    if (element.TryGetInt64(out long longVal))
                        return longVal;
                    if (element.TryGetDouble(out double doubleVal))
                        return doubleVal;
                    return element.ToString();

                case JsonValueKind.True:
                    return true;

                case JsonValueKind.False:
                    return false;

                case JsonValueKind.Array:
                    // Convert arrays to List<object>
                    return element.EnumerateArray().Select(ConvertJsonElement).ToList();

                // The keys compare ignoring case, so keys that differ only in case make
                // ToDictionary throw.
                case JsonValueKind.Object:
                    // Convert nested objects to Dictionary<string, object>
                    return element.EnumerateObject()
                        .ToDictionary(
                            p => p.Name,
                            p => ConvertJsonElement(p.Value),
                            StringComparer.OrdinalIgnoreCase);

                case JsonValueKind.Null:
                    return null;

                default:
                    return element.ToString();
            }
        }

        /// <summary>
        /// Attempts to infer common string-based CLR types (DateTime/Guid) when converting JSON strings.
        /// </summary>
        private static object ConvertStringSmart(JsonElement element)
        {
            var textValue = element.GetString();

            // An empty string stays "" and does not become null.
            if (string.IsNullOrEmpty(textValue))
                return textValue;

            // Guid is tried before dates, so any Guid-shaped text, including 32 bare hex digits,
            // becomes a Guid.
            if (Guid.TryParse(textValue, out var guidValue))
                return guidValue;

            if (element.TryGetDateTime(out var dateValue))
                return dateValue;

            if (element.TryGetDateTimeOffset(out var dateOffsetValue))
                return dateOffsetValue;

            var formats = new[]
            {
                "yyyy-MM-dd'T'HH:mm:ss",
                "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF",
                "yyyy-MM-dd'T'HH:mm:ssK",
                "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK",
                "o"
            };

            // Fallback formats are tried only after the JsonElement parsers fail. Local time is
            // assumed for DateTime, UTC for DateTimeOffset.
            if (DateTime.TryParseExact(textValue, formats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsedDate))
                return parsedDate;

            if (DateTimeOffset.TryParseExact(textValue, formats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsedOffset))
                return parsedOffset;

            return textValue;
        }
    }
}
