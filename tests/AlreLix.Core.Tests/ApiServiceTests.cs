/*
 * Drives the service's HTTP endpoints end to end through ApiHost, and each test starts its own
 * host with a fresh database. The hold tests run create, lookup by comment or id, transfer, merge
 * and delete. They read the reply's result property, which is absent when nothing is found. The
 * other tests cover SMS validation, listing invoices and marking them synced, create, read, update
 * and delete of scales, the Swagger document and page, and the optional bearer key.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using AlreLix.Ef;
using AlreLix.Models;
using Xunit;

namespace AlreLix.Core.Tests
{
    // The HTTP API of EvvoDorService, as a web page or the POS calls it.
    public class ApiServiceTests
    {
        /// <summary>
        /// Every hold endpoint is an action name appended to this prefix.
        /// </summary>
        const string Holds = "/api/services/app/TransactionHolds/";

        /// <summary>
        /// Builds a create body. The comment is the table the lookups search by, the store and
        /// register ids are fresh, and each item becomes one entry at quantity 1 and price 1000.
        /// </summary>
        static object Hold(string comment, params string[] items) => new
        {
            transactionHold = new { holdComment = comment, storeId = Guid.NewGuid(), registerId = Guid.NewGuid() },
            entries = items.Select(i => new { description = i, quantityPurchased = 1, price = 1000, itemID = Guid.NewGuid() }).ToArray()
        };

        /// <summary>
        /// When the reply object has no result property this returns default, so callers check
        /// ValueKind Undefined instead of catching an exception.
        /// </summary>
        static JsonElement Result(JsonElement body) => body.TryGetProperty("result", out var r) ? r : default;

        /// <summary>
        /// Sorted so the assertions do not depend on the order in which the server returns entries.
        /// </summary>
        static string[] Items(JsonElement result) =>
            result.GetProperty("entries").EnumerateArray().Select(e => e.GetProperty("description").GetString()).OrderBy(d => d).ToArray();

        static Guid HoldId(JsonElement result) => result.GetProperty("transactionHold").GetProperty("id").GetGuid();

        [Fact]
        public async Task HoldIsKeptFoundByTableTransferredMergedAndDeleted()
        {
            await using var host = await ApiHost.StartAsync();
            // Creates hold comment 7 with two items and keeps the id the server assigns for the
            // later steps.
            var (status, created) = await host.SendAsync(HttpMethod.Post, Holds + "CreateOrUpdateHoldWithEntries", Hold("7", "Tea", "Cake"));
            Assert.Equal(HttpStatusCode.OK, status);
            var first = HoldId(Result(created));

            var (_, found) = await host.SendAsync(HttpMethod.Get, Holds + "GetTransactionHoldWithEntriesForEditByHoldComment?holdComment=7");
            Assert.Equal(first, HoldId(Result(found)));
            Assert.Equal(new[] { "Cake", "Tea" }, Items(Result(found)));

            (status, _) = await host.SendAsync(HttpMethod.Post, Holds + "TransferToTable", new { id = first, newHoldComment = "8" });
            Assert.Equal(HttpStatusCode.OK, status);
            (_, found) = await host.SendAsync(HttpMethod.Get, Holds + "GetTransactionHoldWithEntriesForEditByHoldComment?holdComment=7");
            Assert.Equal(JsonValueKind.Undefined, Result(found).ValueKind);
            (_, found) = await host.SendAsync(HttpMethod.Get, Holds + "GetTransactionHoldWithEntriesForEditByHoldComment?holdComment=8");
            Assert.Equal(first, HoldId(Result(found)));

            var (_, other) = await host.SendAsync(HttpMethod.Post, Holds + "CreateOrUpdateHoldWithEntries", Hold("9", "Juice"));
            var second = HoldId(Result(other));
            // After merging first into second, the response and a fresh read of second both hold
            // all three items, and first's id no longer resolves.
            var (_, merged) = await host.SendAsync(HttpMethod.Post, Holds + "MergeTables", new { sourceId = first, targetId = second });
            Assert.Equal(new[] { "Cake", "Juice", "Tea" }, Items(Result(merged)));
            (_, found) = await host.SendAsync(HttpMethod.Get, Holds + "GetTransactionHoldWithEntriesForEditById?id=" + second);
            Assert.Equal(new[] { "Cake", "Juice", "Tea" }, Items(Result(found)));
            (_, found) = await host.SendAsync(HttpMethod.Get, Holds + "GetTransactionHoldWithEntriesForEditById?id=" + first);
            Assert.Equal(JsonValueKind.Undefined, Result(found).ValueKind);
            (status, merged) = await host.SendAsync(HttpMethod.Post, Holds + "MergeTables", new { sourceId = second, targetId = second });
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(new[] { "Cake", "Juice", "Tea" }, Items(Result(merged))); // a hold merged with itself stays as it is

            (status, _) = await host.SendAsync(HttpMethod.Delete, Holds + "DeleteTransactionHold?id=" + second);
            Assert.Equal(HttpStatusCode.OK, status);
            (_, found) = await host.SendAsync(HttpMethod.Get, Holds + "GetTransactionHoldWithEntriesForEditById?id=" + second);
            Assert.Equal(JsonValueKind.Undefined, Result(found).ValueKind);
        }

        [Fact]
        public async Task HoldActionsRefuseMissingHoldsAndInput()
        {
            await using var host = await ApiHost.StartAsync();
            // An unknown id gives 404 with success false in the body. A merge missing targetId and
            // a create without transactionHold give 400, and a GET on a POST action gives 405.
            var (status, body) = await host.SendAsync(HttpMethod.Post, Holds + "TransferToTable", new { id = Guid.NewGuid(), newHoldComment = "3" });
            Assert.Equal(HttpStatusCode.NotFound, status);
            Assert.False(body.GetProperty("success").GetBoolean());
            (status, _) = await host.SendAsync(HttpMethod.Post, Holds + "MergeTables", new { sourceId = Guid.NewGuid() });
            Assert.Equal(HttpStatusCode.BadRequest, status);
            (status, _) = await host.SendAsync(HttpMethod.Post, Holds + "CreateOrUpdateHoldWithEntries", new { entries = new object[0] });
            Assert.Equal(HttpStatusCode.BadRequest, status);
            (status, _) = await host.SendAsync(HttpMethod.Get, Holds + "CreateOrUpdateHoldWithEntries");
            Assert.Equal(HttpStatusCode.MethodNotAllowed, status);
        }

        [Fact]
        public async Task SmsIsValidatedThenReportsTheServiceUnreachable()
        {
            await using var host = await ApiHost.StartAsync();
            // A whitespace-only recipient is refused with one Persian error, and an empty message
            // fails model validation under errors.Message. A valid request still gets 400 with a
            // second text, because the SMS service cannot be reached from the host.
            var (status, body) = await host.SendAsync(HttpMethod.Post, "/api/sms/send", new { recipients = new[] { " " }, message = "salam" });
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("حداقل یک شماره گیرنده معتبر لازم است.", body.GetProperty("error").GetString());

            (status, body) = await host.SendAsync(HttpMethod.Post, "/api/sms/send", new { recipients = new[] { "09120000000" }, message = "" });
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.True(body.GetProperty("errors").TryGetProperty("Message", out _));

            (status, body) = await host.SendAsync(HttpMethod.Post, "/api/sms/send", new { recipients = new[] { "09120000000" }, message = "salam" });
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("امکان دسترسی به سرویس پیامک وجود ندارد.", body.GetProperty("error").GetString());
        }

        [Fact]
        public async Task SalesInvoicesAreListedAndMarkedSynced()
        {
            await using var host = await ApiHost.StartAsync();
            int invoiceId;
            // Rows are written directly through the container's context factory, not through the
            // API, so the endpoints read what the database holds.
            using (var db = host.Services.GetRequiredService<Func<AgentDbContext>>()())
            {
                var scale = new ScaleEntity { ScaleId = 4, Name = "Counter", IpAddress = "127.0.0.1", Model = ScaleModel.DalbebexM525 };
                // IsSynced is left at its default, so the invoice shows in the unsynced list until
                // it is marked synced.
                var invoice = new InvoiceEntity { Scale = scale, ReceiptNo = 15, TotalAmounts = 42000, TotalItems = 2, ReceiptTime = DateTime.Now };
                invoice.Details.Add(new InvoiceDetailEntity { ItemCode = "101", Name = "Cheese", Unit = "kg", Quantity = 1, Price = 30000, TotalPrice = 30000 });
                invoice.Details.Add(new InvoiceDetailEntity { ItemCode = "102", Name = "Bread", Unit = "pcs", Quantity = 2, Price = 6000, TotalPrice = 12000 });
                db.Invoices.Add(invoice);
                db.SaveChanges();
                invoiceId = invoice.Id;
            }

            // scaleId=4 is the ScaleId given to the scale above; the single invoice listed carries
            // receipt 15.
            var (status, list) = await host.SendAsync(HttpMethod.Get, "/api/sales/invoices?scaleId=4");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(15, list.EnumerateArray().Single().GetProperty("receiptNo").GetInt32());
            var (_, details) = await host.SendAsync(HttpMethod.Get, $"/api/sales/invoices/{invoiceId}/details");
            Assert.Equal(2, details.GetArrayLength());

            var (_, unsynced) = await host.SendAsync(HttpMethod.Get, "/api/sales/invoices/unsynced");
            Assert.Single(unsynced.EnumerateArray());
            // For one id the reply's updated count is 1, and the unsynced list is empty after it;
            // an empty id list is then refused with 400.
            var (_, marked) = await host.SendAsync(HttpMethod.Post, "/api/sales/invoices/mark-synced", new { invoiceIds = new[] { invoiceId } });
            Assert.Equal(1, marked.GetProperty("updated").GetInt32());
            (_, unsynced) = await host.SendAsync(HttpMethod.Get, "/api/sales/invoices/unsynced");
            Assert.Empty(unsynced.EnumerateArray());

            (status, _) = await host.SendAsync(HttpMethod.Post, "/api/sales/invoices/mark-synced", new { invoiceIds = new int[0] });
            Assert.Equal(HttpStatusCode.BadRequest, status);
        }

        [Fact]
        public async Task ScalesAreCreatedReadUpdatedAndDeleted()
        {
            await using var host = await ApiHost.StartAsync();
            // model is sent as the number 2, and isEnabled false is checked again when the scale
            // is read back.
            var scale = new { scaleId = 3, name = "Deli", ipAddress = "127.0.0.1", port = 8899, model = 2, isEnabled = false };
            var (status, body) = await host.SendAsync(HttpMethod.Post, "/api/scales", scale);
            Assert.Equal(HttpStatusCode.Created, status);
            (status, _) = await host.SendAsync(HttpMethod.Post, "/api/scales", scale);
            Assert.Equal(HttpStatusCode.Conflict, status);
            (status, _) = await host.SendAsync(HttpMethod.Post, "/api/scales", new { scaleId = 5, name = "", ipAddress = "127.0.0.1", port = 0 });
            Assert.Equal(HttpStatusCode.BadRequest, status);

            (_, body) = await host.SendAsync(HttpMethod.Get, "/api/scales/3");
            Assert.Equal("Deli", body.GetProperty("name").GetString());
            Assert.False(body.GetProperty("isEnabled").GetBoolean());

            (status, body) = await host.SendAsync(HttpMethod.Put, "/api/scales/3", new { scaleId = 3, name = "Bakery", ipAddress = "127.0.0.2", port = 3000, model = 2, isEnabled = false });
            Assert.Equal(HttpStatusCode.OK, status);
            (_, body) = await host.SendAsync(HttpMethod.Get, "/api/scales");
            var stored = body.EnumerateArray().Single();
            Assert.Equal("Bakery", stored.GetProperty("name").GetString());
            Assert.Equal(3000, stored.GetProperty("port").GetInt32());

            (status, _) = await host.SendAsync(HttpMethod.Delete, "/api/scales/3");
            Assert.Equal(HttpStatusCode.NoContent, status);
            (status, _) = await host.SendAsync(HttpMethod.Get, "/api/scales/3");
            Assert.Equal(HttpStatusCode.NotFound, status);
        }

        [Fact]
        public async Task SwaggerDescribesTheApiAndServesItsPage()
        {
            await using var host = await ApiHost.StartAsync();
            // The document must list the SMS route, and the root page must point to the UI bundle
            // under /swagger. That bundle must be served and must contain SwaggerUIBundle.
            var (status, doc) = await host.SendAsync(HttpMethod.Get, "/swagger/v1/swagger.json");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.True(doc.GetProperty("paths").TryGetProperty("/api/sms/send", out _));
            var page = await host.Http.GetStringAsync("/");
            Assert.Contains("/swagger/swagger-ui-bundle.min.js", page);
            using var bundle = await host.Http.GetAsync("/swagger/swagger-ui-bundle.min.js");
            Assert.Equal(HttpStatusCode.OK, bundle.StatusCode);
            Assert.Contains("SwaggerUIBundle", await bundle.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task BearerKeyIsRequiredWhenSet()
        {
            // The client already sends the right key from StartAsync, so the first call passes. A
            // wrong key and a missing header each get 401, and DefaultRequestHeaders changes
            // affect every later call. The Swagger document stays reachable without a key.
            await using var host = await ApiHost.StartAsync("s3cret");
            var (status, _) = await host.SendAsync(HttpMethod.Get, "/api/scales");
            Assert.Equal(HttpStatusCode.OK, status);

            host.Http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", "wrong");
            (status, _) = await host.SendAsync(HttpMethod.Get, "/api/scales");
            Assert.Equal(HttpStatusCode.Unauthorized, status);
            host.Http.DefaultRequestHeaders.Authorization = null;
            (status, _) = await host.SendAsync(HttpMethod.Get, "/api/scales");
            Assert.Equal(HttpStatusCode.Unauthorized, status);
            (status, _) = await host.SendAsync(HttpMethod.Get, "/swagger/v1/swagger.json");
            Assert.Equal(HttpStatusCode.OK, status);
        }
    }
}
