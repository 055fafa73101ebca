/*
 * EF Core context for the agent database: scales, their invoices and invoice lines, held
 * transactions with their entries, report templates and face samples. OnModelCreating fixes each
 * table name, which keeps them equal to the names the raw SQL in AgentDatabaseConfiguration uses.
 * It also makes deletes cascade from a scale to its invoices and on to their lines, and from a
 * hold to its entries.
 */
using Microsoft.EntityFrameworkCore;
using AlreLix.Models;
using AlreLix.Models.Paliz;

namespace AlreLix.Ef
{
    /// <summary>
    /// کانتکست دیتابیس عامل (مدل مطابق AgentDbContextModelSnapshot)
    /// </summary>
    public class AgentDbContext : DbContext
    {
        public AgentDbContext(DbContextOptions<AgentDbContext> options) : base(options)
        {
        }

        public DbSet<Report> Reports { get; set; }
        public DbSet<ScaleEntity> Scales { get; set; }
        public DbSet<InvoiceEntity> Invoices { get; set; }
        public DbSet<InvoiceDetailEntity> InvoiceDetails { get; set; }
        public DbSet<TransactionHoldRecord> TransactionHolds { get; set; }
        public DbSet<TransactionHoldEntryRecord> TransactionHoldEntries { get; set; }
        public DbSet<MemberCoFPoPW_Samples> MemberCoFPoPW_Samples { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Report>().ToTable("Reports");

            modelBuilder.Entity<ScaleEntity>(b =>
            {
                b.ToTable("Scales");
                // ScaleId is the scale's own number, apart from the Id identity key; saving a
                // second scale with the same ScaleId fails.
                b.HasIndex(s => s.ScaleId).IsUnique();
            });

            modelBuilder.Entity<InvoiceEntity>(b =>
            {
                b.ToTable("Invoices");
                // Receipt numbers are unique per scale, not overall: scales 1 and 2 may both store
                // receipt 100, but scale 1 cannot store it twice.
                b.HasIndex(i => new { i.ScaleDbId, i.ReceiptNo }).IsUnique();
                b.HasOne(i => i.Scale).WithMany(s => s.Invoices).HasForeignKey(i => i.ScaleDbId).OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<InvoiceDetailEntity>(b =>
            {
                b.ToTable("InvoiceDetails");
                b.HasOne(d => d.Invoice).WithMany(i => i.Details).HasForeignKey(d => d.InvoiceDbId).OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<TransactionHoldRecord>(b =>
            {
                b.ToTable("TransactionHolds");
                // A plain index, not unique, so several holds may share a comment.
                b.HasIndex(h => h.HoldComment);
                b.HasMany(h => h.Entries).WithOne(e => e.TransactionHold).HasForeignKey(e => e.TransactionHoldId).OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<TransactionHoldEntryRecord>().ToTable("TransactionHoldEntries");

            modelBuilder.Entity<MemberCoFPoPW_Samples>(b =>
            {
                b.ToTable("MemberCoFPoPW_Samples");
                // The key is the lowercase id property, named here explicitly.
                b.HasKey(m => m.id);
                b.Property(m => m.memberCode).IsRequired();
                // Together with IsRequired, this allows at most one sample row per member code and
                // no row without one.
                b.HasIndex(m => m.memberCode).IsUnique();
            });
        }
    }
}
