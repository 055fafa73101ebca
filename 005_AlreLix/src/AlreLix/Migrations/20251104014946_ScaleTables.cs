/*
 * EF Core migration for SQLite that creates the reports, scales, invoices and invoice lines tables
 * in raw SQL guarded by IF NOT EXISTS, then adds a nullable REAL column to TransactionHolds.
 * Invoices point to a scale row and invoice lines to an invoice, both with cascading deletes, so
 * removing a scale removes its invoices and their lines. Each table is created before any table
 * that refers to it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using AlreLix.Ef;

namespace AlreLix.Migrations
{
    /// <summary>
    /// جدول‌های گزارش، ترازو و فاکتور (که هیچ مایگریشنی نمی‌ساخت) و ستون CurrentTareValue؛ روی دیتابیس موجود بی‌اثر است.
    /// </summary>
    [DbContext(typeof(AgentDbContext))]
    [Migration("20251104014946_ScaleTables")]
    public class ScaleTables : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // ScaleId is unique among scales, and a receipt number is unique per scale. The last
            // index is on TransactionHolds, which this SQL does not create, so that table must
            // already exist.
            migrationBuilder.Sql(@"
                CREATE TABLE IF NOT EXISTS Reports (
                    Id TEXT NOT NULL PRIMARY KEY,
                    IsDefaultReport INTEGER NOT NULL,
                    ReportContent TEXT NOT NULL,
                    ReportDescription TEXT NOT NULL,
                    ReportType INTEGER NOT NULL,
                    TypeDescription TEXT NOT NULL
                );
                CREATE TABLE IF NOT EXISTS Scales (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ScaleId INTEGER NOT NULL,
                    Name TEXT NOT NULL,
                    IpAddress TEXT NOT NULL,
                    Port INTEGER NOT NULL DEFAULT 8899,
                    IsActive INTEGER NOT NULL DEFAULT 1,
                    Model INTEGER NOT NULL DEFAULT 0
                );
                CREATE UNIQUE INDEX IF NOT EXISTS IX_Scales_ScaleId ON Scales (ScaleId);
                CREATE TABLE IF NOT EXISTS Invoices (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ScaleDbId INTEGER NOT NULL,
                    ReceiptNo INTEGER NOT NULL,
                    SerialNo INTEGER NOT NULL,
                    TotalAmounts INTEGER NOT NULL,
                    TotalWeights INTEGER NOT NULL,
                    TotalItems INTEGER NOT NULL,
                    Discount INTEGER NOT NULL,
                    TotalTax INTEGER NOT NULL,
                    UserName TEXT NULL,
                    GorfehName TEXT NULL,
                    InvoiceType INTEGER NOT NULL,
                    ReceiptTime TEXT NOT NULL,
                    LastReceiptNo INTEGER NOT NULL,
                    FOREIGN KEY(ScaleDbId) REFERENCES Scales(Id) ON DELETE CASCADE
                );
                CREATE UNIQUE INDEX IF NOT EXISTS IX_Invoices_ScaleDbId_ReceiptNo ON Invoices (ScaleDbId, ReceiptNo);
                CREATE TABLE IF NOT EXISTS InvoiceDetails (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    InvoiceDbId INTEGER NOT NULL,
                    ItemCode TEXT NOT NULL,
                    Name TEXT NOT NULL,
                    Unit TEXT NOT NULL,
                    Quantity INTEGER NOT NULL,
                    Price INTEGER NOT NULL,
                    TotalPrice INTEGER NOT NULL,
                    Discount INTEGER NOT NULL,
                    TotalDiscount INTEGER NOT NULL,
                    FOREIGN KEY(InvoiceDbId) REFERENCES Invoices(Id) ON DELETE CASCADE
                );
                CREATE INDEX IF NOT EXISTS IX_InvoiceDetails_InvoiceDbId ON InvoiceDetails (InvoiceDbId);
                CREATE INDEX IF NOT EXISTS IX_TransactionHolds_HoldComment ON TransactionHolds (HoldComment);
            ");

            // Nullable, so existing rows get NULL and no default value is needed.
            migrationBuilder.AddColumn<double>(name: "CurrentTareValue", table: "TransactionHolds", type: "REAL", nullable: true);
        }

        /// <summary>
        /// Tables are dropped children first, so no foreign key is left pointing at a table already
        /// dropped.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql("DROP TABLE IF EXISTS InvoiceDetails; DROP TABLE IF EXISTS Invoices; DROP TABLE IF EXISTS Scales; DROP TABLE IF EXISTS Reports;");
        }
    }
}
