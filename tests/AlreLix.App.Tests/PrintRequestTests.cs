/*
 * Checks that PrintRequest turns a business object, JSON sent as base64 of its UTF-8 bytes, into
 * the DataSet the reports read. The dotted key names both the data set and its one table, a
 * non-array property yields no table, and each column's type is inferred from the values the rows
 * hold.
 */
using System;
using System.Linq;
using System.Text;
using AlreLix.Reports;
using Xunit;

namespace AlreLix.App.Tests
{
    public class PrintRequestTests
    {
        [Fact]
        public void BusinessObjectBecomesTheDataSetTheReportsRead()
        {
            const string json = @"{
                ""saleMaster.details"": [
                    { ""name"": ""Tea"", ""quantity"": 2, ""price"": 15000, ""soldAt"": ""2025-11-04T10:30:00"" },
                    { ""name"": ""Cake"", ""quantity"": 1.5, ""price"": 20000, ""soldAt"": ""2025-11-04T10:31:00"" },
                    { ""name"": ""Juice"", ""quantity"": 1, ""price"": """", ""soldAt"": """" }
                ],
                ""customer"": { ""name"": ""not a table"" }
            }";
            // The property takes base64 text, so the JSON goes through UTF-8 bytes first.
            var request = new PrintRequest { BusinessObjectBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(json)) };

            var dataSet = request.GetDataSet();

            Assert.Equal("SaleMaster", dataSet.DataSetName);
            // Assert.Single proves that the customer object, which is not an array, produced no
            // table.
            var details = Assert.Single(dataSet.Tables.Cast<System.Data.DataTable>());
            Assert.Equal("Details", details.TableName);
            Assert.Equal(3, details.Rows.Count);
            Assert.Equal("Cake", details.Rows[1]["Name"]);
            // 2 then 1.5: the column is widened so the first row keeps its value
            Assert.Equal(typeof(double), details.Columns["Quantity"].DataType);
            Assert.Equal(2.0, details.Rows[0]["Quantity"]);
            // Both prices are whole numbers, so the column stays long; the third row's empty
            // string does not change its type.
            Assert.Equal(typeof(long), details.Columns["Price"].DataType);
            // The soldAt strings come back parsed as DateTime values, not as text.
            Assert.Equal(new DateTime(2025, 11, 4, 10, 30, 0), details.Rows[0]["SoldAt"]);
            // an empty value in a typed column leaves the cell empty
            Assert.Equal(DBNull.Value, details.Rows[2]["Price"]);
            Assert.Equal(DBNull.Value, details.Rows[2]["SoldAt"]);
        }
    }
}
