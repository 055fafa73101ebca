/*
 * Creates, with raw SQLite SQL, the three tables this migration adds: MemberCoFPoPW_Samples with
 * an autoincrementing integer key and a unique memberCode, TransactionHolds as the header of each
 * held transaction, and TransactionHoldEntries as its lines, each tied to one header by
 * TransactionHoldId. Up builds the header table before the line table that references it, and Down
 * drops them in the reverse order. Column types follow the storage used by BuildTargetModel in the
 * same partial class: booleans and shorts as INTEGER, GUIDs, dates and decimal amounts as TEXT,
 * quantities and percentages as REAL.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace AlreLix.Migrations
{
    public partial class TransactionHold : Migration
    {
        /// <summary>
        /// Every statement uses CREATE TABLE IF NOT EXISTS, so running Up against a database that
        /// already has a table of the same name skips that table instead of failing; the existing
        /// table then keeps whatever columns it already has.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // INTEGER PRIMARY KEY AUTOINCREMENT makes SQLite assign increasing ids and never reuse
            // the id of a deleted row. UNIQUE on memberCode rejects a duplicate: inserting
            // memberCode 'A1' twice fails on the second insert. isAdmin and inactive hold booleans
            // as 0 or 1.
            migrationBuilder.Sql(@"
                CREATE TABLE IF NOT EXISTS MemberCoFPoPW_Samples (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    creationTime TEXT NULL,
                    memberCode TEXT NOT NULL UNIQUE,
                    memberFullName TEXT NULL,
                    mPassword TEXT NULL,
                    cardID TEXT NULL,
                    isAdmin INTEGER NOT NULL,
                    inactive INTEGER NOT NULL,
                    fingerPrintSample TEXT NULL,
                    fingerPrintSample2 TEXT NULL,
                    switchLocker TEXT NULL,
                    fileName TEXT NULL
                );
            ");

            // Created before TransactionHoldEntries so the foreign key declared there points at an
            // existing table. Id is a GUID kept as TEXT with no default, so the inserting code
            // must supply it. Decimal columns such as DeltaDeposit and TaxPrevious are TEXT so
            // their values keep their exact digits instead of being rounded to a REAL.
            migrationBuilder.Sql(@"
                CREATE TABLE IF NOT EXISTS TransactionHolds (
                    Id TEXT PRIMARY KEY,
                    TenantId INTEGER NOT NULL,
                    TransactionType INTEGER NOT NULL,
                    HoldComment TEXT NULL,
                    RecallID TEXT NULL,
                    Comment TEXT NULL,
                    PriceLevel INTEGER NOT NULL,
                    DiscountMethod INTEGER NOT NULL,
                    DiscountPercent REAL NOT NULL,
                    Taxable INTEGER NOT NULL,
                    DeltaDeposit TEXT NOT NULL,
                    DepositOverride INTEGER NOT NULL,
                    DepositPrevious TEXT NOT NULL,
                    PaymentsPrevious TEXT NOT NULL,
                    TaxPrevious TEXT NOT NULL,
                    ShipToID TEXT NULL,
                    TransactionTime TEXT NULL,
                    ExpirationOrDueDate TEXT NULL,
                    ReturnMode INTEGER NOT NULL,
                    NoKitchenTransactionReceipt INTEGER NOT NULL,
                    ReferenceNumber TEXT NULL,
                    ShippingChargePurchased TEXT NULL,
                    ShippingChargeOverride INTEGER NOT NULL,
                    ShippingServiceID TEXT NULL,
                    ShippingTrackingNumber TEXT NULL,
                    ShippingNotes TEXT NULL,
                    ReasonID TEXT NULL,
                    ExchangeID TEXT NULL,
                    ChannelType INTEGER NULL,
                    DefaultDiscountReasonID TEXT NULL,
                    DefaultReturnReasonID INTEGER NULL,
                    DefaultTaxChangeReasonID TEXT NULL,
                    BatchID TEXT NULL,
                    ReasonComment TEXT NULL,
                    DefaultDiscountReasonComment TEXT NULL,
                    DefaultReturnReasonComment TEXT NULL,
                    DefaultTaxChangeReasonComment TEXT NULL,
                    ReceiptNumber TEXT NULL,
                    TaxLocationID TEXT NULL,
                    FiscalYear INTEGER NOT NULL,
                    CustomerId TEXT NULL,
                    SalesRepID INTEGER NULL,
                    StoreId TEXT NOT NULL,
                    RegisterId TEXT NOT NULL
                );
            ");

            // ON DELETE CASCADE removes a hold's entries when its TransactionHolds row is deleted,
            // as long as SQLite foreign key enforcement is on for the connection;
            // TransactionHoldId is NOT NULL, so every entry must name a hold.
            migrationBuilder.Sql(@"
                CREATE TABLE IF NOT EXISTS TransactionHoldEntries (
                    Id TEXT PRIMARY KEY,
                    TenantId INTEGER NOT NULL,
                    EntryKey TEXT NULL,
                    RecallID TEXT NULL,
                    Description TEXT NULL,
                    QuantityPurchased REAL NOT NULL,
                    QuantityOnOrder REAL NOT NULL,
                    QuantityRTD REAL NOT NULL,
                    QuantityReserved REAL NOT NULL,
                    Price TEXT NOT NULL,
                    FullPrice TEXT NOT NULL,
                    PriceSource INTEGER NOT NULL,
                    Comment TEXT NULL,
                    DetailID TEXT NULL,
                    Taxable INTEGER NOT NULL,
                    ItemID TEXT NOT NULL,
                    SalesRepID INTEGER NULL,
                    SerialNumber1 TEXT NULL,
                    SerialNumber2 TEXT NULL,
                    SerialNumber3 TEXT NULL,
                    VoucherNumber TEXT NULL,
                    VoucherExpirationDate TEXT NULL,
                    DiscountReasonID TEXT NULL,
                    ReturnReasonID TEXT NULL,
                    TaxChangeReasonID TEXT NULL,
                    ItemTaxID TEXT NULL,
                    ComponentQuantityReserved REAL NOT NULL,
                    DiscountReasonComment TEXT NULL,
                    ReturnReasonComment TEXT NULL,
                    TaxChangeReasonComment TEXT NULL,
                    KitsBuilt REAL NOT NULL,
                    Cost TEXT NOT NULL,
                    TransactionHoldId TEXT NOT NULL,
                    FOREIGN KEY(TransactionHoldId) REFERENCES TransactionHolds(Id) ON DELETE CASCADE
                );
            ");
        }

        /// <summary>
        /// Reverses Up by dropping all three tables; IF EXISTS keeps each statement from failing
        /// when its table is already gone.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql("DROP TABLE IF EXISTS MemberCoFPoPW_Samples;");
            // TransactionHoldEntries goes before TransactionHolds so the referencing table is
            // removed while the table its foreign key points to still exists.
            migrationBuilder.Sql("DROP TABLE IF EXISTS TransactionHoldEntries;");
            migrationBuilder.Sql("DROP TABLE IF EXISTS TransactionHolds;");
        }
    }
}
