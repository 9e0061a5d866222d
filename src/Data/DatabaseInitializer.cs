/*
 * Brings a SQL Server database into the shape the rest of the program reads, then fills it with
 * default data. Initialize lowers the ready flag, renames legacy tables to an ARC_ prefix, and
 * creates the schema if the renamed users table is absent. It then applies a chain of column,
 * table, key and index changes, each in its own try block, so a failing step is skipped and the
 * next one still runs. After the schema work it removes duplicate journal vouchers, seeds users,
 * account groups, accounts, rooms, party halls and cafe products, moves vendor accounts, hashes
 * passwords stored as plain text, and posts existing advances and payments to the ledger through
 * SyncExistingPaymentsToLedger. The seed helpers look things up by name, so account groups must be
 * seeded before the accounts that point at them, and the ready flag is raised only once every step
 * before it has returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Rooms.Models;

namespace Rooms.Data
{
    /// <summary>
    /// Static holder of the start-up routine; it keeps no state of its own and works only through
    /// the AppDbContext instances it creates and the ready flag on DatabaseConnectionHelper.
    /// </summary>
    public static class DatabaseInitializer
    {
        /// <summary>
        /// Meant to run in full at each start. Almost every step checks for what it would add, or
        /// is wrapped so that a repeat failure is ignored, so a second run on an up-to-date
        /// database makes no schema change and adds no duplicate seed rows. An exception outside
        /// those guards, such as one from a seed helper or from the final EnsureCreated fallback,
        /// leaves Initialize and keeps IsDatabaseReady false.
        /// </summary>
        public static void Initialize()
        {
            // The flag is lowered first so other code that reads it can tell the database is still
            // being changed; it is raised again only on the last line of this method.
            Helpers.DatabaseConnectionHelper.IsDatabaseReady = false;
            // The connection string comes from the locally saved settings, and EnsureDatabaseReady
            // is given it before any context is opened here.
            Helpers.DatabaseConnectionHelper.EnsureDatabaseReady(Helpers.SettingsManager.LoadLocal().DbConnectionString);

            // This one context serves every step below and is disposed when Initialize returns;
            // SyncExistingPaymentsToLedger opens a second context of its own.
            using var db = new AppDbContext();

            // 1. Rename existing tables to the ARC_ prefix
            try
            {
                // The sixteen tables moved to the ARC_ prefix; a table missing from this list
                // keeps its old name.
                var tablesToArchive = new[] 
                {
                    "Users", "AccountGroups", "Accounts", "Rooms", "Guests", "GuestProofs",
                    "Bookings", "PartyHallBookings", "Invoices", "InvoiceItems", "Payments",
                    "JournalVouchers", "JournalEntries", "PartyHalls", "CafeProducts", "SystemSettings"
                };

                var sb = new StringBuilder();
                // Each table gets its own guarded IF block, and the rename runs only when the old
                // table exists and the ARC_ name is still free. A repeated run, or a database that
                // already has both names, therefore renames nothing. For "Users" the batch calls
                // sp_rename 'Users', 'ARC_Users' only when OBJECT_ID('Users','U') is not NULL and
                // OBJECT_ID('ARC_Users','U') is NULL.
                foreach (var table in tablesToArchive)
                {
                    sb.AppendLine($@"
                        IF OBJECT_ID('{table}', 'U') IS NOT NULL AND OBJECT_ID('ARC_{table}', 'U') IS NULL
                        BEGIN
                            EXEC sp_rename '{table}', 'ARC_{table}';
                        END");
                }

                // Run as SQL
                db.Database.ExecuteSqlRaw(sb.ToString());
            }
            catch { /* Ignore if tables do not exist or other constraint limits */ }

            // 2. Robust Table Creation Fallback
            try
            {
                // The cast yields null for a provider whose creator is not relational, and that
                // case goes straight to EnsureCreated in the else branch.
                var creator = db.Database.GetService<Microsoft.EntityFrameworkCore.Storage.IDatabaseCreator>() as Microsoft.EntityFrameworkCore.Storage.RelationalDatabaseCreator;
                if (creator != null)
                {
                    // Check if database exists
                    if (!creator.Exists())
                    {
                        // Create makes an empty database with no tables, which is why the table
                        // check below runs whether or not this branch was taken.
                        creator.Create();
                    }

                    // Check if base tables are missing (meaning CreateTables() didn't run properly because empty DB existed)
                    bool isArcUsersMissing = true;
                    // The flag starts true, so if the probe below throws, the code still falls
                    // through to table creation instead of assuming the schema is present.
                    try
                    {
                        var connection = db.Database.GetDbConnection();
                        // The connection is opened by hand only if EF has not already opened it,
                        // because ExecuteScalar needs an open connection.
                        if (connection.State != System.Data.ConnectionState.Open)
                            connection.Open();

                        using (var cmd = connection.CreateCommand())
                        {
                            // OBJECT_ID returns NULL when no user table of that name exists.
                            // ExecuteScalar hands that back as DBNull.Value, or as null when no
                            // row comes back, so both count as missing.
                            cmd.CommandText = "SELECT OBJECT_ID('ARC_Users', 'U')";
                            var id = cmd.ExecuteScalar();
                            isArcUsersMissing = (id == null || id == DBNull.Value);
                        }
                    }
                    catch { }

                    // The probe looks only at ARC_Users: if that one table exists, every other
                    // table is assumed present and CreateTables is not called.
                    if (isArcUsersMissing)
                    {
                        try
                        {
                            // If CreateTables throws, the catch tries EnsureCreated on the same
                            // context. An exception from that call reaches the outer handler,
                            // which calls EnsureCreated once more.
                            creator.CreateTables();
                        }
                        catch
                        {
                            // Ultimate fallback to create everything using EF engine
                            db.Database.EnsureCreated();
                        }
                    }
                }
                else
                {
                    db.Database.EnsureCreated();
                }
            }
            catch 
            { 
                // This last attempt sits outside any try, so if it throws, the exception leaves
                // Initialize before the ready flag is raised.
                db.Database.EnsureCreated();
            }

            // 3. Add RoomRate column if it is missing (for older versions)
            try
            {
                // Not wrapped in an existence check: once ARC_Bookings has RoomRate, this ALTER
                // fails on every later run and the empty catch discards the error. Existing rows
                // get 0, because a NOT NULL column added with a DEFAULT is filled with that
                // default.
                db.Database.ExecuteSqlRaw("ALTER TABLE ARC_Bookings ADD RoomRate decimal(18,2) NOT NULL DEFAULT 0;");
            }
            catch { }

            // 4. Add missing columns to existing tables (Safe ALTER statements)
            try
            {
                // Account: IsActive
                db.Database.ExecuteSqlRaw(@"
                    IF OBJECT_ID('ARC_Accounts', 'U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('ARC_Accounts') AND name = 'IsActive')
                    BEGIN
                        ALTER TABLE ARC_Accounts ADD IsActive BIT NOT NULL DEFAULT 1;
                    END");
            }
            catch { }

            // Both Room changes sit in one batch guarded by the table's existence. The Floor
            // change runs only while Floor is still typed int, so after one run turns it into
            // NVARCHAR(50), that inner block is skipped. SQL Server will not alter a column that a
            // default constraint is bound to, so the default's generated name is looked up and
            // dropped through a dynamic EXEC, because a plain ALTER cannot take the name from a
            // variable. An existing value such as 2 becomes the text '2'.
            try
            {
                // Room: IsActive and Floor as NVARCHAR(50)
                db.Database.ExecuteSqlRaw(@"
                    IF OBJECT_ID('ARC_Rooms', 'U') IS NOT NULL
                    BEGIN
                        IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('ARC_Rooms') AND name = 'IsActive')
                        BEGIN
                            ALTER TABLE ARC_Rooms ADD IsActive BIT NOT NULL DEFAULT 1;
                        END

                        IF EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'ARC_Rooms' AND COLUMN_NAME = 'Floor' AND DATA_TYPE = 'int')
                        BEGIN
                            DECLARE @defName NVARCHAR(200);
                            SELECT @defName = d.name
                            FROM sys.default_constraints d
                            JOIN sys.columns c ON d.parent_object_id = c.object_id AND d.parent_column_id = c.column_id
                            WHERE d.parent_object_id = OBJECT_ID('ARC_Rooms') AND c.name = 'Floor';

                            IF @defName IS NOT NULL
                                EXEC('ALTER TABLE ARC_Rooms DROP CONSTRAINT [' + @defName + ']');

                            ALTER TABLE ARC_Rooms ALTER COLUMN Floor NVARCHAR(50) NULL;
                        END
                    END");
            }
            catch { }

            // Adds PhotoPath only when the table exists and lacks the column; existing guests get
            // NULL.
            try
            {
                // Guest: PhotoPath
                db.Database.ExecuteSqlRaw(@"
                    IF OBJECT_ID('ARC_Guests', 'U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('ARC_Guests') AND name = 'PhotoPath')
                    BEGIN
                        ALTER TABLE ARC_Guests ADD PhotoPath NVARCHAR(500) NULL;
                    END");
            }
            catch { }

            // An older UploadedAt column is renamed to UploadDate so its stored values are kept.
            // Only when neither name exists is a new UploadDate added, and existing rows then take
            // the GETDATE() default, the time this batch runs. The other two columns are added as
            // nullable.
            try
            {
                // GuestProof: OriginalFileName, Remarks, UploadDate
                db.Database.ExecuteSqlRaw(@"
                    IF OBJECT_ID('ARC_GuestProofs', 'U') IS NOT NULL
                    BEGIN
                        IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('ARC_GuestProofs') AND name = 'OriginalFileName')
                            ALTER TABLE ARC_GuestProofs ADD OriginalFileName NVARCHAR(500) NULL;

                        IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('ARC_GuestProofs') AND name = 'Remarks')
                            ALTER TABLE ARC_GuestProofs ADD Remarks NVARCHAR(500) NULL;

                        IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('ARC_GuestProofs') AND name = 'UploadDate')
                        BEGIN
                            IF EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('ARC_GuestProofs') AND name = 'UploadedAt')
                                EXEC sp_rename 'ARC_GuestProofs.UploadedAt', 'UploadDate', 'COLUMN';
                            ELSE
                                ALTER TABLE ARC_GuestProofs ADD UploadDate DATETIME2 NOT NULL DEFAULT GETDATE();
                        END
                    END");
            }
            catch { }

            // 5. Create SystemSettings table if missing
            try
            {
                // Creates ARC_SystemSettings only when no table of that name exists after the
                // rename and creation steps, so a table made by either of those is left as it is.
                db.Database.ExecuteSqlRaw(@"
                    IF OBJECT_ID('ARC_SystemSettings', 'U') IS NULL
                    BEGIN
                        CREATE TABLE ARC_SystemSettings (
                            SettingKey NVARCHAR(100) PRIMARY KEY,
                            SettingValue NVARCHAR(MAX) NOT NULL
                        );
                    END");
            }
            catch { }

            // Same guard for ARC_PartyHalls; it runs before SeedPartyHalls further down.
            try
            {
                // Create PartyHalls table if not exists
                db.Database.ExecuteSqlRaw(@"
                    IF OBJECT_ID('ARC_PartyHalls', 'U') IS NULL
                    BEGIN
                        CREATE TABLE ARC_PartyHalls (
                            Id       INT IDENTITY(1,1) PRIMARY KEY,
                            Name     NVARCHAR(100) NOT NULL,
                            Capacity INT NOT NULL DEFAULT 100,
                            BaseRate DECIMAL(18,2) NOT NULL DEFAULT 0,
                            IsActive BIT NOT NULL DEFAULT 1
                        );
                    END");
            }
            catch { }

            // This ALTER and the ones after it, down to the ReversalOfVoucherId column, are
            // unguarded, and each has its own try. A column that already exists makes only that
            // one statement fail, and the next one still runs. Existing invoices get IsCafe 0.
            try
            {
                // Add IsCafe column to ARC_Invoices if it is missing
                db.Database.ExecuteSqlRaw("ALTER TABLE ARC_Invoices ADD IsCafe BIT NOT NULL DEFAULT 0;");
            }
            catch { }

            // Existing invoices get TaxPercent 0.
            try
            {
                // Add tax columns to ARC_Invoices if they are missing
                db.Database.ExecuteSqlRaw("ALTER TABLE ARC_Invoices ADD TaxPercent DECIMAL(18,2) NOT NULL DEFAULT 0;");
            }
            catch { }

            // Existing invoices get the text 'Exclusive' as their TaxMode.
            try
            {
                // Add tax columns to ARC_Invoices if they are missing
                db.Database.ExecuteSqlRaw("ALTER TABLE ARC_Invoices ADD TaxMode NVARCHAR(50) NOT NULL DEFAULT 'Exclusive';");
            }
            catch { }

            // A table created here already has TaxPercent, so on such a table the TaxPercent ALTER
            // below fails and is ignored; that ALTER adds the column only to a table built without
            // it.
            try
            {
                // Create Cafe Products table if it is missing
                db.Database.ExecuteSqlRaw(@"
                    IF OBJECT_ID('ARC_CafeProducts', 'U') IS NULL
                    BEGIN
                        CREATE TABLE ARC_CafeProducts (
                            Id           INT IDENTITY(1,1) PRIMARY KEY,
                            ProductName  NVARCHAR(200) NOT NULL,
                            Category     NVARCHAR(100) NOT NULL,
                            Price        DECIMAL(18,2) NOT NULL DEFAULT 0,
                            TaxPercent   DECIMAL(18,2) NOT NULL DEFAULT 0,
                            IsAvailable  BIT NOT NULL DEFAULT 1
                        );
                    END");
            }
            catch { }

            try
            {
                // Add TaxPercent to ARC_CafeProducts if it is missing
                db.Database.ExecuteSqlRaw("ALTER TABLE ARC_CafeProducts ADD TaxPercent DECIMAL(18,2) NOT NULL DEFAULT 0;");
            }
            catch { }

            // Existing products get 'Both' as their ProductType.
            try
            {
                // Add ProductType column to ARC_CafeProducts if it is missing
                db.Database.ExecuteSqlRaw("ALTER TABLE ARC_CafeProducts ADD ProductType NVARCHAR(50) NOT NULL DEFAULT 'Both';");
            }
            catch { }

            // StockQuantity starts at 0 for existing products.
            try
            {
                // Add StockQuantity column to ARC_CafeProducts if it is missing
                db.Database.ExecuteSqlRaw("ALTER TABLE ARC_CafeProducts ADD StockQuantity DECIMAL(18,2) NOT NULL DEFAULT 0;");
            }
            catch { }

            // Nullable, so existing invoices get NULL.
            try
            {
                // Add CustomerName to ARC_Invoices if missing
                db.Database.ExecuteSqlRaw("ALTER TABLE ARC_Invoices ADD CustomerName NVARCHAR(250) NULL;");
            }
            catch { }

            // Add missing columns for voucher voiding & reversal tracking
            try
            {
                // Existing vouchers get IsVoided 0; VoidedAt, VoidReason and ReversalOfVoucherId
                // below are nullable and start as NULL.
                db.Database.ExecuteSqlRaw("ALTER TABLE ARC_JournalVouchers ADD IsVoided BIT NOT NULL DEFAULT 0;");
            }
            catch { }
            try
            {
                db.Database.ExecuteSqlRaw("ALTER TABLE ARC_JournalVouchers ADD VoidedAt DATETIME2 NULL;");
            }
            catch { }
            try
            {
                db.Database.ExecuteSqlRaw("ALTER TABLE ARC_JournalVouchers ADD VoidReason NVARCHAR(500) NULL;");
            }
            catch { }
            try
            {
                // ReversalOfVoucherId must exist before the constraint below, which refers to it,
                // can be created.
                db.Database.ExecuteSqlRaw("ALTER TABLE ARC_JournalVouchers ADD ReversalOfVoucherId INT NULL;");
            }
            catch { }
            try
            {
                // The key points ARC_JournalVouchers back at itself, so a voucher's
                // ReversalOfVoucherId must be NULL or the Id of a voucher in the same table. The
                // guard tests only the constraint name in sys.foreign_keys, whatever table it is
                // on.
                db.Database.ExecuteSqlRaw(@"
                    IF NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = 'FK_JournalVouchers_ReversalOf')
                    BEGIN
                        ALTER TABLE ARC_JournalVouchers
                        ADD CONSTRAINT FK_JournalVouchers_ReversalOf
                        FOREIGN KEY (ReversalOfVoucherId) REFERENCES ARC_JournalVouchers(Id);
                    END");
            }
            catch { }

            // Performance Optimization Indices
            try
            {
                // Each index is created only if no index with that name exists on that table.
                // Columns are keyed in the order listed; for example, ARC_Bookings is indexed on
                // Status, then CheckIn, then CheckOut.
                db.Database.ExecuteSqlRaw(@"
                    IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name='IX_ARC_Invoices_InvoiceDate' AND object_id = OBJECT_ID('ARC_Invoices'))
                        CREATE INDEX IX_ARC_Invoices_InvoiceDate ON ARC_Invoices(InvoiceDate, IsCafe, BookingId, PartyHallBookingId);

                    IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name='IX_ARC_Bookings_Status_CheckIn' AND object_id = OBJECT_ID('ARC_Bookings'))
                        CREATE INDEX IX_ARC_Bookings_Status_CheckIn ON ARC_Bookings(Status, CheckIn, CheckOut);

                    IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name='IX_ARC_JournalEntries_AccountId' AND object_id = OBJECT_ID('ARC_JournalEntries'))
                        CREATE INDEX IX_ARC_JournalEntries_AccountId ON ARC_JournalEntries(AccountId, VoucherId);

                    IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name='IX_ARC_JournalVouchers_VoucherDate' AND object_id = OBJECT_ID('ARC_JournalVouchers'))
                        CREATE INDEX IX_ARC_JournalVouchers_VoucherDate ON ARC_JournalVouchers(VoucherDate, IsPosted, VoucherType);

                    IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name='IX_ARC_Payments_PaymentDate' AND object_id = OBJECT_ID('ARC_Payments'))
                        CREATE INDEX IX_ARC_Payments_PaymentDate ON ARC_Payments(PaymentDate, InvoiceId, AccountId);
                ");
            }
            catch { }

            // Database level Duplicate Journal Voucher Cleanup
            try
            {
                // Vouchers whose narration mentions 'Invoice #', 'Booking #' or 'Project #' are
                // grouped by narration, total, type and date. Within a group, ROW_NUMBER ordered
                // by Id gives the lowest Id row 1, and every later row is deleted. For three
                // matching vouchers with Ids 10, 14 and 20, RowNum is 1, 2 and 3, so 14 and 20 go
                // and 10 stays. Entries are deleted first so none is left pointing at a removed
                // voucher, and the CTE is written twice because a CTE covers only the one
                // statement that follows it.
                db.Database.ExecuteSqlRaw(@"
                    WITH DupJVs AS (
                        SELECT Id, ROW_NUMBER() OVER (
                            PARTITION BY Narration, TotalAmount, VoucherType, VoucherDate 
                            ORDER BY Id ASC
                        ) AS RowNum
                        FROM ARC_JournalVouchers
                        WHERE Narration LIKE '%Invoice #%' OR Narration LIKE '%Booking #%' OR Narration LIKE '%Project #%'
                    )
                    DELETE FROM ARC_JournalEntries WHERE VoucherId IN (SELECT Id FROM DupJVs WHERE RowNum > 1);

                    WITH DupJVs AS (
                        SELECT Id, ROW_NUMBER() OVER (
                            PARTITION BY Narration, TotalAmount, VoucherType, VoucherDate 
                            ORDER BY Id ASC
                        ) AS RowNum
                        FROM ARC_JournalVouchers
                        WHERE Narration LIKE '%Invoice #%' OR Narration LIKE '%Booking #%' OR Narration LIKE '%Project #%'
                    )
                    DELETE FROM ARC_JournalVouchers WHERE Id IN (SELECT Id FROM DupJVs WHERE RowNum > 1);
                ");
            }
            catch { }

            // SeedUsers adds its two users only when the user table is empty.
            SeedUsers(db);
            // Groups are seeded before system accounts because EnsureAccountExists finds its group
            // by name and skips the account when no group matches.
            SeedAccountGroups(db);
            SeedSystemAccounts(db);
            SeedRooms(db);
            SeedPartyHalls(db);

            // Seed Developer User
            if (!db.Users.Any(u => u.Username == "developer"))
            {
                // SeedUsers returns as soon as any user exists, so a database that has users but
                // no "developer" gets that account here instead.
                db.Users.Add(new User
                {
                    Username = "developer",
                    PasswordHash = BCrypt.Net.BCrypt.HashPassword("DevPass@123"),
                    FullName = "System Developer",
                    Role = "Developer",
                    IsActive = true
                });
                // Saved right away, so this user is committed even if a later step throws.
                db.SaveChanges();
            }

            // Seed "Staff Salary Advance" under "Current Assets"
            var currentAssets = db.AccountGroups.FirstOrDefault(g => g.GroupName == "Current Assets");
            // Runs after SeedSystemAccounts, which already tries to add this account under "Loans
            // & Advances (Assets)". This branch adds it under "Current Assets" only when that
            // earlier attempt found no group.
            if (currentAssets != null)
            {
                if (!db.Accounts.Any(a => a.AccountName == "Staff Salary Advance"))
                {
                    db.Accounts.Add(new Account
                    {
                        AccountName = "Staff Salary Advance",
                        AccountCode = "ACC006",
                        GroupId = currentAssets.Id,
                        OpeningBalance = 0,
                        OpeningType = "Dr"
                    });
                    db.SaveChanges();
                }
            }

            // Seed "Salaries & Wages Expense" under "Indirect Expenses"
            var indirectExpenses = db.AccountGroups.FirstOrDefault(g => g.GroupName == "Indirect Expenses");
            // Same pattern: SeedSystemAccounts already places "Salaries & Wages Expense" under
            // Indirect Expenses, so this adds it only if that call did not.
            if (indirectExpenses != null)
            {
                if (!db.Accounts.Any(a => a.AccountName == "Salaries & Wages Expense"))
                {
                    db.Accounts.Add(new Account
                    {
                        AccountName = "Salaries & Wages Expense",
                        AccountCode = "ACC007",
                        GroupId = indirectExpenses.Id,
                        OpeningBalance = 0,
                        OpeningType = "Dr"
                    });
                    db.SaveChanges();
                }
            }

            // Seed sample expense and custom account heads
            var fixedAssetsGroup = db.AccountGroups.FirstOrDefault(g => g.GroupName == "Fixed Assets");

            // The four accounts in this and the next block are added without their own
            // SaveChanges; the call after the Fixed Assets block commits them together. "Laundry
            // Expense" and "Construction & Maintenance Expense" were also attempted by
            // SeedSystemAccounts, the latter under Direct Expenses, so these only fill gaps.
            if (indirectExpenses != null)
            {
                if (!db.Accounts.Any(a => a.AccountName == "Laundry Expense"))
                {
                    db.Accounts.Add(new Account
                    {
                        AccountName = "Laundry Expense",
                        AccountCode = "ACC008",
                        GroupId = indirectExpenses.Id,
                        OpeningBalance = 0,
                        OpeningType = "Dr"
                    });
                }

                if (!db.Accounts.Any(a => a.AccountName == "Construction & Maintenance Expense"))
                {
                    db.Accounts.Add(new Account
                    {
                        AccountName = "Construction & Maintenance Expense",
                        AccountCode = "ACC009",
                        GroupId = indirectExpenses.Id,
                        OpeningBalance = 0,
                        OpeningType = "Dr"
                    });
                }
            }

            // fixedAssetsGroup is null when no group is named exactly "Fixed Assets", and then
            // both fixed-asset accounts are skipped here.
            if (fixedAssetsGroup != null)
            {
                if (!db.Accounts.Any(a => a.AccountName == "Furniture & Equipment"))
                {
                    db.Accounts.Add(new Account
                    {
                        AccountName = "Furniture & Equipment",
                        AccountCode = "ACC010",
                        GroupId = fixedAssetsGroup.Id,
                        OpeningBalance = 0,
                        OpeningType = "Dr"
                    });
                }

                if (!db.Accounts.Any(a => a.AccountName == "Building & Property Assets"))
                {
                    db.Accounts.Add(new Account
                    {
                        AccountName = "Building & Property Assets",
                        AccountCode = "ACC011",
                        GroupId = fixedAssetsGroup.Id,
                        OpeningBalance = 0,
                        OpeningType = "Dr"
                    });
                }
            }

            // Commits whichever of the four accounts above were added; with nothing pending, it
            // writes nothing.
            db.SaveChanges();

            // Seed Cafe Revenue account
            var directIncomeGroup = db.AccountGroups.FirstOrDefault(g => g.GroupName == "Direct Income");
            // SeedSystemAccounts adds "Cafe Revenue" under Sales Accounts, so this Direct Income
            // placement happens only when that call added nothing.
            if (directIncomeGroup != null)
            {
                if (!db.Accounts.Any(a => a.AccountName == "Cafe Revenue"))
                {
                    db.Accounts.Add(new Account
                    {
                        AccountName = "Cafe Revenue",
                        AccountCode = "ACC013",
                        GroupId = directIncomeGroup.Id,
                        OpeningBalance = 0,
                        OpeningType = "Cr"
                    });
                }
            }

            db.SaveChanges();

            // Fix existing vendor accounts so they do not show up in Sales widget or Income
            var vendorAccounts = db.Accounts
                .Where(a => a.AccountName.StartsWith("Vendor -"))
                .ToList();

            // Locate group "Sundry Creditors", fallback to "Current Liabilities" if not found
            var sundryCreditorsGroup = db.AccountGroups.FirstOrDefault(g => g.GroupName == "Sundry Creditors");
            // "Sundry Creditors" is preferred, and "Current Liabilities" is used only when no
            // group has the first name.
            if (sundryCreditorsGroup == null)
            {
                sundryCreditorsGroup = db.AccountGroups.FirstOrDefault(g => g.GroupName == "Current Liabilities");
            }
            // targetGroupId is null when neither group exists.
            var targetGroupId = sundryCreditorsGroup?.Id;

            // Runs on every start and rewrites every account whose name starts with "Vendor -".
            // Each gets OpeningType "Cr", and its group changes only when a target group was
            // found; with neither group present, the group stays as it was.
            foreach (var vAcc in vendorAccounts)
            {
                vAcc.OpeningType = "Cr"; // Vendors are Creditors => Cr balance means Outstanding Payable
                if (targetGroupId.HasValue)
                {
                    vAcc.GroupId = targetGroupId.Value;
                }
            }

            db.SaveChanges();

            // Hash passwords that are still stored as plain text
            var allUsers = db.Users.ToList();
            // Every user is loaded, and any stored value not starting with "$2a$" is taken to be
            // the password in plain text. That text itself is passed to HashPassword and replaced
            // by the result, so a user whose stored value is the word they log in with ends up
            // with the hash of that word.
            foreach (var user in allUsers)
            {
                if (!user.PasswordHash.StartsWith("$2a$"))
                {
                    user.PasswordHash = BCrypt.Net.BCrypt.HashPassword(user.PasswordHash);
                }
            }
            // One SaveChanges commits all replaced hashes; users whose values were left alone are
            // unchanged and cause no update.
            db.SaveChanges();

            // Seed Cafe Products
            SeedCafeProducts(db);

            // Sync all existing payments and advances into the Ledger automatically
            SyncExistingPaymentsToLedger();

            // Mark database as fully ready for normal access!
            Helpers.DatabaseConnectionHelper.IsDatabaseReady = true;
        }

        /// <summary>
        /// Seeds only into an empty user table: if even one user exists, nothing is added, so the
        /// admin account is not re-created once removed while others remain. Both users are
        /// committed by one SaveChanges.
        /// </summary>
        private static void SeedUsers(AppDbContext db)
        {
            if (db.Users.Any()) return;
            db.Users.Add(new User
            {
                Username = "admin",
                PasswordHash = BCrypt.Net.BCrypt.HashPassword("Admin@123"),
                FullName = "Administrator",
                Role = "Admin",
                IsActive = true
            });
            db.Users.Add(new User
            {
                Username = "developer",
                PasswordHash = BCrypt.Net.BCrypt.HashPassword("DevPass@123"),
                FullName = "System Developer",
                Role = "Developer",
                IsActive = true
            });
            db.SaveChanges();
        }

        /// <summary>
        /// Top-level groups are created first because the sub-groups need their Ids as
        /// ParentGroupId. Nature is Dr for assets and expenses and Cr for liabilities, income and
        /// equity, and each sub-group takes its parent's nature.
        /// </summary>
        private static void SeedAccountGroups(AppDbContext db)
        {
            // 1. Core Categories (Top Level)
            EnsureGroupExists(db, "Assets", null, "Dr");
            EnsureGroupExists(db, "Liabilities", null, "Cr");
            EnsureGroupExists(db, "Income", null, "Cr");
            EnsureGroupExists(db, "Expenses", null, "Dr");
            EnsureGroupExists(db, "Capital / Equity Account", null, "Cr");

            // These queries find the parents only because EnsureGroupExists saves at once; a group
            // still waiting in the change tracker would not be returned by a database query. If a
            // parent is null, its whole set of sub-groups is skipped. "Capital / Equity Account"
            // gets no sub-groups and is not looked up here.
            var assetsGroup = db.AccountGroups.FirstOrDefault(g => g.GroupName == "Assets");
            var liabilitiesGroup = db.AccountGroups.FirstOrDefault(g => g.GroupName == "Liabilities");
            var incomeGroup = db.AccountGroups.FirstOrDefault(g => g.GroupName == "Income");
            var expensesGroup = db.AccountGroups.FirstOrDefault(g => g.GroupName == "Expenses");

            // 2. Sub-Groups under Assets
            if (assetsGroup != null)
            {
                EnsureGroupExists(db, "Current Assets", assetsGroup.Id, "Dr");
                EnsureGroupExists(db, "Fixed Assets", assetsGroup.Id, "Dr");
                EnsureGroupExists(db, "Cash & Bank", assetsGroup.Id, "Dr");
                EnsureGroupExists(db, "Loans & Advances (Assets)", assetsGroup.Id, "Dr");
                EnsureGroupExists(db, "Sundry Debtors", assetsGroup.Id, "Dr");
            }

            // 3. Sub-Groups under Liabilities
            if (liabilitiesGroup != null)
            {
                EnsureGroupExists(db, "Current Liabilities", liabilitiesGroup.Id, "Cr");
                EnsureGroupExists(db, "Sundry Creditors", liabilitiesGroup.Id, "Cr");
                EnsureGroupExists(db, "Duties & Taxes", liabilitiesGroup.Id, "Cr");
                EnsureGroupExists(db, "Loans & Borrowings", liabilitiesGroup.Id, "Cr");
            }

            // 4. Sub-Groups under Income
            if (incomeGroup != null)
            {
                EnsureGroupExists(db, "Direct Income", incomeGroup.Id, "Cr");
                EnsureGroupExists(db, "Indirect Income", incomeGroup.Id, "Cr");
                EnsureGroupExists(db, "Sales Accounts", incomeGroup.Id, "Cr");
            }

            // 5. Sub-Groups under Expenses
            if (expensesGroup != null)
            {
                EnsureGroupExists(db, "Direct Expenses", expensesGroup.Id, "Dr");
                EnsureGroupExists(db, "Indirect Expenses", expensesGroup.Id, "Dr");
                EnsureGroupExists(db, "Purchase Accounts", expensesGroup.Id, "Dr");
            }
        }

        /// <summary>
        /// Matches on name only, so an existing group with this name is left as it is even if its
        /// parent or nature differs. A new group is marked IsSystem and saved immediately so its Id
        /// is available to the next lookup.
        /// </summary>
        private static void EnsureGroupExists(AppDbContext db, string groupName, int? parentGroupId, string nature)
        {
            if (!db.AccountGroups.Any(g => g.GroupName == groupName))
            {
                db.AccountGroups.Add(new AccountGroup
                {
                    GroupName = groupName,
                    ParentGroupId = parentGroupId,
                    Nature = nature,
                    IsSystem = true
                });
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Each account is keyed by name, and EnsureAccountExists skips any account that already
        /// exists, whatever its code or group, so these calls only add what is missing. Codes
        /// ACC006 through ACC011 and ACC013 match the ones Initialize gives the same-named accounts
        /// it adds afterwards.
        /// </summary>
        private static void SeedSystemAccounts(AppDbContext db)
        {
            // 1. Assets
            EnsureAccountExists(db, "Cash", "ACC001", "Cash & Bank", "Dr");
            EnsureAccountExists(db, "Bank Account", "ACC002", "Cash & Bank", "Dr");
            EnsureAccountExists(db, "Petty Cash", "ACC014", "Cash & Bank", "Dr");
            
            // 2. Income
            EnsureAccountExists(db, "Room Booking Income", "ACC003", "Direct Income", "Cr");
            EnsureAccountExists(db, "Party Hall Income", "ACC004", "Direct Income", "Cr");
            EnsureAccountExists(db, "Cafe Revenue", "ACC013", "Sales Accounts", "Cr");
            EnsureAccountExists(db, "Contracting & Fabrication Sales", "ACC023", "Sales Accounts", "Cr");
            EnsureAccountExists(db, "General Goods Sales", "ACC024", "Sales Accounts", "Cr");
            EnsureAccountExists(db, "Service & Consultation Revenue", "ACC025", "Direct Income", "Cr");
            
            // 3. Receivables & Liabilities
            EnsureAccountExists(db, "Accounts Receivable", "ACC005", "Sundry Debtors", "Dr");
            EnsureAccountExists(db, "Accounts Payable", "ACC019", "Sundry Creditors", "Cr");
            EnsureAccountExists(db, "Advance From Customers", "ACC035", "Current Liabilities", "Cr");
            
            // 4. Loans & Advances (Assets)
            EnsureAccountExists(db, "Staff Salary Advance", "ACC006", "Loans & Advances (Assets)", "Dr");

            // 5. Capital
            EnsureAccountExists(db, "Capital Account / Owner Equity", "ACC018", "Capital / Equity Account", "Cr");
            
            // 6. Duties & Taxes
            EnsureAccountExists(db, "GST / VAT Input Tax Credit", "ACC021", "Duties & Taxes", "Dr");
            EnsureAccountExists(db, "GST / VAT Output Tax Payable", "ACC020", "Duties & Taxes", "Cr");
            
            // 7. Fixed Assets
            EnsureAccountExists(db, "Furniture & Equipment", "ACC010", "Fixed Assets", "Dr");
            EnsureAccountExists(db, "Building & Property Assets", "ACC011", "Fixed Assets", "Dr");
            EnsureAccountExists(db, "Plant & Machinery / Tools", "ACC015", "Fixed Assets", "Dr");
            EnsureAccountExists(db, "Raw Material Stock Inventory", "ACC017", "Current Assets", "Dr");
            
            // 8. Direct Expenses / Purchases
            EnsureAccountExists(db, "Raw Material & Goods Purchases", "ACC027", "Purchase Accounts", "Dr");
            EnsureAccountExists(db, "Contracting Labor & Subcontract Expense", "ACC028", "Direct Expenses", "Dr");
            EnsureAccountExists(db, "Freight & Transportation Expense", "ACC029", "Direct Expenses", "Dr");
            EnsureAccountExists(db, "Construction & Maintenance Expense", "ACC009", "Direct Expenses", "Dr");
            
            // 9. Indirect Expenses
            EnsureAccountExists(db, "Salaries & Wages Expense", "ACC007", "Indirect Expenses", "Dr");
            EnsureAccountExists(db, "Electricity & Utility Expense", "ACC030", "Indirect Expenses", "Dr");
            EnsureAccountExists(db, "Rent & Premises Expense", "ACC031", "Indirect Expenses", "Dr");
            EnsureAccountExists(db, "Office & Printing Expense", "ACC032", "Indirect Expenses", "Dr");
            EnsureAccountExists(db, "Internet & Phone Expense", "ACC033", "Indirect Expenses", "Dr");
            EnsureAccountExists(db, "Laundry Expense", "ACC008", "Indirect Expenses", "Dr");
            EnsureAccountExists(db, "Bank Charges & Interest Expense", "ACC034", "Indirect Expenses", "Dr");
        }

        /// <summary>
        /// If the exact group is missing, the first word of groupName is used as a fallback: for
        /// "Duties &amp; Taxes" that is "Duties", and the first group whose name contains "Duties"
        /// is taken. If neither lookup finds a group, the account is not created and nothing
        /// reports it. Each added account is saved at once.
        /// </summary>
        private static void EnsureAccountExists(AppDbContext db, string accountName, string accountCode, string groupName, string openingType)
        {
            if (!db.Accounts.Any(a => a.AccountName == accountName))
            {
                var group = db.AccountGroups.FirstOrDefault(g => g.GroupName == groupName);
                // Fallback search if group name slightly differs
                if (group == null)
                {
                    // Split(' ') keeps punctuation with the word, so "Cash & Bank" yields "Cash"
                    // and "Capital / Equity Account" yields "Capital".
                    var firstWord = groupName.Split(' ')[0];
                    group = db.AccountGroups.FirstOrDefault(g => g.GroupName.Contains(firstWord));
                }

                if (group != null)
                {
                    db.Accounts.Add(new Account
                    {
                        AccountName = accountName,
                        AccountCode = accountCode,
                        GroupId = group.Id,
                        OpeningBalance = 0,
                        OpeningType = openingType,
                        IsActive = true
                    });
                    db.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Adds the five sample rooms only when the Rooms table is empty; any existing room stops
        /// the whole seed.
        /// </summary>
        private static void SeedRooms(AppDbContext db)
        {
            if (db.Rooms.Any()) return;
            db.Rooms.AddRange(
                new Room { RoomNumber = "101", RoomType = "Standard", Floor = "1st", Capacity = 2, RatePerDay = 1500m, Status = "Available" },
                new Room { RoomNumber = "102", RoomType = "Standard", Floor = "1st", Capacity = 2, RatePerDay = 1500m, Status = "Available" },
                new Room { RoomNumber = "201", RoomType = "Deluxe", Floor = "2nd", Capacity = 3, RatePerDay = 2500m, Status = "Available" },
                new Room { RoomNumber = "202", RoomType = "Deluxe", Floor = "2nd", Capacity = 3, RatePerDay = 2500m, Status = "Available" },
                new Room { RoomNumber = "301", RoomType = "Suite", Floor = "3rd", Capacity = 4, RatePerDay = 5000m, Status = "Available" }
            );
            db.SaveChanges();
        }

        /// <summary>
        /// Same empty-table rule for the five party halls.
        /// </summary>
        private static void SeedPartyHalls(AppDbContext db)
        {
            if (db.PartyHalls.Any()) return;
            db.PartyHalls.AddRange(
                new PartyHall { Name = "Main Hall", Capacity = 200, BaseRate = 15000m, IsActive = true },
                new PartyHall { Name = "Garden Hall", Capacity = 150, BaseRate = 12000m, IsActive = true },
                new PartyHall { Name = "Banquet Hall", Capacity = 100, BaseRate = 8000m, IsActive = true },
                new PartyHall { Name = "Conference Room", Capacity = 50, BaseRate = 5000m, IsActive = true },
                new PartyHall { Name = "Photo Shoot Area", Capacity = 30, BaseRate = 3000m, IsActive = true }
            );
            db.SaveChanges();
        }

        /// <summary>
        /// Public and opens its own context, so it can be called apart from Initialize. Each
        /// advance or payment is posted through AccountingService only when no voucher already
        /// carries the narration built here, so repeated runs skip whatever was posted before, as
        /// long as the service writes the narration in exactly this form. The whole body sits in
        /// one try, so the first error ends the sync and leaves later items unposted until the next
        /// call.
        /// </summary>
        public static void SyncExistingPaymentsToLedger()
        {
            try
            {
                using var db = new AppDbContext();

                // 1. Sync Advance Payments
                var bookings = db.Bookings.Include(b => b.Guest).Where(b => b.AdvanceAmount > 0 && b.Status != "Cancelled").ToList();
                // Only bookings with an advance above zero and a status other than "Cancelled" are
                // considered.
                foreach (var b in bookings)
                {
                    // A booking with no guest is named "Guest"; booking number B-25 with no guest
                    // gives "Advance Received for Room Booking #B-25 — Guest".
                    string narration = $"Advance Received for Room Booking #{b.BookingNo} — {b.Guest?.Name ?? "Guest"}";
                    if (!db.JournalVouchers.Any(jv => jv.Narration == narration))
                    {
                        // The last argument true marks a room booking; the party hall loop below
                        // passes false.
                        Services.AccountingService.AutoPostAdvancePayment(b.BookingNo, b.Guest?.Name ?? "Guest", b.AdvanceAmount, b.AdvancePaymentMode, true);
                    }
                }

                // Same filter and check for party hall bookings, with "Party Hall" in the
                // narration so the two kinds never share a narration.
                var phBookings = db.PartyHallBookings.Include(ph => ph.Guest).Where(ph => ph.AdvanceAmount > 0 && ph.Status != "Cancelled").ToList();
                foreach (var ph in phBookings)
                {
                    string narration = $"Advance Received for Party Hall Booking #{ph.BookingNo} — {ph.Guest?.Name ?? "Guest"}";
                    if (!db.JournalVouchers.Any(jv => jv.Narration == narration))
                    {
                        Services.AccountingService.AutoPostAdvancePayment(ph.BookingNo, ph.Guest?.Name ?? "Guest", ph.AdvanceAmount, ph.AdvancePaymentMode, false);
                    }
                }

                // 2. Sync Invoice Payments
                var payments = db.Payments
                    .Include(p => p.Invoice).ThenInclude(i => i.Booking).ThenInclude(b => b.Guest)
                    .Include(p => p.Invoice).ThenInclude(i => i.PartyHallBooking).ThenInclude(ph => ph.Guest)
                    .ToList();

                // Payments come with their invoice and, through it, the room or party hall booking
                // and its guest, so the name is built without further queries. A payment with no
                // invoice is skipped.
                foreach (var pay in payments)
                {
                    if (pay.Invoice != null)
                    {
                        // A cafe invoice takes priority: IsCafe true gives "Cafe Customer" and
                        // "Cafe" whatever the bookings, while isRoom still comes from BookingId
                        // and is passed on. Otherwise an invoice with a BookingId is "Room" and
                        // one without is "Party Hall". For a non-cafe invoice INV-7 with no
                        // BookingId and no hall guest, the narration is "Payment Received — Party
                        // Hall Invoice #INV-7 — Guest".
                        bool isRoom = pay.Invoice.BookingId.HasValue;
                        string customerName = pay.Invoice.IsCafe ? "Cafe Customer" : (isRoom ? (pay.Invoice.Booking?.Guest?.Name ?? "Guest") : (pay.Invoice.PartyHallBooking?.Guest?.Name ?? "Guest"));
                        string invSource = pay.Invoice.IsCafe ? "Cafe" : (isRoom ? "Room" : "Party Hall");

                        string narration = $"Payment Received — {invSource} Invoice #{pay.Invoice.InvoiceNo} — {customerName}";
                        if (!db.JournalVouchers.Any(jv => jv.Narration == narration))
                        {
                            Services.AccountingService.AutoPostInvoicePayment(pay.Invoice.InvoiceNo, customerName, pay.Amount, pay.PaymentMode, isRoom, pay.AccountId, pay.Invoice.IsCafe);
                        }
                    }
                }
            }
            catch { /* Ignore any errors */ }
        }

        /// <summary>
        /// Builds four balanced Payment vouchers, each debiting an expense or asset account and
        /// crediting Cash or Bank Account by the same amount, dated one to five days before today.
        /// It does nothing if any voucher narration contains "Sample Expense" or "Asset Purchase",
        /// or if Cash or Bank Account is missing; a voucher whose target account is missing is
        /// skipped on its own.
        /// </summary>
        private static void SeedSampleExpenseData(AppDbContext db)
        {
            if (db.JournalVouchers.Any(v => v.Narration.Contains("Sample Expense") || v.Narration.Contains("Asset Purchase"))) return;

            var cashAcc = db.Accounts.FirstOrDefault(a => a.AccountName == "Cash");
            var bankAcc = db.Accounts.FirstOrDefault(a => a.AccountName == "Bank Account");
            var laundryAcc = db.Accounts.FirstOrDefault(a => a.AccountName == "Laundry Expense");
            var constAcc = db.Accounts.FirstOrDefault(a => a.AccountName == "Construction & Maintenance Expense");
            var furnAcc = db.Accounts.FirstOrDefault(a => a.AccountName == "Furniture & Equipment");
            var propAcc = db.Accounts.FirstOrDefault(a => a.AccountName == "Building & Property Assets");

            if (cashAcc == null || bankAcc == null) return;

            // A service instance is needed here only for GenerateVoucherNo.
            var accountingService = new Services.AccountingService();

            // 1. Laundry Payment
            if (laundryAcc != null)
            {
                // TotalAmount 2500, with Laundry Expense debited 2500 and Cash credited 2500, so
                // debits equal credits.
                var jv1 = new JournalVoucher
                {
                    VoucherNo = accountingService.GenerateVoucherNo("Payment"),
                    VoucherType = "Payment",
                    VoucherDate = DateTime.Today.AddDays(-5),
                    Narration = "Sample Expense: Paid weekly laundry bill for bedsheets & towels",
                    TotalAmount = 2500m,
                    IsPosted = true,
                    CreatedAt = DateTime.Now
                };
                jv1.Entries.Add(new JournalEntry
                {
                    AccountId = laundryAcc.Id,
                    DrAmount = 2500m,
                    CrAmount = 0m,
                    Narration = "Laundry charges"
                });
                jv1.Entries.Add(new JournalEntry
                {
                    AccountId = cashAcc.Id,
                    DrAmount = 0m,
                    CrAmount = 2500m,
                    Narration = "Paid by cash"
                });
                db.JournalVouchers.Add(jv1);
            }

            // 2. Construction and Repair (Payment)
            if (constAcc != null)
            {
                // 35000 to Construction & Maintenance Expense, paid from Bank Account, dated three
                // days back.
                var jv2 = new JournalVoucher
                {
                    VoucherNo = accountingService.GenerateVoucherNo("Payment"),
                    VoucherType = "Payment",
                    VoucherDate = DateTime.Today.AddDays(-3),
                    Narration = "Sample Expense: Painting and repair work for conference room & corridor",
                    TotalAmount = 35000m,
                    IsPosted = true,
                    CreatedAt = DateTime.Now
                };
                jv2.Entries.Add(new JournalEntry
                {
                    AccountId = constAcc.Id,
                    DrAmount = 35000m,
                    CrAmount = 0m,
                    Narration = "Repairs & Painting"
                });
                jv2.Entries.Add(new JournalEntry
                {
                    AccountId = bankAcc.Id,
                    DrAmount = 0m,
                    CrAmount = 35000m,
                    Narration = "Paid by bank transfer"
                });
                db.JournalVouchers.Add(jv2);
            }

            // 3. Furniture Purchase (Asset Addition)
            if (furnAcc != null)
            {
                // Lasting items go to the asset account Furniture & Equipment rather than an
                // expense: 120000 from the bank, dated two days back.
                var jv3 = new JournalVoucher
                {
                    VoucherNo = accountingService.GenerateVoucherNo("Payment"),
                    VoucherType = "Payment",
                    VoucherDate = DateTime.Today.AddDays(-2),
                    Narration = "Asset Purchase: Purchased 5 new Sofa sets and 10 executive chairs for reception & lobby",
                    TotalAmount = 120000m,
                    IsPosted = true,
                    CreatedAt = DateTime.Now
                };
                jv3.Entries.Add(new JournalEntry
                {
                    AccountId = furnAcc.Id,
                    DrAmount = 120000m,
                    CrAmount = 0m,
                    Narration = "Reception Sofas & Chairs"
                });
                jv3.Entries.Add(new JournalEntry
                {
                    AccountId = bankAcc.Id,
                    DrAmount = 0m,
                    CrAmount = 120000m,
                    Narration = "Paid by bank transfer"
                });
                db.JournalVouchers.Add(jv3);
            }

            // 4. Building Construction / Party Hall Expansion (Asset Addition)
            if (propAcc != null)
            {
                // 250000 to Building & Property Assets, dated yesterday, again from Bank Account.
                var jv4 = new JournalVoucher
                {
                    VoucherNo = accountingService.GenerateVoucherNo("Payment"),
                    VoucherType = "Payment",
                    VoucherDate = DateTime.Today.AddDays(-1),
                    Narration = "Asset Purchase: Construction payment to contractor for building new glass partition in party hall",
                    TotalAmount = 250000m,
                    IsPosted = true,
                    CreatedAt = DateTime.Now
                };
                jv4.Entries.Add(new JournalEntry
                {
                    AccountId = propAcc.Id,
                    DrAmount = 250000m,
                    CrAmount = 0m,
                    Narration = "Partition construction"
                });
                jv4.Entries.Add(new JournalEntry
                {
                    AccountId = bankAcc.Id,
                    DrAmount = 0m,
                    CrAmount = 250000m,
                    Narration = "Paid by bank transfer"
                });
                db.JournalVouchers.Add(jv4);
            }

            // Vouchers and their entries are written together here; before this call, none of them
            // is in the database.
            db.SaveChanges();
        }

        /// <summary>
        /// Adds ten products in three categories only when the product table is empty. TaxPercent,
        /// StockQuantity and ProductType are not set here, so they take whatever the CafeProduct
        /// class gives them by default.
        /// </summary>
        private static void SeedCafeProducts(AppDbContext db)
        {
            if (db.CafeProducts.Any()) return;
            db.CafeProducts.AddRange(
                // Beverages
                new CafeProduct { ProductName = "Espresso", Category = "Beverages", Price = 80m, IsAvailable = true },
                new CafeProduct { ProductName = "Cappuccino", Category = "Beverages", Price = 120m, IsAvailable = true },
                new CafeProduct { ProductName = "Cafe Latte", Category = "Beverages", Price = 130m, IsAvailable = true },
                new CafeProduct { ProductName = "Iced Americano", Category = "Beverages", Price = 100m, IsAvailable = true },
                new CafeProduct { ProductName = "Hot Chocolate", Category = "Beverages", Price = 140m, IsAvailable = true },
                
                // Snacks
                new CafeProduct { ProductName = "Club Sandwich", Category = "Snacks", Price = 150m, IsAvailable = true },
                new CafeProduct { ProductName = "Veg Burger", Category = "Snacks", Price = 120m, IsAvailable = true },
                new CafeProduct { ProductName = "French Fries", Category = "Snacks", Price = 90m, IsAvailable = true },
                
                // Desserts
                new CafeProduct { ProductName = "Choco Lava Cake", Category = "Desserts", Price = 110m, IsAvailable = true },
                new CafeProduct { ProductName = "Chocolate Brownie", Category = "Desserts", Price = 130m, IsAvailable = true }
            );
            db.SaveChanges();
        }
    }
}
