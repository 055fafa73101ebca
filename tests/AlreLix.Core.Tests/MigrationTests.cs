/*
 * Checks that Program.MigrateAsync brings the database up to date, whether it starts new or left
 * at a named earlier migration, and that running it twice does no harm. In each case the test
 * builds the service container on a temp folder, migrates twice, then writes rows to tables and
 * columns of the current schema and reads them back through a new context.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.DependencyInjection;
using AlreLix.Ef;
using AlreLix.Models;
using Xunit;

namespace AlreLix.Core.Tests
{
    // EvvoDorService's start migrates the database as the tray app does.
    public class MigrationTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task DatabaseComesUpAndStartsAgain(bool leftByTheOldChain)
        {
            var dir = Path.Combine(Path.GetTempPath(), "alrelix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // The container is disposed inside the try, so its contexts are released before
                // the pools are cleared and the folder is deleted.
                using (var services = EvvoDorService.Program.ConfigureServices(new FixedSettings(new AgentSettings()), dir))
                {
                    var newContext = services.GetRequiredService<Func<AgentDbContext>>();
                    if (leftByTheOldChain)
                    {
                        using var old = newContext();
                        // Migrate with a target name stops at that migration, which leaves every
                        // later migration pending for MigrateAsync.
                        old.GetService<IMigrator>().Migrate("20251104014945_TransactionHold");
                    }

                    await EvvoDorService.Program.MigrateAsync(services);
                    await EvvoDorService.Program.MigrateAsync(services);

                    using var db = newContext();
                    Assert.Empty(await db.Database.GetPendingMigrationsAsync());
                    // Rows go into each table being checked, including columns such as
                    // CurrentTareValue, RFID and ScanTime, so a column missing from the migrated
                    // schema would make SaveChangesAsync throw.
                    var hold = new TransactionHoldRecord { Id = Guid.NewGuid(), HoldComment = "1", CurrentTareValue = 0.25 };
                    db.TransactionHolds.Add(hold);
                    db.Invoices.Add(new InvoiceEntity { Scale = new ScaleEntity { ScaleId = 1, Name = "S", IpAddress = "127.0.0.1" }, ReceiptNo = 1, RFID = "A1", ScanTime = DateTime.Now });
                    db.MemberCoFPoPW_Samples.Add(new AlreLix.Models.Paliz.MemberCoFPoPW_Samples { memberCode = "m1" });
                    db.Reports.Add(new Report { ReportDescription = "r", ReportContent = "c" });
                    await db.SaveChangesAsync();

                    // A separate context reads from the database rather than from the first
                    // context's tracked entities, so the values prove they were stored.
                    using var check = newContext();
                    Assert.Equal(0.25, check.TransactionHolds.Single().CurrentTareValue);
                    Assert.Equal("A1", check.Invoices.Single(i => !i.IsSynced).RFID);
                }
            }
            finally
            {
                // Runs even when an assertion fails, so no pooled connection holds the database
                // file when the folder is deleted.
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                Directory.Delete(dir, true);
            }
        }
    }
}
