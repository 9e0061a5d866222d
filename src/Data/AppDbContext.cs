using System;
using Microsoft.EntityFrameworkCore;
using Rooms.Helpers;
using Rooms.Models;

namespace Rooms.Data
{
    /// <summary>
    /// Every table carries the ARC_ prefix that the initializer's SQL and the developer reset use.
    /// The parameterless constructor reads the connection string from the local settings file.
    /// </summary>
    public class AppDbContext : DbContext
    {
        /// <summary>
        /// Set only by tests, to put every new context on a stand-in provider; the program never
        /// sets it.
        /// </summary>
        public static Action<DbContextOptionsBuilder>? TestProvider { get; set; }

        public DbSet<User> Users { get; set; } = null!;
        public DbSet<AccountGroup> AccountGroups { get; set; } = null!;
        public DbSet<Account> Accounts { get; set; } = null!;
        public DbSet<Room> Rooms { get; set; } = null!;
        public DbSet<Guest> Guests { get; set; } = null!;
        public DbSet<Booking> Bookings { get; set; } = null!;
        public DbSet<PartyHallBooking> PartyHallBookings { get; set; } = null!;
        public DbSet<Invoice> Invoices { get; set; } = null!;
        public DbSet<Payment> Payments { get; set; } = null!;
        public DbSet<JournalVoucher> JournalVouchers { get; set; } = null!;
        public DbSet<JournalEntry> JournalEntries { get; set; } = null!;
        public DbSet<PartyHall> PartyHalls { get; set; } = null!;
        public DbSet<CafeProduct> CafeProducts { get; set; } = null!;

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            if (TestProvider != null)
            {
                TestProvider(optionsBuilder);
                return;
            }
            optionsBuilder.UseSqlServer(DatabaseConnectionHelper.NormalizeConnectionString(SettingsManager.LoadLocal().DbConnectionString));
        }

        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            configurationBuilder.Properties<decimal>().HavePrecision(18, 2);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<User>().ToTable("ARC_Users");
            modelBuilder.Entity<AccountGroup>().ToTable("ARC_AccountGroups");
            modelBuilder.Entity<Account>().ToTable("ARC_Accounts");
            modelBuilder.Entity<Room>().ToTable("ARC_Rooms").Property(r => r.Floor).HasMaxLength(50);
            modelBuilder.Entity<Guest>().ToTable("ARC_Guests").Property(g => g.PhotoPath).HasMaxLength(500);
            modelBuilder.Entity<GuestProof>(e =>
            {
                e.ToTable("ARC_GuestProofs");
                e.Property(p => p.OriginalFileName).HasMaxLength(500);
                e.Property(p => p.Remarks).HasMaxLength(500);
            });
            modelBuilder.Entity<Booking>().ToTable("ARC_Bookings").Property(b => b.Status).HasMaxLength(50);
            modelBuilder.Entity<PartyHallBooking>().ToTable("ARC_PartyHallBookings");
            modelBuilder.Entity<Invoice>(e =>
            {
                e.ToTable("ARC_Invoices");
                e.Property(i => i.TaxMode).HasMaxLength(50);
                e.Property(i => i.CustomerName).HasMaxLength(250);
            });
            modelBuilder.Entity<InvoiceItem>().ToTable("ARC_InvoiceItems");
            modelBuilder.Entity<Payment>().ToTable("ARC_Payments");
            modelBuilder.Entity<JournalVoucher>(e =>
            {
                e.ToTable("ARC_JournalVouchers");
                e.Property(v => v.VoidReason).HasMaxLength(500);
                e.Property(v => v.VoucherType).HasMaxLength(50);
                e.HasMany(v => v.Entries).WithOne(je => je.Voucher).HasForeignKey(je => je.VoucherId);
                e.HasOne<JournalVoucher>().WithMany().HasForeignKey(v => v.ReversalOfVoucherId)
                    .HasConstraintName("FK_JournalVouchers_ReversalOf");
            });
            modelBuilder.Entity<JournalEntry>().ToTable("ARC_JournalEntries");
            modelBuilder.Entity<PartyHall>(e =>
            {
                e.ToTable("ARC_PartyHalls");
                e.Property(h => h.Name).HasMaxLength(100);
            });
            modelBuilder.Entity<CafeProduct>(e =>
            {
                e.ToTable("ARC_CafeProducts");
                e.Property(p => p.ProductName).HasMaxLength(200);
                e.Property(p => p.Category).HasMaxLength(100);
                e.Property(p => p.ProductType).HasMaxLength(50);
            });
        }
    }
}
