/*
 * Adds two nullable text columns, RFID and RFIDNormalized, each capped at 64 characters, to the
 * Invoices table, and records the full entity model as it stands once that change is in place. Up
 * makes the schema change, while BuildTargetModel declares every mapped entity by its string name
 * with its columns, keys, indexes and defaults. Three one-to-many relationships follow the entity
 * definitions: scales own invoices, invoices own detail lines, and transaction holds own entries,
 * all with cascading deletes. Storage types are limited to TEXT, INTEGER and REAL, so Guid,
 * DateTime and decimal values land in TEXT columns.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

namespace AlreLix.Migrations
{
    /// <summary>
    /// The DbContext attribute ties this migration to AgentDbContext, and the Migration id is the
    /// key EF records once it is applied; ids are applied in sorted order, so the timestamp prefix
    /// places this step among the others.
    /// </summary>
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AlreLix.Ef.AgentDbContext))]
    [Migration("20251213065957_scale7")]
    public class scale7 : Migration
    {
        /// <summary>
        /// Both columns are nullable, so existing invoice rows simply get NULL and no default value
        /// is needed. The 64-character limit matches HasMaxLength(64) on the same two properties in
        /// the target model below. The two AddColumn calls are independent, so their order does not
        /// matter.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "RFID",
                table: "Invoices",
                maxLength: 64,
                nullable: true);

            // Nothing in this migration fills or derives RFIDNormalized from RFID; it gets the
            // same size. Neither column is indexed in the target model, so lookups by either value
            // scan the Invoices table.
            migrationBuilder.AddColumn<string>(
                name: "RFIDNormalized",
                table: "Invoices",
                maxLength: 64,
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }

        /// <summary>
        /// Entities are named by string rather than by CLR type, so this description stays fixed
        /// even if the model classes later change. All properties and keys are declared first, and
        /// the foreign-key relationships are added in separate blocks at the end, once every entity
        /// type exists.
        /// </summary>
        protected override void BuildTargetModel(Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder)
        {
            modelBuilder.HasAnnotation("ProductVersion", "3.1.32");

            // The Guid key is marked ValueGeneratedOnAdd, so EF supplies a new Guid when a Report
            // is added with an empty Id. The bool and short properties are stored as INTEGER. The
            // three string properties are required and have no length limit.
            modelBuilder.Entity("AlreLix.Ef.Report", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<bool>("IsDefaultReport")
                    .HasColumnType("INTEGER");

                b.Property<string>("ReportContent")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("ReportDescription")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<short>("ReportType")
                    .HasColumnType("INTEGER");

                b.Property<string>("TypeDescription")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.ToTable("Reports");
            });

            // Money and count fields are plain ints stored as INTEGER, with no fractional part.
            // ItemCode, Name and Unit are required and capped at 128, 256 and 64 characters, so
            // longer values fail validation against this model.
            modelBuilder.Entity("AlreLix.Models.InvoiceDetailEntity", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<int>("Discount")
                    .HasColumnType("INTEGER");

                b.Property<int>("InvoiceDbId")
                    .HasColumnType("INTEGER");

                b.Property<string>("ItemCode")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasMaxLength(128);

                b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasMaxLength(256);

                b.Property<int>("Price")
                    .HasColumnType("INTEGER");

                b.Property<int>("Quantity")
                    .HasColumnType("INTEGER");

                b.Property<int>("TotalDiscount")
                    .HasColumnType("INTEGER");

                b.Property<int>("TotalPrice")
                    .HasColumnType("INTEGER");

                b.Property<string>("Unit")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasMaxLength(64);

                b.HasKey("Id");

                // The non-unique index on InvoiceDbId backs the foreign key declared at the end,
                // which makes fetching all the detail lines of one invoice an index lookup rather
                // than a scan.
                b.HasIndex("InvoiceDbId");

                b.ToTable("InvoiceDetails");
            });

            // Only the int Id is generated on add. The string columns here, including RFID and
            // RFIDNormalized from Up, have no IsRequired, so unlike the detail line strings they
            // accept null.
            modelBuilder.Entity("AlreLix.Models.InvoiceEntity", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<int>("Discount")
                    .HasColumnType("INTEGER");

                b.Property<string>("GorfehName")
                    .HasColumnType("TEXT")
                    .HasMaxLength(256);

                // InvoiceType is a byte, so valid values run from 0 to 255, stored as INTEGER.
                b.Property<byte>("InvoiceType")
                    .HasColumnType("INTEGER");

                b.Property<int>("LastReceiptNo")
                    .HasColumnType("INTEGER");

                b.Property<string>("RFID")
                    .HasColumnType("TEXT")
                    .HasMaxLength(64);

                b.Property<string>("RFIDNormalized")
                    .HasColumnType("TEXT")
                    .HasMaxLength(64);

                b.Property<int>("ReceiptNo")
                    .HasColumnType("INTEGER");

                // ReceiptTime is a non-nullable DateTime kept in a TEXT column.
                b.Property<DateTime>("ReceiptTime")
                    .HasColumnType("TEXT");

                // ScaleDbId is the foreign key to the Id column of Scales (see the relationship at
                // the end), not to ScaleEntity.ScaleId.
                b.Property<int>("ScaleDbId")
                    .HasColumnType("INTEGER");

                b.Property<int>("SerialNo")
                    .HasColumnType("INTEGER");

                b.Property<int>("TotalAmounts")
                    .HasColumnType("INTEGER");

                b.Property<int>("TotalItems")
                    .HasColumnType("INTEGER");

                b.Property<int>("TotalTax")
                    .HasColumnType("INTEGER");

                b.Property<int>("TotalWeights")
                    .HasColumnType("INTEGER");

                b.Property<string>("UserName")
                    .HasColumnType("TEXT")
                    .HasMaxLength(256);

                b.HasKey("Id");

                // The unique pair lets receipt numbers repeat across scales but not within one.
                // For example, rows (ScaleDbId 1, ReceiptNo 5) and (2, 5) can both exist, but a
                // second (1, 5) is rejected on insert.
                b.HasIndex("ScaleDbId", "ReceiptNo")
                    .IsUnique();

                b.ToTable("Invoices");
            });

            // The key is a long that is generated on add. memberCode is the only required string,
            // and every string column here is unbounded TEXT. The nullable creationTime allows
            // rows with no recorded time.
            modelBuilder.Entity("AlreLix.Models.Paliz.MemberCoFPoPW_Samples", b =>
            {
                b.Property<long>("id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<string>("cardID")
                    .HasColumnType("TEXT");

                b.Property<DateTime?>("creationTime")
                    .HasColumnType("TEXT");

                b.Property<string>("fileName")
                    .HasColumnType("TEXT");

                b.Property<string>("fingerPrintSample")
                    .HasColumnType("TEXT");

                b.Property<string>("fingerPrintSample2")
                    .HasColumnType("TEXT");

                b.Property<bool>("inactive")
                    .HasColumnType("INTEGER");

                b.Property<bool>("isAdmin")
                    .HasColumnType("INTEGER");

                b.Property<string>("mPassword")
                    .HasColumnType("TEXT");

                b.Property<string>("memberCode")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("memberFullName")
                    .HasColumnType("TEXT");

                b.Property<string>("switchLocker")
                    .HasColumnType("TEXT");

                b.HasKey("id");

                // The unique index on memberCode means each member code can appear on only one
                // row, and inserting a duplicate fails even though the rows have different ids.
                b.HasIndex("memberCode")
                    .IsUnique();

                b.ToTable("MemberCoFPoPW_Samples");
            });

            // Scales have both a generated Id, which invoices reference, and a separate ScaleId
            // with its own unique index.
            modelBuilder.Entity("AlreLix.Models.ScaleEntity", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<string>("IpAddress")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasMaxLength(100);

                // IsActive, Model and Port have database defaults of true, 0 and 8899 and are
                // marked ValueGeneratedOnAdd. EF leaves a property holding its CLR default out of
                // the INSERT. As a result, a new scale saved with IsActive false gets true, and
                // one saved with Port 0 gets 8899.
                b.Property<bool>("IsActive")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER")
                    .HasDefaultValue(true);

                b.Property<int>("Model")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER")
                    .HasDefaultValue(0);

                b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasMaxLength(100);

                b.Property<int>("Port")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER")
                    .HasDefaultValue(8899);

                b.Property<int>("ScaleId")
                    .HasColumnType("INTEGER");

                b.HasKey("Id");

                // A unique index on ScaleId means two scales cannot share that number, even though
                // their Ids differ.
                b.HasIndex("ScaleId")
                    .IsUnique();

                b.ToTable("Scales");
            });

            // The Guid key has no ValueGeneratedOnAdd, so the caller must set Id before saving,
            // and two entries left at an empty Guid would collide on the key. Decimal amounts such
            // as Cost, FullPrice and Price are stored as TEXT, while the quantities are doubles
            // stored as REAL.
            modelBuilder.Entity("AlreLix.Models.TransactionHoldEntryRecord", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("TEXT");

                b.Property<string>("Comment")
                    .HasColumnType("TEXT");

                b.Property<double>("ComponentQuantityReserved")
                    .HasColumnType("REAL");

                b.Property<decimal>("Cost")
                    .HasColumnType("TEXT");

                b.Property<string>("Description")
                    .HasColumnType("TEXT")
                    .HasMaxLength(128);

                b.Property<Guid?>("DetailID")
                    .HasColumnType("TEXT");

                b.Property<string>("DiscountReasonComment")
                    .HasColumnType("TEXT")
                    .HasMaxLength(255);

                b.Property<Guid?>("DiscountReasonID")
                    .HasColumnType("TEXT");

                // EntryKey allows at most 10 characters, and each of SerialNumber1 to
                // SerialNumber3 and VoucherNumber at most 20.
                b.Property<string>("EntryKey")
                    .HasColumnType("TEXT")
                    .HasMaxLength(10);

                b.Property<decimal>("FullPrice")
                    .HasColumnType("TEXT");

                b.Property<Guid>("ItemID")
                    .HasColumnType("TEXT");

                b.Property<Guid?>("ItemTaxID")
                    .HasColumnType("TEXT");

                b.Property<double>("KitsBuilt")
                    .HasColumnType("REAL");

                b.Property<decimal>("Price")
                    .HasColumnType("TEXT");

                b.Property<short>("PriceSource")
                    .HasColumnType("INTEGER");

                b.Property<double>("QuantityOnOrder")
                    .HasColumnType("REAL");

                b.Property<double>("QuantityPurchased")
                    .HasColumnType("REAL");

                b.Property<double>("QuantityRTD")
                    .HasColumnType("REAL");

                b.Property<double>("QuantityReserved")
                    .HasColumnType("REAL");

                b.Property<Guid?>("RecallID")
                    .HasColumnType("TEXT");

                b.Property<string>("ReturnReasonComment")
                    .HasColumnType("TEXT")
                    .HasMaxLength(255);

                b.Property<Guid?>("ReturnReasonID")
                    .HasColumnType("TEXT");

                // SalesRepID is a nullable long. The many Guid? reason and link ids are optional,
                // with no foreign keys declared in this model.
                b.Property<long?>("SalesRepID")
                    .HasColumnType("INTEGER");

                b.Property<string>("SerialNumber1")
                    .HasColumnType("TEXT")
                    .HasMaxLength(20);

                b.Property<string>("SerialNumber2")
                    .HasColumnType("TEXT")
                    .HasMaxLength(20);

                b.Property<string>("SerialNumber3")
                    .HasColumnType("TEXT")
                    .HasMaxLength(20);

                b.Property<string>("TaxChangeReasonComment")
                    .HasColumnType("TEXT")
                    .HasMaxLength(255);

                b.Property<Guid?>("TaxChangeReasonID")
                    .HasColumnType("TEXT");

                b.Property<bool>("Taxable")
                    .HasColumnType("INTEGER");

                // TenantId is a plain required int with no index or relationship in this model.
                b.Property<int>("TenantId")
                    .HasColumnType("INTEGER");

                b.Property<Guid>("TransactionHoldId")
                    .HasColumnType("TEXT");

                b.Property<DateTime?>("VoucherExpirationDate")
                    .HasColumnType("TEXT");

                b.Property<string>("VoucherNumber")
                    .HasColumnType("TEXT")
                    .HasMaxLength(20);

                b.HasKey("Id");

                // This index on TransactionHoldId backs the required foreign key to
                // TransactionHolds, so loading all entries of one hold uses an index lookup.
                b.HasIndex("TransactionHoldId");

                b.ToTable("TransactionHoldEntries");
            });

            // As with its entries, the Guid Id is not generated, so callers must assign it before
            // saving. RegisterId and StoreId are required Guids, while most other links are
            // nullable.
            modelBuilder.Entity("AlreLix.Models.TransactionHoldRecord", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("TEXT");

                b.Property<Guid?>("BatchID")
                    .HasColumnType("TEXT");

                b.Property<int?>("ChannelType")
                    .HasColumnType("INTEGER");

                b.Property<string>("Comment")
                    .HasColumnType("TEXT");

                b.Property<double?>("CurrentTareValue")
                    .HasColumnType("REAL");

                b.Property<Guid?>("CustomerId")
                    .HasColumnType("TEXT");

                b.Property<string>("DefaultDiscountReasonComment")
                    .HasColumnType("TEXT")
                    .HasMaxLength(255);

                b.Property<Guid?>("DefaultDiscountReasonID")
                    .HasColumnType("TEXT");

                b.Property<string>("DefaultReturnReasonComment")
                    .HasColumnType("TEXT")
                    .HasMaxLength(255);

                b.Property<int?>("DefaultReturnReasonID")
                    .HasColumnType("INTEGER");

                b.Property<string>("DefaultTaxChangeReasonComment")
                    .HasColumnType("TEXT")
                    .HasMaxLength(255);

                b.Property<Guid?>("DefaultTaxChangeReasonID")
                    .HasColumnType("TEXT");

                // The deposit, payment and tax amounts are decimals stored as TEXT, and
                // DiscountPercent is a double stored as REAL.
                b.Property<decimal>("DeltaDeposit")
                    .HasColumnType("TEXT");

                b.Property<bool>("DepositOverride")
                    .HasColumnType("INTEGER");

                b.Property<decimal>("DepositPrevious")
                    .HasColumnType("TEXT");

                b.Property<short>("DiscountMethod")
                    .HasColumnType("INTEGER");

                b.Property<double>("DiscountPercent")
                    .HasColumnType("REAL");

                b.Property<Guid?>("ExchangeID")
                    .HasColumnType("TEXT");

                b.Property<DateTime?>("ExpirationOrDueDate")
                    .HasColumnType("TEXT");

                b.Property<short>("FiscalYear")
                    .HasColumnType("INTEGER");

                b.Property<string>("HoldComment")
                    .HasColumnType("TEXT")
                    .HasMaxLength(255);

                b.Property<bool>("NoKitchenTransactionReceipt")
                    .HasColumnType("INTEGER");

                b.Property<decimal>("PaymentsPrevious")
                    .HasColumnType("TEXT");

                b.Property<short>("PriceLevel")
                    .HasColumnType("INTEGER");

                b.Property<string>("ReasonComment")
                    .HasColumnType("TEXT")
                    .HasMaxLength(255);

                b.Property<Guid?>("ReasonID")
                    .HasColumnType("TEXT");

                b.Property<Guid?>("RecallID")
                    .HasColumnType("TEXT");

                // ReceiptNumber holds at most 18 characters and ReferenceNumber at most 50.
                b.Property<string>("ReceiptNumber")
                    .HasColumnType("TEXT")
                    .HasMaxLength(18);

                b.Property<string>("ReferenceNumber")
                    .HasColumnType("TEXT")
                    .HasMaxLength(50);

                b.Property<Guid>("RegisterId")
                    .HasColumnType("TEXT");

                b.Property<bool>("ReturnMode")
                    .HasColumnType("INTEGER");

                b.Property<long?>("SalesRepID")
                    .HasColumnType("INTEGER");

                b.Property<Guid?>("ShipToID")
                    .HasColumnType("TEXT");

                b.Property<bool>("ShippingChargeOverride")
                    .HasColumnType("INTEGER");

                b.Property<decimal?>("ShippingChargePurchased")
                    .HasColumnType("TEXT");

                b.Property<string>("ShippingNotes")
                    .HasColumnType("TEXT");

                b.Property<Guid?>("ShippingServiceID")
                    .HasColumnType("TEXT");

                b.Property<string>("ShippingTrackingNumber")
                    .HasColumnType("TEXT")
                    .HasMaxLength(255);

                b.Property<Guid>("StoreId")
                    .HasColumnType("TEXT");

                b.Property<Guid?>("TaxLocationID")
                    .HasColumnType("TEXT");

                b.Property<decimal>("TaxPrevious")
                    .HasColumnType("TEXT");

                b.Property<bool>("Taxable")
                    .HasColumnType("INTEGER");

                b.Property<int>("TenantId")
                    .HasColumnType("INTEGER");

                b.Property<DateTime?>("TransactionTime")
                    .HasColumnType("TEXT");

                b.Property<short>("TransactionType")
                    .HasColumnType("INTEGER");

                b.HasKey("Id");

                // HoldComment has a non-unique index, so holds can be searched by comment and
                // several holds can share the same comment.
                b.HasIndex("HoldComment");

                b.ToTable("TransactionHolds");
            });

            // Each detail line must belong to an invoice. Deleting an invoice deletes its detail
            // lines through the cascade.
            modelBuilder.Entity("AlreLix.Models.InvoiceDetailEntity", b =>
            {
                b.HasOne("AlreLix.Models.InvoiceEntity", "Invoice")
                    .WithMany("Details")
                    .HasForeignKey("InvoiceDbId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            // Deleting a scale cascades to its invoices, and through the rule above to their
            // detail lines. For example, removing a scale with 3 invoices of 4 lines each removes
            // 3 invoice rows and 12 detail rows.
            modelBuilder.Entity("AlreLix.Models.InvoiceEntity", b =>
            {
                b.HasOne("AlreLix.Models.ScaleEntity", "Scale")
                    .WithMany("Invoices")
                    .HasForeignKey("ScaleDbId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            // Each entry must reference an existing hold, and deleting a hold deletes all of its
            // entries.
            modelBuilder.Entity("AlreLix.Models.TransactionHoldEntryRecord", b =>
            {
                b.HasOne("AlreLix.Models.TransactionHoldRecord", "TransactionHold")
                    .WithMany("Entries")
                    .HasForeignKey("TransactionHoldId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });
        }
    }
}
