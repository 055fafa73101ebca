using System;
using System.IO;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using AlreLix.Migrations;
using AlreLix.Ef;

namespace AlreLix.Configuration;

public enum AgentDatabaseProvider
{
    Sqlite,
    SqlServer
}

/// <summary>
/// پیکربندی دیتابیس عامل (SQLite کنار فایل اجرایی)
/// </summary>
public static class AgentDatabaseConfiguration
{
    public const string SqliteFileName = "agent.db";

    public static void Configure(DbContextOptionsBuilder optionsBuilder)
    {
        Configure(optionsBuilder, AppContext.BaseDirectory);
    }

    public static void Configure(DbContextOptionsBuilder optionsBuilder, string basePath)
    {
        // A null basePath becomes an empty string, so the path is then just "agent.db", taken
        // relative to the working folder; only SqliteDatabasePath is read from these settings.
        var settings = new AgentDatabaseSettings(AgentDatabaseProvider.Sqlite, Path.Combine(basePath ?? string.Empty, SqliteFileName), string.Empty);
        optionsBuilder
            .UseSqlite($"Data Source={settings.SqliteDatabasePath}")
            .ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning));
    }

    /// <summary>جدول نمونه‌های چهره، با همان SQL مایگریشن TransactionHold</summary>
    public static void EnsureFaceSamplesTable(AgentDbContext db)
    {
        // First throws if the migration has no SQL operation that mentions MemberCoFPoPW_Samples.
        var create = new TransactionHold().UpOperations.OfType<SqlOperation>().First(o => o.Sql.Contains("MemberCoFPoPW_Samples"));
        db.Database.ExecuteSqlRaw(create.Sql);
    }

    public static void EnsureInvoiceScanTimeColumn(AgentDbContext db)
    {
        AddColumnIfMissing(db, "Invoices", "ScanTime", "TEXT NULL");
    }

    public static void EnsureInvoiceSyncColumns(AgentDbContext db)
    {
        // DEFAULT 0 gives rows already in the table the same not-synced state that a new entity
        // gets from IsSynced = false.
        AddColumnIfMissing(db, "Invoices", "IsSynced", "INTEGER NOT NULL DEFAULT 0");
        AddColumnIfMissing(db, "InvoiceDetails", "IsSynced", "INTEGER NOT NULL DEFAULT 0");
    }

    private static void AddColumnIfMissing(AgentDbContext db, string table, string column, string definition)
    {
        // The count is 1 when the column exists and 0 when it does not; the alias Value is the
        // column name SqlQueryRaw<int> maps a scalar result from.
        var count = db.Database
            .SqlQueryRaw<int>($"SELECT COUNT(*) AS Value FROM pragma_table_info('{table}') WHERE name = '{column}'")
            .AsEnumerable()
            .Single();
        if (count == 0)
        {
            db.Database.ExecuteSqlRaw($"ALTER TABLE \"{table}\" ADD COLUMN \"{column}\" {definition};");
        }
    }
}
