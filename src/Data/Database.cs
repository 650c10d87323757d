/*
 * Keeps the application's local SQLite database: it creates the tables for areas, plots, users,
 * discounts, clients, contracts and payments, serves reads, writes and totals over them, and
 * merges rows pulled from the server. Each database method opens its own connection from the
 * shared connection string, so no state lives between calls, and Initialize must run before any
 * table is used. Most local writes stamp a ...LastModified column with NowIsoUtc. Each
 * Upsert...FromServer method compares that text ordinally with the incoming stamp and keeps the
 * newer row. The GetAll...ForSync methods read rows back out in the string-based exchange shapes.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using System.IO;
using static IxlaVel.Desktop.Data.Sync.ClientsSync;
using static IxlaVel.Desktop.Data.Sync.DiscountsSync;

namespace IxlaVel.Desktop.Data
{
    /// <summary>
    /// All members are static, and the class holds no state beyond the two read-only path fields.
    /// </summary>
    public static class Database
    {
        // Always point to the same folder as the .exe (bin\Debug\net8.0-windows\)
        private static readonly string DbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ixlavel.db");
        /// <summary>
        /// Foreign Keys=False leaves foreign-key enforcement off, so the REFERENCES clauses
        /// declared in Initialize are not checked. Inserts, updates and deletes go through even
        /// when the referenced Areas, Clients, Plots or ClientContracts row is absent.
        /// </summary>
        private static readonly string ConnectionString = $"Data Source={DbPath};Version=3;Foreign Keys=False;";

        // PORTAL ADDRESS: the IXLAVEL_API_URL setting, read each time so it can be changed at run time
        public static string PortalBaseUrl
        {
            get
            {
                var url = Environment.GetEnvironmentVariable("IXLAVEL_API_URL");
                // Blank or unset falls back to the built-in default. TrimEnd removes every
                // trailing slash, one or several, so callers can append a path that starts with
                // '/' without getting a double slash.
                return (string.IsNullOrWhiteSpace(url) ? "https://portal.example" : url).TrimEnd('/');
            }
        }

        // HELPER TO GENERATE UTC TIMESTAMP
        private static string NowIsoUtc()
        {
            // Produces fixed-width, second-precision UTC text in which T and Z are copied
            // literally. Because every stamp written through this helper has the same layout, an
            // ordinal string comparison orders them the same way as the instants they name, and
            // the last-writer-wins checks below depend on that. InvariantCulture keeps the ':'
            // separators and the digits the same on every machine.
            return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }

        // ALLOW WEB ACCESS SET
        public static void SetUserAllowWebAccess(int userId, bool allow)
        {
            // Sets one user's web-access flag, stored as 1 or 0, and refreshes UsersLastModified
            // so this local change outranks an older server copy in UpsertUsersFromServer. An Id
            // that matches no row updates nothing and raises no error.
            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            const string sql = @"
        UPDATE Users
        SET
            AllowWebAccess   = @Allow,
            UsersLastModified = @LastModified
        WHERE Id = @Id;
    ";

            using var cmd = new SQLiteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@Allow", allow ? 1 : 0);
            cmd.Parameters.AddWithValue("@LastModified", NowIsoUtc());
            cmd.Parameters.AddWithValue("@Id", userId);
            cmd.ExecuteNonQuery();
        }

        // INIT DATABASE
        public static void Initialize()
        {
            // Creating an empty file first does no harm, because SQLite treats a zero-length file
            // as a new, empty database.
            if (!File.Exists(DbPath))
            {
                using var fs = File.Create(DbPath);
            }

            // Each CREATE TABLE IF NOT EXISTS leaves an existing table exactly as it is, so
            // calling Initialize on every start is harmless. A column added to one of these
            // statements never reaches a table that already exists in an older file, because
            // nothing here alters existing tables.
            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            // AREAS
            var createAreas = @"
                CREATE TABLE IF NOT EXISTS Areas (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Name TEXT NOT NULL,
                    Description TEXT,
                    BasePricePerPlot REAL,
                    AreasLastModified TEXT
                );
            ";
            // BasePricePerPlot is a nullable REAL. AreasLastModified is the text stamp that
            // UpsertAreasFromServer compares.
            using (var cmd = new SQLiteCommand(createAreas, conn))
                cmd.ExecuteNonQuery();

            // PLOTS
            var createPlots = @"
    CREATE TABLE IF NOT EXISTS Plots (
        Id        INTEGER PRIMARY KEY AUTOINCREMENT,
        AreaId    INTEGER NOT NULL,
        Code      TEXT NOT NULL,
        FullPrice REAL NOT NULL,
        Status    TEXT NOT NULL DEFAULT 'Available',
        BuyerName TEXT,
        Notes     TEXT,
        ClientId  INTEGER,
        PlotsLastModified TEXT,
        FOREIGN KEY (AreaId)   REFERENCES Areas(Id),
        FOREIGN KEY (ClientId) REFERENCES Clients(Id)
    );
";
            // Status is declared TEXT with the default 'Available', yet UpsertPlotsFromServer
            // binds integers while InsertPlot and UpdatePlot bind enum names. Under TEXT affinity
            // SQLite stores a bound integer as text such as '1', so the plot readers below accept
            // both digits and names.
            using (var cmd = new SQLiteCommand(createPlots, conn))
                cmd.ExecuteNonQuery();

            // USERS
            var createUsers = @"
    CREATE TABLE IF NOT EXISTS Users (
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        FullName TEXT NOT NULL,
        Username TEXT NOT NULL UNIQUE,
        Email TEXT NOT NULL,
        Role TEXT NOT NULL,
        AllowWebAccess INTEGER NOT NULL DEFAULT 0,
        PasswordHash TEXT NOT NULL,
        UsersLastModified TEXT
    );
";
            // Username is UNIQUE, and UpsertUsersFromServer relies on that when it falls back to
            // matching by name. AllowWebAccess is an integer flag that defaults to 0.
            using (var cmd = new SQLiteCommand(createUsers, conn))
                cmd.ExecuteNonQuery();


            // DISCOUNTS
            var createDiscounts = @"
                CREATE TABLE IF NOT EXISTS Discounts (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Name TEXT NOT NULL,
                    Code TEXT NOT NULL UNIQUE,
                    Type TEXT NOT NULL,
                    PercentageValue REAL NULL,
                    AmountValue REAL NULL,
                    StartDate DATETIME NULL,
                    EndDate DATETIME NULL,
                    MaxUses INT NULL,
                    TimesUsed INT NOT NULL DEFAULT 0,
                    IsActive INTEGER NOT NULL DEFAULT 1,
                    CreatedByUserId INT NULL,
                    CreatedAt DATETIME NOT NULL DEFAULT (CURRENT_TIMESTAMP),
                    DiscountsLastModified TEXT
                );
            ";
            // Code is UNIQUE, so inserting a second discount with an existing code throws.
            // TimesUsed starts at 0 and IsActive at 1 unless values are given.
            using (var cmd = new SQLiteCommand(createDiscounts, conn))
                cmd.ExecuteNonQuery();


            // CLIENTS
            var createClients = @"
                CREATE TABLE IF NOT EXISTS Clients (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    FullName TEXT NOT NULL,
                    Gender TEXT,
                    DateOfBirth TEXT,
                    MaritalStatus TEXT,
                    Nationality TEXT,
                    StateOfOrigin TEXT,
                    Lga TEXT,
                    Address TEXT,
                    Phone TEXT,
                    AltPhone TEXT,
                    Email TEXT,
                    NokName TEXT,
                    NokRelationship TEXT,
                    NokPhone TEXT,
                    NokAddress TEXT,
                    CreatedAt TEXT NOT NULL DEFAULT (CURRENT_TIMESTAMP),
                    ClientId TEXT,
                    Surname TEXT,
                    FirstName TEXT,
                    OtherName TEXT,
                    ClientsLastModified TEXT
                );
            ";
            // Id is the numeric key that the other tables reference. The text column ClientId
            // holds a separate client code, set by InsertClient, UpdateClientCode or a server
            // pull. CreatedAt defaults to SQLite's CURRENT_TIMESTAMP, which is UTC text of the
            // form YYYY-MM-DD HH:MM:SS.
            using (var cmd = new SQLiteCommand(createClients, conn))
                cmd.ExecuteNonQuery();

            // CLIENT CONTRACTS
            var createClientContracts = @"
                CREATE TABLE IF NOT EXISTS ClientContracts (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ClientId INTEGER NOT NULL,
                    PlotId INTEGER NOT NULL,
                    OriginalPrice REAL NOT NULL,
                    DiscountCode TEXT,
                    DiscountType TEXT,
                    DiscountValue REAL,
                    DiscountAmount REAL,
                    FinalPrice REAL NOT NULL,
                    PlanType TEXT NOT NULL,
                    PlanMonths INTEGER,
                    MonthlyAmount REAL,
                    Status TEXT NOT NULL DEFAULT 'Active',
                    CreatedAt TEXT NOT NULL DEFAULT (CURRENT_TIMESTAMP),
                    ContractId TEXT,
                    ClientContractsLastModified TEXT,
                    FOREIGN KEY (ClientId) REFERENCES Clients(Id),
                    FOREIGN KEY (PlotId) REFERENCES Plots(Id)
                );
            ";
            // PlanMonths and MonthlyAmount are nullable and stay empty for contracts without
            // instalments. ContractId is a text code, separate from the numeric Id. Status
            // defaults to 'Active', the exact text that GetLatestActiveContractIdForClient
            // matches.
            using (var cmd = new SQLiteCommand(createClientContracts, conn))
                cmd.ExecuteNonQuery();

            // CLIENT PAYMENTS
            var createClientPayments = @"
                CREATE TABLE IF NOT EXISTS ClientPayments (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ContractId INTEGER NOT NULL,
                    PaymentDate TEXT NOT NULL,
                    Amount REAL NOT NULL,
                    Method TEXT,
                    Reference TEXT,
                    Notes TEXT,
                    CreatedAt TEXT NOT NULL DEFAULT (CURRENT_TIMESTAMP),
                    InvoiceNumber TEXT,
                    Uuid TEXT,
                    IsDeleted INTEGER NOT NULL DEFAULT 0,
                    LastModified TEXT,
                    FOREIGN KEY (ContractId) REFERENCES ClientContracts(Id)
                );
            ";
            // Payments are soft-deleted through IsDeleted. The sums and payment lists below filter
            // on IsDeleted = 0, while GetAllPaymentsForSync and GetPaymentReceiptInfo read rows
            // whatever the flag holds. The stamp column here is plain LastModified, unlike the
            // table-prefixed names in the other tables.
            using (var cmd = new SQLiteCommand(createClientPayments, conn))
                cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Merges server clients into the local table by numeric Id, one row at a time on one
        /// connection and without a transaction, so rows written before a failure stay written. For
        /// each client it reads the local stamp and skips the row when that stamp is not older.
        /// Otherwise it inserts the row or overwrites every column with the server values.
        /// </summary>
        public static void UpsertClientsFromServer(List<ClientSyncDto> clients)
        {
            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            // Both commands are prepared once and reused for every client; only their parameters
            // change inside the loop.
            using var selectCmd = new SQLiteCommand(@"
        SELECT ClientsLastModified
        FROM Clients
        WHERE Id = @Id;
    ", conn);

            // ON CONFLICT(Id) turns the insert into an update when the Id already exists.
            // CreatedAt is the one column that is not simply overwritten: a NULL @CreatedAt falls
            // back to CURRENT_TIMESTAMP on insert and to the row's existing value on update.
            using var cmd = new SQLiteCommand(@"
        INSERT INTO Clients
        (Id, ClientId, Surname, FirstName, OtherName,
         FullName, Gender, DateOfBirth, MaritalStatus,
         Nationality, StateOfOrigin, Lga,
         Address, Phone, AltPhone, Email,
         NokName, NokRelationship, NokPhone, NokAddress,
         CreatedAt, ClientsLastModified)
        VALUES
        (@Id, @ClientId, @Surname, @FirstName, @OtherName,
         @FullName, @Gender, @DateOfBirth, @MaritalStatus,
         @Nationality, @StateOfOrigin, @Lga,
         @Address, @Phone, @AltPhone, @Email,
         @NokName, @NokRelationship, @NokPhone, @NokAddress,
         COALESCE(@CreatedAt, CURRENT_TIMESTAMP), @LastModified)
        ON CONFLICT(Id) DO UPDATE SET
            ClientId            = excluded.ClientId,
            Surname             = excluded.Surname,
            FirstName           = excluded.FirstName,
            OtherName           = excluded.OtherName,
            FullName            = excluded.FullName,
            Gender              = excluded.Gender,
            DateOfBirth         = excluded.DateOfBirth,
            MaritalStatus       = excluded.MaritalStatus,
            Nationality         = excluded.Nationality,
            StateOfOrigin       = excluded.StateOfOrigin,
            Lga                 = excluded.Lga,
            Address             = excluded.Address,
            Phone               = excluded.Phone,
            AltPhone            = excluded.AltPhone,
            Email               = excluded.Email,
            NokName             = excluded.NokName,
            NokRelationship     = excluded.NokRelationship,
            NokPhone            = excluded.NokPhone,
            NokAddress          = excluded.NokAddress,
            CreatedAt           = COALESCE(@CreatedAt, CreatedAt),
            ClientsLastModified = excluded.ClientsLastModified;
    ", conn);

            foreach (var c in clients)
            {
                // Normalise incoming timestamp
                string incomingModified = c.LastModified;
                // The incoming stamp comes from LastModified, then CreatedAt, then the current UTC
                // time. A client with neither stamp therefore gets 'now', which normally beats any
                // earlier local stamp, so the server copy overwrites the local one.
                if (string.IsNullOrWhiteSpace(incomingModified))
                {
                    incomingModified = string.IsNullOrWhiteSpace(c.CreatedAt)
                                        ? NowIsoUtc()
                                        : c.CreatedAt;
                }

                string? localModified = null;
                selectCmd.Parameters.Clear();
                selectCmd.Parameters.AddWithValue("@Id", c.Id);

                // ExecuteScalar yields null when no row has this Id, and DBNull when the row
                // exists with a NULL stamp. Both cases leave localModified null, and a null or
                // blank local stamp never blocks the write.
                var existing = selectCmd.ExecuteScalar();
                if (existing != null && existing != DBNull.Value)
                    localModified = Convert.ToString(existing);

                // LWW: skip if local is newer or equal
                if (!string.IsNullOrWhiteSpace(localModified) &&
                    string.Compare(localModified, incomingModified, StringComparison.Ordinal) >= 0)
                {
                    // For example, a local '...T10:00:00Z' against an incoming '...T09:30:00Z'
                    // compares greater at the hour digits, so the server row is skipped. Equal
                    // stamps are skipped too, so pulling the same data twice rewrites nothing.
                    continue;
                }

                // Parameters are cleared and added again for each client because the same command
                // object is reused across the loop.
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@Id", c.Id);

                // Blank or whitespace-only optional fields are stored as NULL, not as empty
                // strings.
                cmd.Parameters.AddWithValue("@ClientId",
                    string.IsNullOrWhiteSpace(c.ClientId) ? (object)DBNull.Value : c.ClientId);

                cmd.Parameters.AddWithValue("@Surname",
                    string.IsNullOrWhiteSpace(c.Surname) ? (object)DBNull.Value : c.Surname);

                cmd.Parameters.AddWithValue("@FirstName",
                    string.IsNullOrWhiteSpace(c.FirstName) ? (object)DBNull.Value : c.FirstName);

                cmd.Parameters.AddWithValue("@OtherName",
                    string.IsNullOrWhiteSpace(c.OtherName) ? (object)DBNull.Value : c.OtherName);

                // FullName is the one text field mapped to an empty string instead of NULL,
                // because the column is NOT NULL.
                cmd.Parameters.AddWithValue("@FullName",
                    c.FullName ?? string.Empty);

                cmd.Parameters.AddWithValue("@Gender",
                    string.IsNullOrWhiteSpace(c.Gender) ? (object)DBNull.Value : c.Gender);

                cmd.Parameters.AddWithValue("@DateOfBirth",
                    string.IsNullOrWhiteSpace(c.DateOfBirth) ? (object)DBNull.Value : c.DateOfBirth);

                cmd.Parameters.AddWithValue("@MaritalStatus",
                    string.IsNullOrWhiteSpace(c.MaritalStatus) ? (object)DBNull.Value : c.MaritalStatus);

                cmd.Parameters.AddWithValue("@Nationality",
                    string.IsNullOrWhiteSpace(c.Nationality) ? (object)DBNull.Value : c.Nationality);

                cmd.Parameters.AddWithValue("@StateOfOrigin",
                    string.IsNullOrWhiteSpace(c.StateOfOrigin) ? (object)DBNull.Value : c.StateOfOrigin);

                cmd.Parameters.AddWithValue("@Lga",
                    string.IsNullOrWhiteSpace(c.Lga) ? (object)DBNull.Value : c.Lga);

                cmd.Parameters.AddWithValue("@Address",
                    string.IsNullOrWhiteSpace(c.Address) ? (object)DBNull.Value : c.Address);

                cmd.Parameters.AddWithValue("@Phone",
                    string.IsNullOrWhiteSpace(c.Phone) ? (object)DBNull.Value : c.Phone);

                cmd.Parameters.AddWithValue("@AltPhone",
                    string.IsNullOrWhiteSpace(c.AltPhone) ? (object)DBNull.Value : c.AltPhone);

                cmd.Parameters.AddWithValue("@Email",
                    string.IsNullOrWhiteSpace(c.Email) ? (object)DBNull.Value : c.Email);

                cmd.Parameters.AddWithValue("@NokName",
                    string.IsNullOrWhiteSpace(c.NokName) ? (object)DBNull.Value : c.NokName);

                cmd.Parameters.AddWithValue("@NokRelationship",
                    string.IsNullOrWhiteSpace(c.NokRelationship) ? (object)DBNull.Value : c.NokRelationship);

                cmd.Parameters.AddWithValue("@NokPhone",
                    string.IsNullOrWhiteSpace(c.NokPhone) ? (object)DBNull.Value : c.NokPhone);

                cmd.Parameters.AddWithValue("@NokAddress",
                    string.IsNullOrWhiteSpace(c.NokAddress) ? (object)DBNull.Value : c.NokAddress);

                // Blank CreatedAt goes in as NULL so the COALESCE in the SQL can pick
                // CURRENT_TIMESTAMP for a new row or keep the stored value for an existing one.
                cmd.Parameters.AddWithValue("@CreatedAt",
                    string.IsNullOrWhiteSpace(c.CreatedAt) ? (object)DBNull.Value : c.CreatedAt);

                // The stored stamp is the normalised incoming one: either what the server sent or
                // the fallback chosen above. The next pull therefore compares against exactly that
                // text.
                cmd.Parameters.AddWithValue("@LastModified", incomingModified);

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Uses the same last-writer-wins merge as for clients, but for areas and inside one
        /// transaction. A null or empty list returns before the database is opened. If any
        /// statement throws before Commit, disposing the transaction rolls back every area written
        /// in this call.
        /// </summary>
        public static void UpsertAreasFromServer(List<AreaDto> areas)
        {
            if (areas == null || areas.Count == 0) return;

            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            // busy_timeout makes SQLite wait up to 5000 ms for a lock held by another connection,
            // instead of failing at once with a busy error. It applies to this connection only.
            using var busyCmd = new SQLiteCommand("PRAGMA busy_timeout = 5000;", conn);
            busyCmd.ExecuteNonQuery();

            // Both commands below are created with tx, so their writes become visible only when
            // the whole list has been processed and committed.
            using var tx = conn.BeginTransaction();

            using var selectCmd = new SQLiteCommand(@"
        SELECT AreasLastModified
        FROM Areas
        WHERE Id = @Id;
    ", conn, tx);

            using var cmd = new SQLiteCommand(@"
        INSERT INTO Areas (Id, Name, Description, BasePricePerPlot, AreasLastModified)
        VALUES (@Id, @Name, @Description, @BasePrice, @LastModified)
        ON CONFLICT(Id) DO UPDATE SET
            Name              = excluded.Name,
            Description       = excluded.Description,
            BasePricePerPlot  = excluded.BasePricePerPlot,
            AreasLastModified = excluded.AreasLastModified;
    ", conn, tx);

            foreach (var a in areas)
            {
                // Normalise incoming timestamp
	            string incomingModified = a.LastModified;
	            // Unlike clients, areas have no CreatedAt fallback: a blank stamp becomes the
	            // current UTC time.
	            if (string.IsNullOrWhiteSpace(incomingModified))
		            incomingModified = NowIsoUtc();

                // Check existing local record
                string? localModified = null;
                selectCmd.Parameters.Clear();
                selectCmd.Parameters.AddWithValue("@Id", a.Id);
	            var obj = selectCmd.ExecuteScalar();
	            if (obj != null && obj != DBNull.Value)
		            localModified = Convert.ToString(obj);

	            // LWW: skip if local is newer or equal
	            if (!string.IsNullOrWhiteSpace(localModified) &&
		            string.Compare(localModified, incomingModified, StringComparison.Ordinal) >= 0)
	            {
		            continue;
	            }

                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@Id", a.Id);
                // The Name column is NOT NULL, so a null name fails the insert and, through the
                // transaction, the whole call.
                cmd.Parameters.AddWithValue("@Name", a.Name);
                // A missing description is stored as an empty string, not NULL, the same choice
                // InsertArea makes.
                cmd.Parameters.AddWithValue("@Description", a.Description ?? string.Empty);
                // BasePricePerPlot stays NULL when the server sends none, so 'no base price'
                // remains distinct from a price of zero.
                cmd.Parameters.AddWithValue("@BasePrice", (object?)a.BasePricePerPlot ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@LastModified", incomingModified);

                cmd.ExecuteNonQuery();
            }

            // Without this call, disposing tx at the end of the method would discard every write
            // made in the loop.
            tx.Commit();
        }
        
        /// <summary>
        /// Holds a plot row in the exchange shape read by UpsertPlotsFromServer. Price and status
        /// arrive as strings and are converted there. ClientId is nullable for plots with no
        /// client.
        /// </summary>
        public class PlotSyncDto
        {
	        public int Id { get; set; }
	        public int AreaId { get; set; }
	        public string Code { get; set; } = "";
	        /// <summary>
	        /// Decimal text, parsed with the invariant culture; missing or unparsable text is
	        /// stored as 0.
	        /// </summary>
	        public string? FullPrice { get; set; }
	        /// <summary>
	        /// Either digits or a PlotStatus name; the conversion happens in UpsertPlotsFromServer.
	        /// </summary>
	        public string? Status { get; set; }
	        public string? BuyerName { get; set; }
	        public string? Notes { get; set; }
	        public int? ClientId { get; set; }
	        /// <summary>
	        /// Compared ordinally with PlotsLastModified; when blank, the current UTC time is used
	        /// instead.
	        /// </summary>
	        public string? LastModified { get; set; }
        }

        /// <summary>
        /// Merges plots by Id with the same per-row last-writer-wins check and no transaction. On
        /// the way in, price and status are normalised into the forms this method stores.
        /// </summary>
        public static void UpsertPlotsFromServer(List<PlotSyncDto> plots)
        {
            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            using var selectCmd = new SQLiteCommand(@"
        SELECT PlotsLastModified
        FROM Plots
        WHERE Id = @Id;
    ", conn);

            using var cmd = new SQLiteCommand(@"
        INSERT INTO Plots
        (Id, AreaId, Code, FullPrice, Status, BuyerName, Notes, ClientId, PlotsLastModified)
        VALUES
        (@Id, @AreaId, @Code, @FullPrice, @Status, @BuyerName, @Notes, @ClientId, @LastModified)
        ON CONFLICT(Id) DO UPDATE SET
            AreaId            = excluded.AreaId,
            Code              = excluded.Code,
            FullPrice         = excluded.FullPrice,
            Status            = excluded.Status,
            BuyerName         = excluded.BuyerName,
            Notes             = excluded.Notes,
            ClientId          = excluded.ClientId,
            PlotsLastModified = excluded.PlotsLastModified;
    ", conn);

            foreach (var p in plots)
            {
	            // Normalise incoming timestamp
	            string incomingModified = p.LastModified;
	            if (string.IsNullOrWhiteSpace(incomingModified))
		            incomingModified = NowIsoUtc();

                // Check existing local record
                string? localModified = null;
                selectCmd.Parameters.Clear();
                selectCmd.Parameters.AddWithValue("@Id", p.Id);
	            var obj = selectCmd.ExecuteScalar();
	            if (obj != null && obj != DBNull.Value)
		            localModified = Convert.ToString(obj);

	            // LWW: skip if local is newer or equal
	            if (!string.IsNullOrWhiteSpace(localModified) &&
		            string.Compare(localModified, incomingModified, StringComparison.Ordinal) >= 0)
	            {
		            continue;
	            }

                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@Id", p.Id);
                cmd.Parameters.AddWithValue("@AreaId", p.AreaId);
                cmd.Parameters.AddWithValue("@Code", p.Code);

                // decimal.TryParse sets full to 0 when it fails, so 'abc' stores 0 while
                // '150000.50' stores 150000.50. NumberStyles.Any also accepts thousands
                // separators, so '1,500,000' stores 1500000.
                decimal full = 0;
                if (!string.IsNullOrWhiteSpace(p.FullPrice))
                    decimal.TryParse(p.FullPrice, NumberStyles.Any, CultureInfo.InvariantCulture, out full);
                cmd.Parameters.AddWithValue("@FullPrice", full);

                // A blank status stays 0 (Available). Digits are used as they are, so '1' gives 1
                // and even '7' gives 7. 'Sold' and 'Pending' in any case give 1 and 2, and any
                // other word gives 0. Readers that meet a number outside the enum fall back to
                // Available.
                int statusInt = 0;
                if (!string.IsNullOrWhiteSpace(p.Status))
                {
                    if (int.TryParse(p.Status, out var num))
                    {
                        statusInt = num;
                    }
                    else
                    {
                        var s = p.Status.Trim();
                        if (s.Equals("Sold", StringComparison.OrdinalIgnoreCase))
                            statusInt = (int)PlotStatus.Sold;
                        else if (s.Equals("Pending", StringComparison.OrdinalIgnoreCase))
                            statusInt = (int)PlotStatus.Pending;
                        else
                            statusInt = (int)PlotStatus.Available;
                    }
                }

                cmd.Parameters.AddWithValue("@Status", statusInt);
                // BuyerName and Notes become empty strings rather than NULL, matching InsertPlot
                // and UpdatePlot.
                cmd.Parameters.AddWithValue("@BuyerName", p.BuyerName ?? string.Empty);
                cmd.Parameters.AddWithValue("@Notes", p.Notes ?? string.Empty);
                // A plot with no client stores NULL in ClientId, not 0.
                cmd.Parameters.AddWithValue("@ClientId",
                    p.ClientId.HasValue ? (object)p.ClientId.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@LastModified", incomingModified);

                cmd.ExecuteNonQuery();
            }
        }
        
        /// <summary>
        /// Holds a contract row in the exchange shape used both by UpsertContractsFromServer and
        /// GetAllContractsForSync. The money fields are strings, so they travel as decimal text and
        /// are parsed with ParseDecimal on the way in.
        /// </summary>
        public class ContractSyncDto
        {
	        public int Id { get; set; }
	        public int ClientId { get; set; }
	        public int PlotId { get; set; }
	        public string? OriginalPrice { get; set; }
	        public string? DiscountCode { get; set; }
	        public string? DiscountType { get; set; }
	        public string? DiscountValue { get; set; }
	        public string? DiscountAmount { get; set; }
	        public string? FinalPrice { get; set; }
	        /// <summary>
	        /// PlanType and Status default to empty strings, and the upsert's ?? fallbacks apply
	        /// only when they are null.
	        /// </summary>
	        public string PlanType { get; set; } = "";
	        public int? PlanMonths { get; set; }
	        public string? MonthlyAmount { get; set; }
	        public string Status { get; set; } = "";
	        public string? CreatedAt { get; set; }
	        public string? ContractId { get; set; }
	        public string? LastModified { get; set; }
        }

        /// <summary>
        /// Merges contracts by Id with the per-row last-writer-wins check and no transaction.
        /// Prices are parsed from text, and CreatedAt keeps the stored value when the server omits
        /// it.
        /// </summary>
        public static void UpsertContractsFromServer(List<ContractSyncDto> contracts)
        {
            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            using var selectCmd = new SQLiteCommand(@"
        SELECT ClientContractsLastModified
        FROM ClientContracts
        WHERE Id = @Id;
    ", conn);

            using var cmd = new SQLiteCommand(@"
        INSERT INTO ClientContracts
        (Id, ClientId, PlotId,
         OriginalPrice, DiscountCode, DiscountType, DiscountValue,
         DiscountAmount, FinalPrice, PlanType, PlanMonths,
         MonthlyAmount, Status, CreatedAt, ContractId,
         ClientContractsLastModified)
        VALUES
        (@Id, @ClientId, @PlotId,
         @OriginalPrice, @DiscountCode, @DiscountType, @DiscountValue,
         @DiscountAmount, @FinalPrice, @PlanType, @PlanMonths,
         @MonthlyAmount, @Status, COALESCE(@CreatedAt, CURRENT_TIMESTAMP), @ContractId,
         @LastModified)
        ON CONFLICT(Id) DO UPDATE SET
            ClientId                  = excluded.ClientId,
            PlotId                    = excluded.PlotId,
            OriginalPrice             = excluded.OriginalPrice,
            DiscountCode              = excluded.DiscountCode,
            DiscountType              = excluded.DiscountType,
            DiscountValue             = excluded.DiscountValue,
            DiscountAmount            = excluded.DiscountAmount,
            FinalPrice                = excluded.FinalPrice,
            PlanType                  = excluded.PlanType,
            PlanMonths                = excluded.PlanMonths,
            MonthlyAmount             = excluded.MonthlyAmount,
            Status                    = excluded.Status,
            CreatedAt                 = COALESCE(@CreatedAt, CreatedAt),
            ContractId                = excluded.ContractId,
            ClientContractsLastModified = excluded.ClientContractsLastModified;
    ", conn);

            foreach (var c in contracts)
            {
	            // Normalise incoming timestamp
	            string incomingModified = c.LastModified;
	            if (string.IsNullOrWhiteSpace(incomingModified))
		            incomingModified = NowIsoUtc();

                // Check existing local record
                string? localModified = null;
                selectCmd.Parameters.Clear();
                selectCmd.Parameters.AddWithValue("@Id", c.Id);
	            var obj = selectCmd.ExecuteScalar();
	            if (obj != null && obj != DBNull.Value)
		            localModified = Convert.ToString(obj);

	            // LWW: skip if local is newer or equal
	            if (!string.IsNullOrWhiteSpace(localModified) &&
		            string.Compare(localModified, incomingModified, StringComparison.Ordinal) >= 0)
	            {
		            continue;
	            }

                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@Id", c.Id);
                cmd.Parameters.AddWithValue("@ClientId", c.ClientId);
                cmd.Parameters.AddWithValue("@PlotId", c.PlotId);

                // OriginalPrice and FinalPrice go through ParseDecimal, so blank or unreadable
                // text becomes 0 rather than NULL; both columns are NOT NULL.
                cmd.Parameters.AddWithValue("@OriginalPrice", ParseDecimal(c.OriginalPrice));
                cmd.Parameters.AddWithValue("@DiscountCode", c.DiscountCode ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@DiscountType", c.DiscountType ?? (object)DBNull.Value);
                // DiscountValue, DiscountAmount and MonthlyAmount stay NULL when blank. Non-blank
                // text that fails to parse still becomes 0 through ParseDecimal.
                if (string.IsNullOrWhiteSpace(c.DiscountValue))
                    cmd.Parameters.AddWithValue("@DiscountValue", DBNull.Value);
                else
                    cmd.Parameters.AddWithValue("@DiscountValue", ParseDecimal(c.DiscountValue));

                if (string.IsNullOrWhiteSpace(c.DiscountAmount))
                    cmd.Parameters.AddWithValue("@DiscountAmount", DBNull.Value);
                else
                    cmd.Parameters.AddWithValue("@DiscountAmount", ParseDecimal(c.DiscountAmount));

                cmd.Parameters.AddWithValue("@FinalPrice", ParseDecimal(c.FinalPrice));
                // The 'Full' and 'Active' fallbacks apply only when the value is null; an empty
                // string is stored as it is.
                cmd.Parameters.AddWithValue("@PlanType", c.PlanType ?? "Full");
                cmd.Parameters.AddWithValue("@PlanMonths", c.PlanMonths ?? (object)DBNull.Value);

                if (string.IsNullOrWhiteSpace(c.MonthlyAmount))
                    cmd.Parameters.AddWithValue("@MonthlyAmount", DBNull.Value);
                else
                    cmd.Parameters.AddWithValue("@MonthlyAmount", ParseDecimal(c.MonthlyAmount));

                cmd.Parameters.AddWithValue("@Status", c.Status ?? "Active");

                // A blank CreatedAt goes in as NULL, so the COALESCE in the SQL chooses the
                // default on insert or the stored value on update.
                cmd.Parameters.AddWithValue("@CreatedAt",
                    string.IsNullOrWhiteSpace(c.CreatedAt) ? (object)DBNull.Value : c.CreatedAt);

                cmd.Parameters.AddWithValue("@ContractId", c.ContractId ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@LastModified", incomingModified);

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Gives plot states fixed numbers. UpsertPlotsFromServer stores the numbers and the
        /// readers map them back, while InsertPlot and UpdatePlot store the names. Renaming a
        /// member or renumbering one changes how existing rows read.
        /// </summary>
        public enum PlotStatus
        {
            Available = 0,
            Sold = 1,
            Pending = 2
        }
        
        /// <summary>
        /// Holds a payment row as exported by GetAllPaymentsForSync, soft-deleted rows included
        /// through IsDeleted. PaymentDate and the stamps stay in their stored text form.
        /// </summary>
        public class PaymentSyncDto
        {
        	public int Id { get; set; }
        	public int ContractId { get; set; }
        	public string PaymentDate { get; set; } = "";
        	public decimal Amount { get; set; }
        	public string? Method { get; set; }
        	public string? Reference { get; set; }
        	public string? Notes { get; set; }
        	public string? InvoiceNumber { get; set; }
        	public string? Uuid { get; set; }
        	public int IsDeleted { get; set; }
        	public string? LastModified { get; set; }
        	public string? CreatedAt { get; set; }
        }
        
        /// <summary>
        /// Holds a user row in the exchange shape read by UpsertUsersFromServer. It carries the
        /// stored password hash, and AllowWebAccess stays the integer held in the column.
        /// </summary>
        public class UserSyncDto
        {
        	public int Id { get; set; }
        	public string FullName { get; set; } = "";
        	public string Username { get; set; } = "";
        	public string Email { get; set; } = "";
        	public string Role { get; set; } = "";
        	public int AllowWebAccess { get; set; }   // 0/1
        	public string PasswordHash { get; set; } = "";
        	public string? LastModified { get; set; }
        }


        /// <summary>
        /// Merges discounts by Id with the same last-writer-wins check and no transaction. Code is
        /// UNIQUE while the conflict target is Id, so an incoming discount with a new Id but a Code
        /// held by another local row throws. The discounts already processed in this call stay
        /// written.
        /// </summary>
        public static void UpsertDiscountsFromServer(List<DiscountSyncDto> discounts)
        {
            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            using var selectCmd = new SQLiteCommand(@"
        SELECT DiscountsLastModified
        FROM Discounts
        WHERE Id = @Id;
    ", conn);

            using var cmd = new SQLiteCommand(@"
        INSERT INTO Discounts
        (Id, Name, Code, Type,
         PercentageValue, AmountValue,
         StartDate, EndDate,
         MaxUses, TimesUsed, IsActive,
         DiscountsLastModified)
        VALUES
        (@Id, @Name, @Code, @Type,
         @PercentageValue, @AmountValue,
         @StartDate, @EndDate,
         @MaxUses, @TimesUsed, @IsActive,
         @LastModified)
        ON CONFLICT(Id) DO UPDATE SET
            Name                 = excluded.Name,
            Code                 = excluded.Code,
            Type                 = excluded.Type,
            PercentageValue      = excluded.PercentageValue,
            AmountValue          = excluded.AmountValue,
            StartDate            = excluded.StartDate,
            EndDate              = excluded.EndDate,
            MaxUses              = excluded.MaxUses,
            TimesUsed            = excluded.TimesUsed,
            IsActive             = excluded.IsActive,
            DiscountsLastModified= excluded.DiscountsLastModified;
    ", conn);

            foreach (var d in discounts)
            {
	            // Normalise incoming timestamp
	            string incomingModified = d.LastModified;
	            if (string.IsNullOrWhiteSpace(incomingModified))
		            incomingModified = NowIsoUtc();

                // Check existing local record
                string? localModified = null;
                selectCmd.Parameters.Clear();
                selectCmd.Parameters.AddWithValue("@Id", d.Id);
	            var obj = selectCmd.ExecuteScalar();
	            if (obj != null && obj != DBNull.Value)
		            localModified = Convert.ToString(obj);

	            // LWW: skip if local is newer or equal
	            if (!string.IsNullOrWhiteSpace(localModified) &&
		            string.Compare(localModified, incomingModified, StringComparison.Ordinal) >= 0)
	            {
		            continue;
	            }

                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@Id", d.Id);
                cmd.Parameters.AddWithValue("@Name", d.Name);
                cmd.Parameters.AddWithValue("@Code", d.Code);
                cmd.Parameters.AddWithValue("@Type", d.Type);

                // ParseNullableDecimal keeps missing and unreadable values as NULL, so a
                // percentage discount can leave AmountValue empty and an amount discount can leave
                // PercentageValue empty.
                var pVal = ParseNullableDecimal(d.PercentageValue);
                var aVal = ParseNullableDecimal(d.AmountValue);

                cmd.Parameters.AddWithValue("@PercentageValue", pVal.HasValue ? (object)pVal.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@AmountValue", aVal.HasValue ? (object)aVal.Value : DBNull.Value);

                // Dates are stored as the text the server sent; blank dates become NULL.
                cmd.Parameters.AddWithValue("@StartDate",
                    string.IsNullOrWhiteSpace(d.StartDate) ? (object)DBNull.Value : d.StartDate);
                cmd.Parameters.AddWithValue("@EndDate",
                    string.IsNullOrWhiteSpace(d.EndDate) ? (object)DBNull.Value : d.EndDate);

                cmd.Parameters.AddWithValue("@MaxUses",
                    d.MaxUses.HasValue ? (object)d.MaxUses.Value : DBNull.Value);

                // TimesUsed and IsActive are copied from the server, so on update the server's
                // count replaces the local one.
                cmd.Parameters.AddWithValue("@TimesUsed", d.TimesUsed);
                cmd.Parameters.AddWithValue("@IsActive", d.IsActive);
                cmd.Parameters.AddWithValue("@LastModified", incomingModified);

                cmd.ExecuteNonQuery();
            }
        }


        // UPSERT USERS FROM SERVER
        public static void UpsertUsersFromServer(List<UserSyncDto> users)
        {
            // Merges users in one transaction, matching first by Id and then by Username, which is
            // UNIQUE. A server user whose Id is unknown locally but whose name exists updates that
            // local row under its local Id instead of failing on the constraint. A user found
            // neither way is inserted with the server's Id.
            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            // Sets the same 5000 ms lock wait as the area merge.
            using var busyCmd = new SQLiteCommand("PRAGMA busy_timeout = 5000;", conn);
            busyCmd.ExecuteNonQuery();

            using var tx = conn.BeginTransaction();

            // 1) Select local last_modified by Id
            using var selectByIdCmd = new SQLiteCommand(@"
        SELECT UsersLastModified
        FROM Users
        WHERE Id = @Id;
    ", conn, tx);

            // 2) Find local row (Id, last_modified) by Username
            using var findByUserCmd = new SQLiteCommand(@"
        SELECT Id, UsersLastModified
        FROM Users
        WHERE Username = @Username;
    ", conn, tx);

            // 3) INSERT – NEW ROW (GIVEN ID FROM SERVER)
            using var insertCmd = new SQLiteCommand(@"
        INSERT INTO Users
        (Id, FullName, Username, Email, Role, AllowWebAccess, PasswordHash, UsersLastModified)
        VALUES
        (@Id, @FullName, @Username, @Email, @Role, @AllowWebAccess, @PasswordHash, @LastModified);
    ", conn, tx);

            // 4) UPDATE – EXISTING ROW BY LOCAL ID
            using var updateByIdCmd = new SQLiteCommand(@"
        UPDATE Users
        SET FullName         = @FullName,
            Username         = @Username,
            Email            = @Email,
            Role             = @Role,
            AllowWebAccess   = @AllowWebAccess,
            PasswordHash     = @PasswordHash,
            UsersLastModified= @LastModified
        WHERE Id = @Id;
    ", conn, tx);

            foreach (var u in users)
            {
	            // A missing server stamp becomes the current UTC time, which usually lets the
	            // server copy win.
	            string incomingModified = string.IsNullOrWhiteSpace(u.LastModified)
		            ? NowIsoUtc()
		            : u.LastModified;

	            string? localModified = null;
	            bool foundById = false;

	            // --- Try by Id first ----------------------------------
	            selectByIdCmd.Parameters.Clear();
	            selectByIdCmd.Parameters.AddWithValue("@Id", u.Id);

	            // A reader is used instead of ExecuteScalar so that 'row exists with a NULL stamp'
	            // can be told apart from 'no row'; only the first case sets foundById.
	            using (var reader = selectByIdCmd.ExecuteReader())
	            {
		            if (reader.Read())
		            {
			            foundById = true;
			            localModified = reader.IsDBNull(0) ? null : reader.GetString(0);
		            }
	            }

	            int existingRowId;

	            // For example, the server sends Id 4 for a username whose local row has Id 9, and
	            // no local row 4 exists. The Id lookup misses, the name lookup returns 9, and the
	            // update below writes the server fields into row 9.
	            if (foundById)
	            {
		            existingRowId = u.Id;
	            }
	            else
	            {
		            findByUserCmd.Parameters.Clear();
		            findByUserCmd.Parameters.AddWithValue("@Username", u.Username);

		            using (var reader = findByUserCmd.ExecuteReader())
		            {
			            if (reader.Read())
			            {
				            existingRowId = reader.GetInt32(0);
				            localModified = reader.IsDBNull(1) ? null : reader.GetString(1);
			            }
			            else
			            {
				            // -1 marks that no local row matched, which sends this user down the
				            // insert branch.
				            existingRowId = -1; // not found
			            }
		            }
	            }

	            // LWW: skip if local is newer or equal
	            if (!string.IsNullOrWhiteSpace(localModified) &&
	                string.Compare(localModified, incomingModified, StringComparison.Ordinal) >= 0)
	            {
		            continue;
	            }

	            // Inserting with the server's Id keeps both sides on the same key for later pulls.
	            if (existingRowId == -1)
	            {
		            insertCmd.Parameters.Clear();
		            insertCmd.Parameters.AddWithValue("@Id", u.Id);
		            insertCmd.Parameters.AddWithValue("@FullName", u.FullName);
		            insertCmd.Parameters.AddWithValue("@Username", u.Username);
		            insertCmd.Parameters.AddWithValue("@Email", u.Email);
		            insertCmd.Parameters.AddWithValue("@Role", u.Role);
		            insertCmd.Parameters.AddWithValue("@AllowWebAccess", u.AllowWebAccess);
		            insertCmd.Parameters.AddWithValue("@PasswordHash", u.PasswordHash);
		            insertCmd.Parameters.AddWithValue("@LastModified", incomingModified);
		            insertCmd.ExecuteNonQuery();
	            }
	            else
	            {
		            // The update uses existingRowId, not u.Id, so a row matched through Username
		            // keeps its local key. Username is rewritten too. If the new name belongs to a
		            // different local row, the UNIQUE constraint throws and the transaction
		            // discards the whole call.
		            updateByIdCmd.Parameters.Clear();
		            updateByIdCmd.Parameters.AddWithValue("@Id", existingRowId);
		            updateByIdCmd.Parameters.AddWithValue("@FullName", u.FullName);
		            updateByIdCmd.Parameters.AddWithValue("@Username", u.Username);
		            updateByIdCmd.Parameters.AddWithValue("@Email", u.Email);
		            updateByIdCmd.Parameters.AddWithValue("@Role", u.Role);
		            updateByIdCmd.Parameters.AddWithValue("@AllowWebAccess", u.AllowWebAccess);
		            updateByIdCmd.Parameters.AddWithValue("@PasswordHash", u.PasswordHash);
		            updateByIdCmd.Parameters.AddWithValue("@LastModified", incomingModified);
		            updateByIdCmd.ExecuteNonQuery();
	            }
            }

            // Every matched, inserted or updated user becomes visible only here.
            tx.Commit();
        }


        // UPDATE CLIENTS
        public static void UpdateClient(ClientDto c)
        {
            // Writes the editable client fields for one Id and restamps ClientsLastModified. The
            // ClientId code, Surname, FirstName, OtherName and CreatedAt are left as they are. An
            // unknown Id changes nothing.
            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            var sql = @"
        UPDATE Clients
        SET FullName         = @FullName,
            Gender           = @Gender,
            DateOfBirth      = @DateOfBirth,
            MaritalStatus    = @MaritalStatus,
            Nationality      = @Nationality,
            StateOfOrigin    = @StateOfOrigin,
            Lga              = @Lga,
            Address          = @Address,
            Phone            = @Phone,
            AltPhone         = @AltPhone,
            Email            = @Email,
            NokName          = @NokName,
            NokRelationship  = @NokRelationship,
            NokPhone         = @NokPhone,
            NokAddress       = @NokAddress,
            ClientsLastModified = @LastModified
        WHERE Id = @Id;
    ";

            using var cmd = new SQLiteCommand(sql, conn);

            // FullName is bound as given, since the column is NOT NULL and is not blank-mapped
            // like the fields below.
            cmd.Parameters.AddWithValue("@FullName", c.FullName);
            // Blank text becomes null, and the cast to object? lets ?? swap that null for
            // DBNull.Value, the value ADO.NET uses for SQL NULL.
            cmd.Parameters.AddWithValue("@Gender", (object?)( string.IsNullOrWhiteSpace(c.Gender) ? null : c.Gender ) ?? DBNull.Value);
            // DateOfBirth is stored as yyyy-MM-dd text, which GetClientById parses back with
            // DateTime.Parse.
            cmd.Parameters.AddWithValue("@DateOfBirth",
                (object?)(c.DateOfBirth?.ToString("yyyy-MM-dd")) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@MaritalStatus",
                (object?)(string.IsNullOrWhiteSpace(c.MaritalStatus) ? null : c.MaritalStatus) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Nationality",
                (object?)(string.IsNullOrWhiteSpace(c.Nationality) ? null : c.Nationality) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@StateOfOrigin",
                (object?)(string.IsNullOrWhiteSpace(c.StateOfOrigin) ? null : c.StateOfOrigin) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Lga",
                (object?)(string.IsNullOrWhiteSpace(c.Lga) ? null : c.Lga) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Address",
                (object?)(string.IsNullOrWhiteSpace(c.Address) ? null : c.Address) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Phone",
                (object?)(string.IsNullOrWhiteSpace(c.Phone) ? null : c.Phone) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@AltPhone",
                (object?)(string.IsNullOrWhiteSpace(c.AltPhone) ? null : c.AltPhone) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Email",
                (object?)(string.IsNullOrWhiteSpace(c.Email) ? null : c.Email) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@NokName",
                (object?)(string.IsNullOrWhiteSpace(c.NokName) ? null : c.NokName) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@NokRelationship",
                (object?)(string.IsNullOrWhiteSpace(c.NokRelationship) ? null : c.NokRelationship) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@NokPhone",
                (object?)(string.IsNullOrWhiteSpace(c.NokPhone) ? null : c.NokPhone) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@NokAddress",
                (object?)(string.IsNullOrWhiteSpace(c.NokAddress) ? null : c.NokAddress) ?? DBNull.Value);

            var nowIso = NowIsoUtc();
            cmd.Parameters.AddWithValue("@LastModified", nowIso);
            cmd.Parameters.AddWithValue("@Id", c.Id);

            cmd.ExecuteNonQuery();
        }

        // GET RECEIPT INFO
        public static PaymentReceiptInfoDto? GetPaymentReceiptInfo(int paymentId)
        {
            // Builds the receipt data for one payment by joining it to its contract, client, plot
            // and area. Because every join is inner, a payment missing any of those rows returns
            // null, just like an unknown Id. IsDeleted is not checked here, so a soft-deleted
            // payment still yields a receipt.
            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            const string sql = @"
        SELECT 
            pay.Id,
            pay.ContractId,
            c.ClientId      AS ClientDbId,
            cli.ClientId    AS ClientCode,
            cli.FullName    AS ClientName,
            cli.Phone       AS ClientPhone,
            cli.Email       AS ClientEmail,
            pay.PaymentDate,
            pay.Amount,
            pay.Method,
            pay.Reference,
            pay.Notes,
            a.Name          AS AreaName,
            p.Code          AS PlotCode
        FROM ClientPayments pay
        JOIN ClientContracts c ON pay.ContractId = c.Id
        JOIN Clients cli       ON c.ClientId     = cli.Id
        JOIN Plots p           ON c.PlotId       = p.Id
        JOIN Areas a           ON p.AreaId       = a.Id
        WHERE pay.Id = @PaymentId
        LIMIT 1;
    ";

            using var cmd = new SQLiteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@PaymentId", paymentId);

            using var reader = cmd.ExecuteReader();
            if (!reader.Read())
                return null;

            // PaymentDate is read as text and parsed with DateTime.Parse. The yyyy-MM-dd form
            // written by InsertClientPayment parses as midnight of that day.
            var dateStr = reader.GetString(7);

            // ClientId here is the contract's numeric client key, while ClientCode is the client's
            // text code. Amount is read through GetDouble from the REAL column.
            var info = new PaymentReceiptInfoDto
            {
                PaymentId   = reader.GetInt32(0),
                ContractId  = reader.GetInt32(1),
                ClientId    = reader.GetInt32(2),
                ClientCode  = reader.IsDBNull(3) ? "" : reader.GetString(3),
                ClientName  = reader.IsDBNull(4) ? "" : reader.GetString(4),
                ClientPhone = reader.IsDBNull(5) ? "" : reader.GetString(5),
                ClientEmail = reader.IsDBNull(6) ? "" : reader.GetString(6),
                PaymentDate = DateTime.Parse(dateStr),
                Amount      = Convert.ToDecimal(reader.GetDouble(8)),
                Method      = reader.IsDBNull(9)  ? "" : reader.GetString(9),
                Reference   = reader.IsDBNull(10) ? "" : reader.GetString(10),
                Notes       = reader.IsDBNull(11) ? "" : reader.GetString(11),
                AreaName    = reader.IsDBNull(12) ? "" : reader.GetString(12),
                PlotCode    = reader.IsDBNull(13) ? "" : reader.GetString(13)
            };

            return info;
        }

        // INSERT AREA
        public static int InsertArea(string name, string description, decimal? basePrice)
        {
            // Adds an area and returns its new Id. The command holds two statements; the INSERT
            // returns no rows, so ExecuteScalar yields the trailing last_insert_rowid(), the rowid
            // this connection just assigned. The row is stamped with the current time, so a later
            // server pull overwrites it only with a newer copy.
            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            var sql = @"
        INSERT INTO Areas (Name, Description, BasePricePerPlot, AreasLastModified)
        VALUES (@Name, @Description, @BasePrice, @LastModified);
        SELECT last_insert_rowid();
    ";

            using var cmd = new SQLiteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@Name", name);
            cmd.Parameters.AddWithValue("@Description", description ?? string.Empty);
            cmd.Parameters.AddWithValue("@BasePrice", (object?)basePrice ?? DBNull.Value);
            var nowIso = NowIsoUtc();
            cmd.Parameters.AddWithValue("@LastModified", nowIso);

            var newId = Convert.ToInt32(cmd.ExecuteScalar());
            return newId;
        }

        /// <summary>
        /// Loads one client by numeric Id, or null if there is none. NULL text columns come back as
        /// empty strings, a NULL DateOfBirth as null, and a NULL CreatedAt as DateTime.MinValue.
        /// Stored dates go through DateTime.Parse, so both the yyyy-MM-dd and CURRENT_TIMESTAMP
        /// forms read.
        /// </summary>
        public static ClientDto? GetClientById(int clientId)
        {
            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            const string sql = @"
        SELECT
            Id,
            FullName,
            Gender,
            DateOfBirth,
            MaritalStatus,
            Nationality,
            StateOfOrigin,
            Lga,
            Address,
            Phone,
            AltPhone,
            Email,
            NokName,
            NokRelationship,
            NokPhone,
            NokAddress,
            CreatedAt,
            ClientId,
            Surname,
            FirstName,
            OtherName
        FROM Clients
        WHERE Id = @Id
        LIMIT 1;";

            using var cmd = new SQLiteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@Id", clientId);

            using var reader = cmd.ExecuteReader();
            if (!reader.Read())
                return null;

            var c = new ClientDto
            {
                Id = reader.GetInt32(0),
                FullName = reader.IsDBNull(1) ? "" : reader.GetString(1),
                Gender = reader.IsDBNull(2) ? "" : reader.GetString(2),
                DateOfBirth = reader.IsDBNull(3) ? null : DateTime.Parse(reader.GetString(3)),
                MaritalStatus = reader.IsDBNull(4) ? "" : reader.GetString(4),
                Nationality = reader.IsDBNull(5) ? "" : reader.GetString(5),
                StateOfOrigin = reader.IsDBNull(6) ? "" : reader.GetString(6),
                Lga = reader.IsDBNull(7) ? "" : reader.GetString(7),
                Address = reader.IsDBNull(8) ? "" : reader.GetString(8),
                Phone = reader.IsDBNull(9) ? "" : reader.GetString(9),
                AltPhone = reader.IsDBNull(10) ? "" : reader.GetString(10),
                Email = reader.IsDBNull(11) ? "" : reader.GetString(11),
                NokName = reader.IsDBNull(12) ? "" : reader.GetString(12),
                NokRelationship = reader.IsDBNull(13) ? "" : reader.GetString(13),
                NokPhone = reader.IsDBNull(14) ? "" : reader.GetString(14),
                NokAddress = reader.IsDBNull(15) ? "" : reader.GetString(15),
                CreatedAt = reader.IsDBNull(16) ? DateTime.MinValue : DateTime.Parse(reader.GetString(16)),
                ClientId = reader.IsDBNull(17) ? "" : reader.GetString(17),
                Surname = reader.IsDBNull(18) ? "" : reader.GetString(18),
                FirstName = reader.IsDBNull(19) ? "" : reader.GetString(19),
                OtherName = reader.IsDBNull(20) ? "" : reader.GetString(20)
            };

            return c;
        }

        /// <summary>
        /// Exports every plot ordered by Id and turns whatever Status holds into a defined
        /// PlotStatus. CloseConnection makes disposing the reader close the connection as well.
        /// </summary>
        public static List<PlotDto> GetAllPlotsForSync()
        {
            var list = new List<PlotDto>();

            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            const string sql = @"
        SELECT Id, AreaId, Code, FullPrice, Status, BuyerName, Notes, ClientId, PlotsLastModified
        FROM Plots
        ORDER BY Id;
    ";

            using var cmd = new SQLiteCommand(sql, conn);
            using var reader = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);

            while (reader.Read())
            {
                // --- STATUS: read as object and normalize to int (PlotStatus) ---
                int raw = 0;

                // A NULL status leaves raw at 0, which is Available.
                if (!reader.IsDBNull(4))
                {
                    var val = reader.GetValue(4); // object

                    // Integer storage arrives as a long or an int and is taken directly.
                    if (val is long l)
                    {
                        raw = (int)l;
                    }
                    else if (val is int i)
                    {
                        raw = i;
                    }
                    else
                    {
                        // last-ditch attempt for weird types; text such as "Sold" as GetPlotsByArea reads it
                        if (!int.TryParse(Convert.ToString(val), out raw) &&
                            Enum.TryParse<PlotStatus>(Convert.ToString(val), true, out var named))
                            raw = (int)named;
                    }
                }

                // For example, text '1' parses to 1 (Sold). 'Sold' fails the int parse, which
                // leaves raw at 0, and then Enum.TryParse sets raw to 1. 'banana' fails both and
                // stays 0. A stored 7 passes through the branches unchanged and is replaced here
                // by Available.
                if (!Enum.IsDefined(typeof(PlotStatus), raw))
                    raw = (int)PlotStatus.Available;

                var status = (PlotStatus)raw;

                // FullPrice is read through GetDouble, and LastModified carries the stored stamp
                // unchanged.
                list.Add(new PlotDto
                {
                    Id = reader.GetInt32(0),
                    AreaId = reader.GetInt32(1),
                    Code = reader.GetString(2),
                    FullPrice = Convert.ToDecimal(reader.GetDouble(3)),
                    Status = status,
                    BuyerName = reader.IsDBNull(5) ? "" : reader.GetString(5),
                    Notes = reader.IsDBNull(6) ? "" : reader.GetString(6),
                    ClientId = reader.IsDBNull(7) ? null : reader.GetInt32(7),
                    LastModified = reader.IsDBNull(8) ? null : reader.GetString(8)
                });
            }

            return list;
        }

        /// <summary>
        /// Exports every contract in ContractSyncDto shape, ordered by Id. The REAL money columns
        /// are turned into invariant-culture text, so a value such as 250000.5 leaves as '250000.5'
        /// on any machine; this is the text UpsertContractsFromServer reads back with ParseDecimal.
        /// </summary>
        public static List<ContractSyncDto> GetAllContractsForSync()
        {
            var list = new List<ContractSyncDto>();

            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            const string sql = @"
        SELECT Id, ClientId, PlotId,
               OriginalPrice, DiscountCode, DiscountType, DiscountValue,
               DiscountAmount, FinalPrice, PlanType, PlanMonths,
               MonthlyAmount, Status, CreatedAt, ContractId,
               ClientContractsLastModified
        FROM ClientContracts
        ORDER BY Id;
    ";

            using var cmd = new SQLiteCommand(sql, conn);
            using var reader = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);

            while (reader.Read())
            {
                // GetValue hands back whatever type the cell holds, so a number stored as text
                // converts as well as a REAL does.
                string? originalPrice = reader.IsDBNull(3) ? null : Convert.ToString(reader.GetValue(3), CultureInfo.InvariantCulture);
                string? discountValue = reader.IsDBNull(6) ? null : Convert.ToString(reader.GetValue(6), CultureInfo.InvariantCulture);
                string? discountAmount = reader.IsDBNull(7) ? null : Convert.ToString(reader.GetValue(7), CultureInfo.InvariantCulture);
                string? finalPrice = reader.IsDBNull(8) ? null : Convert.ToString(reader.GetValue(8), CultureInfo.InvariantCulture);
                string? monthlyAmount = reader.IsDBNull(11) ? null : Convert.ToString(reader.GetValue(11), CultureInfo.InvariantCulture);
                string? lastModified = reader.IsDBNull(15) ? null : reader.GetString(15);

                // PlanType is read with GetString and no NULL check, relying on the column being
                // NOT NULL.
                list.Add(new ContractSyncDto
                {
                    Id = reader.GetInt32(0),
                    ClientId = reader.GetInt32(1),
                    PlotId = reader.GetInt32(2),
                    OriginalPrice = originalPrice,
                    DiscountCode = reader.IsDBNull(4) ? null : reader.GetString(4),
                    DiscountType = reader.IsDBNull(5) ? null : reader.GetString(5),
                    DiscountValue = discountValue,
                    DiscountAmount = discountAmount,
                    FinalPrice = finalPrice,
                    PlanType = reader.GetString(9),
                    PlanMonths = reader.IsDBNull(10) ? null : reader.GetInt32(10),
                    MonthlyAmount = monthlyAmount,
                    Status = reader.IsDBNull(12) ? "Active" : reader.GetString(12),
                    CreatedAt = reader.IsDBNull(13) ? null : reader.GetString(13),
                    ContractId = reader.IsDBNull(14) ? null : reader.GetString(14),
                    LastModified = lastModified
                });
            }

            return list;
        }

        /// <summary>
        /// Exports every payment ordered by Id, soft-deleted ones included with their IsDeleted
        /// flag. PaymentDate and both stamps stay as stored text.
        /// </summary>
        public static List<PaymentSyncDto> GetAllPaymentsForSync()
        {
            var list = new List<PaymentSyncDto>();

            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            const string sql = @"
        SELECT Id, ContractId, PaymentDate, Amount,
               Method, Reference, Notes,
               InvoiceNumber, Uuid, IsDeleted,
               LastModified, CreatedAt
        FROM ClientPayments
        ORDER BY Id;
    ";

            using var cmd = new SQLiteCommand(sql, conn);
            using var reader = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);

            while (reader.Read())
            {
                // A NULL IsDeleted reads as 0, the same as not deleted.
                list.Add(new PaymentSyncDto
                {
                    Id = reader.GetInt32(0),
                    ContractId = reader.GetInt32(1),
                    PaymentDate = reader.GetString(2),
                    Amount = Convert.ToDecimal(reader.GetDouble(3)),
                    Method = reader.IsDBNull(4) ? null : reader.GetString(4),
                    Reference = reader.IsDBNull(5) ? null : reader.GetString(5),
                    Notes = reader.IsDBNull(6) ? null : reader.GetString(6),
                    InvoiceNumber = reader.IsDBNull(7) ? null : reader.GetString(7),
                    Uuid = reader.IsDBNull(8) ? null : reader.GetString(8),
                    IsDeleted = reader.IsDBNull(9) ? 0 : reader.GetInt32(9),
                    LastModified = reader.IsDBNull(10) ? null : reader.GetString(10),
                    CreatedAt = reader.IsDBNull(11) ? null : reader.GetString(11)
                });
            }

            return list;
        }

        // READ AREAS
        public static List<AreaDto> GetAreas()
        {
            // Lists all areas, newest Id first. A NULL description becomes an empty string, and a
            // NULL base price stays null.
            var list = new List<AreaDto>();

            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            const string sql = @"
        SELECT Id, Name, Description, BasePricePerPlot, AreasLastModified
        FROM Areas
        ORDER BY Id DESC;
    ";

            using var cmd = new SQLiteCommand(sql, conn);
            using var reader = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);

            while (reader.Read())
            {
                list.Add(new AreaDto
                {
                    Id = reader.GetInt32(0),
                    Name = reader.GetString(1),
                    Description = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                    BasePricePerPlot = reader.IsDBNull(3) ? (decimal?)null : Convert.ToDecimal(reader.GetDouble(3)),
                    LastModified = reader.IsDBNull(4) ? null : reader.GetString(4)
                });
            }

            return list;
        }


        // GET TOTAL PAID BEFORE A PAYMENT
        public static decimal GetTotalPaidBeforePayment(int paymentId)
        {
            // Sums the non-deleted payments on the same contract that come before the given
            // payment. It orders by PaymentDate text, then by Id to break ties, and does not count
            // the payment itself. An unknown payment Id gives 0.
            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            int contractId;
            string paymentDateStr;
            int currentId;

            const string q1 = @"
        SELECT 
            ContractId,
            PaymentDate,
            Id
        FROM ClientPayments
        WHERE Id = @PaymentId
        LIMIT 1;
    ";

            // The first query fetches the target payment's contract and date. The early return
            // inside the using block leaves the method with 0.
            using (var cmd = new SQLiteCommand(q1, conn))
            {
                cmd.Parameters.AddWithValue("@PaymentId", paymentId);
                using var r = cmd.ExecuteReader();
                if (!r.Read())
                    return 0m;

                contractId = r.GetInt32(0);
                paymentDateStr = r.GetString(1);
                currentId = r.GetInt32(2);
            }

            // Example: one contract has payment 3 (date D1, 100), payment 5 (date D2, 200) and
            // payment 7 (date D2, 50), with D1 before D2. For payment 7 the sum is 100 + 200 =
            // 300, for payment 5 it is 100, and for payment 3 it is 0. Text order matches calendar
            // order while dates share the yyyy-MM-dd layout.
            const string q2 = @"
        SELECT IFNULL(SUM(p2.Amount), 0)
        FROM ClientPayments p2
        WHERE p2.ContractId = @ContractId
          AND p2.IsDeleted = 0
          AND (
                p2.PaymentDate < @PaymentDate
                OR (p2.PaymentDate = @PaymentDate AND p2.Id < @PaymentId)
              );
    ";

            using (var cmd = new SQLiteCommand(q2, conn))
            {
                cmd.Parameters.AddWithValue("@ContractId", contractId);
                cmd.Parameters.AddWithValue("@PaymentDate", paymentDateStr);
                cmd.Parameters.AddWithValue("@PaymentId", currentId);

                var obj = cmd.ExecuteScalar();
                if (obj == null || obj == DBNull.Value)
                    return 0m;

                return Convert.ToDecimal(obj);
            }
        }

        // TOTAL REVENUE
        public static decimal GetTotalRevenue()
        {
            // Adds FullPrice over every plot, whatever its Status; IFNULL returns 0 for an empty
            // table.
            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();
            using var cmd = new SQLiteCommand(
                "SELECT IFNULL(SUM(FullPrice), 0) FROM Plots;", conn);
            var result = cmd.ExecuteScalar();
            return Convert.ToDecimal(result);
        }

        // COUNT ACTIVE PLOTS
        public static int GetActivePlotsCount()
        {
            // Counts every row in Plots; Status is not filtered.
            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();
            using var cmd = new SQLiteCommand(
                "SELECT COUNT(*) FROM Plots;", conn);
            var result = cmd.ExecuteScalar();
            return Convert.ToInt32(result);
        }

        // COUNT CLIENTS
        public static int GetClientsCount()
        {
            // Counts every client row.
            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();
            using var cmd = new SQLiteCommand(
                "SELECT COUNT(*) FROM Clients;", conn);
            var result = cmd.ExecuteScalar();
            return Convert.ToInt32(result);
        }

        // OUTSTANDING BALANCE
        public static decimal GetOutstandingBalance()
        {
            // Computes total contract value minus total non-deleted payments in one statement,
            // with each sum defaulting to 0. Unlike the per-contract figures in GetSalesContracts
            // and GetPlotDetail, the result is not clamped. Contracts of 1000 against payments of
            // 1200 give -200.
            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            const string sql = @"
        SELECT 
            IFNULL((SELECT SUM(FinalPrice) FROM ClientContracts), 0) -
            IFNULL((SELECT SUM(Amount) FROM ClientPayments WHERE IsDeleted = 0), 0);
    ";

            using var cmd = new SQLiteCommand(sql, conn);
            var result = cmd.ExecuteScalar();

            return (result == null || result == DBNull.Value)
                ? 0m
                : Convert.ToDecimal(result);
        }

        // Insert a plot for a given area
        public static int InsertPlot(
            int areaId,
            string code,
            decimal fullPrice,
            PlotStatus status,
            string buyerName,
            string notes)
        {
            // Adds a plot and returns its new Id through the trailing last_insert_rowid(). Status
            // is written as its enum name, such as 'Sold'. PlotsLastModified is left NULL here,
            // and a NULL stamp never blocks a later server overwrite.
            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            var sql = @"
                INSERT INTO Plots (AreaId, Code, FullPrice, Status, BuyerName, Notes)
                VALUES (@AreaId, @Code, @FullPrice, @Status, @BuyerName, @Notes);
                SELECT last_insert_rowid();
            ";

            using var cmd = new SQLiteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@AreaId", areaId);
            cmd.Parameters.AddWithValue("@Code", code);
            cmd.Parameters.AddWithValue("@FullPrice", fullPrice);
            cmd.Parameters.AddWithValue("@Status", status.ToString());
            cmd.Parameters.AddWithValue("@BuyerName", buyerName ?? string.Empty);
            cmd.Parameters.AddWithValue("@Notes", notes ?? string.Empty);

            var newId = Convert.ToInt32(cmd.ExecuteScalar());
            return newId;
        }

        /// <summary>
        /// Lists every contract newest first, with client name, area and plot code joined in, plus
        /// the sum of its non-deleted payments from a correlated subquery. Contracts whose client,
        /// plot or area row is missing drop out through the inner joins.
        /// </summary>
        public static List<SalesContractDto> GetSalesContracts()
        {
            var list = new List<SalesContractDto>();

            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            const string sql = @"
    SELECT 
        c.Id,
        cl.FullName AS ClientName,
        a.Name      AS AreaName,
        p.Code      AS PlotCode,
        c.PlanType,
        IFNULL(c.PlanMonths, 0) AS PlanMonths,
        c.FinalPrice,
        IFNULL((
            SELECT SUM(pay.Amount)
            FROM ClientPayments pay
            WHERE pay.ContractId = c.Id AND pay.IsDeleted = 0
        ), 0) AS AmountPaid,
        c.Status,
        c.CreatedAt,
        c.DiscountType,
        c.DiscountValue,
        c.DiscountAmount
    FROM ClientContracts c
    JOIN Clients cl ON c.ClientId = cl.Id
    JOIN Plots   p  ON c.PlotId = p.Id
    JOIN Areas   a  ON p.AreaId = a.Id
    ORDER BY c.Id DESC;
";

            using var cmd = new SQLiteCommand(sql, conn);
            using var r = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);

            while (r.Read())
            {
                // Outstanding is clamped at zero per contract, so a final price of 500000 with
                // 520000 paid shows 0, not -20000.
                decimal finalPrice = Convert.ToDecimal(r.GetDouble(6));
                decimal amountPaid = Convert.ToDecimal(r.GetDouble(7));
                decimal outstanding = finalPrice - amountPaid;
                if (outstanding < 0) outstanding = 0;

                // PlanMonths arrives as 0 for contracts without instalments because of the IFNULL
                // in the query. A NULL CreatedAt becomes DateTime.MinValue.
                var row = new SalesContractDto
                {
                    ContractId = r.GetInt32(0),
                    ClientName = r.GetString(1),
                    AreaName = r.GetString(2),
                    PlotCode = r.GetString(3),
                    PlanType = r.GetString(4),
                    PlanMonths = r.GetInt32(5),
                    FinalPrice = finalPrice,
                    AmountPaid = amountPaid,
                    Outstanding = outstanding,

                    Status = r.IsDBNull(8) ? "Active" : r.GetString(8),
                    CreatedAt = r.IsDBNull(9)
                        ? DateTime.MinValue
                        : DateTime.Parse(r.GetString(9)),
                    DiscountType = r.IsDBNull(10) ? null : r.GetString(10),
                    DiscountValue = r.IsDBNull(11)
                        ? (decimal?)null
                        : Convert.ToDecimal(r.GetDouble(11)),
                    DiscountAmount = r.IsDBNull(12)
                        ? (decimal?)null
                        : Convert.ToDecimal(r.GetDouble(12))
                };
             
                list.Add(row);
            }

            return list;
        }

        /// <summary>
        /// Gathers one plot with its area and, through left joins, any contract and client on it,
        /// plus the paid total. A plot with no contract still returns a row, with the contract and
        /// client fields empty and the money fields 0. Without an ORDER BY, LIMIT 1 does not define
        /// which contract is used when a plot has several. Returns null only when the plot or its
        /// area is missing.
        /// </summary>
        public static PlotDetailDto? GetPlotDetail(int plotId)
        {
            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            const string sql = @"
        SELECT
            a.Name          AS AreaName,
            p.Code          AS PlotCode,
            p.FullPrice     AS PlotPrice,

            cli.Id          AS ClientId,
            cli.ClientId    AS ClientCode,
            cli.FullName    AS ClientName,

            c.Id            AS ContractId,
            c.ContractId    AS ContractCode,
            c.PlanType,
            c.PlanMonths,
            c.MonthlyAmount,
            c.DiscountType,
            c.DiscountValue,
            c.DiscountAmount,
            c.FinalPrice,
            c.CreatedAt,

            IFNULL((
                SELECT SUM(pay.Amount)
                FROM ClientPayments pay
                WHERE pay.ContractId = c.Id AND pay.IsDeleted = 0
            ), 0) AS AmountPaid
        FROM Plots p
        JOIN Areas a       ON p.AreaId = a.Id
        LEFT JOIN ClientContracts c ON c.PlotId = p.Id
        LEFT JOIN Clients cli       ON c.ClientId = cli.Id
        WHERE p.Id = @PlotId
        LIMIT 1;
    ";

            using var cmd = new SQLiteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@PlotId", plotId);

            using var r = cmd.ExecuteReader();
            if (!r.Read())
                return null;

            // Robust numeric reads
            decimal final = ReadDecimal(r, 14); // FinalPrice
            // ReadDecimal accepts REAL, integer or text cells and treats NULL as 0, so a plot
            // without a contract gets a final price, paid total and outstanding of 0.
            decimal paid = ReadDecimal(r, 16); // AmountPaid

            // Clamped at zero, like the per-contract figure in GetSalesContracts.
            decimal outstanding = final - paid;
            if (outstanding < 0) outstanding = 0;

            // ContractCreatedAt + NextDueDate
            string? createdStr = r.IsDBNull(15) ? null : r.GetString(15);
            DateTime? contractDate = null;
            if (!string.IsNullOrWhiteSpace(createdStr) &&
                DateTime.TryParse(createdStr, out var parsedDate))
            {
                contractDate = parsedDate;
            }

            // NextDueDate is the contract's creation date plus PlanMonths whole months. A contract
            // created on the 31st with 1 month lands on the last day of the next month, because
            // AddMonths clamps to the month end. A missing PlanMonths or an unparsable date leaves
            // it null.
            DateTime? nextDue = null;
            int? planMonths = r.IsDBNull(9) ? (int?)null : r.GetInt32(9);

            if (contractDate.HasValue && planMonths.HasValue)
            {
                nextDue = contractDate.Value.AddMonths(planMonths.Value);
            }

            // The indexes used here follow the SELECT list: 0 to 2 for the plot, 3 to 5 for the
            // client, 6 to 15 for the contract and 16 for the paid total. Adding a column to the
            // query shifts them.
            return new PlotDetailDto
            {
                // Plot
                AreaName = r.IsDBNull(0) ? "" : r.GetString(0),
                PlotCode = r.IsDBNull(1) ? "" : r.GetString(1),
                PlotPrice = ReadDecimal(r, 2), // p.FullPrice

                // Client
                ClientId = r.IsDBNull(3) ? (int?)null : r.GetInt32(3),
                ClientCode = r.IsDBNull(4) ? "" : r.GetString(4),
                ClientName = r.IsDBNull(5) ? "" : r.GetString(5),

                // Contract
                ContractId = r.IsDBNull(6) ? (int?)null : r.GetInt32(6),
                ContractCode = r.IsDBNull(7) ? "" : r.GetString(7),
                PlanType = r.IsDBNull(8) ? "" : r.GetString(8),
                PlanMonths = planMonths,
                MonthlyAmount = r.IsDBNull(10) ? (decimal?)null : ReadDecimal(r, 10),

                DiscountType = r.IsDBNull(11) ? null : r.GetString(11),
                DiscountValue = r.IsDBNull(12) ? (decimal?)null : ReadDecimal(r, 12),
                DiscountAmount = r.IsDBNull(13) ? (decimal?)null : ReadDecimal(r, 13),

                FinalPrice = final,

                // Financials
                AmountPaid = paid,
                Outstanding = outstanding,

                // Dates
                ContractCreatedAt = contractDate,
                NextDueDate = nextDue
            };
        }

        // READ PLOTS BY AREA (SAFE for mixed ints and strings)
        public static List<PlotDto> GetPlotsByArea(int areaId)
        {
            // Lists one area's plots ordered by Code as text, so 'A10' sorts before 'A2'. Each
            // cell is read through GetValue and converted, so text digits, integers and reals all
            // read the same way.
            var list = new List<PlotDto>();

            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            const string sql = @"
        SELECT Id, AreaId, Code, FullPrice, Status, BuyerName, Notes, ClientId
        FROM Plots
        WHERE AreaId = @AreaId
        ORDER BY Code;
    ";

            using var cmd = new SQLiteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@AreaId", areaId);

            using var reader = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);

            while (reader.Read())
            {
                // Going through Int64 first accepts the long that SQLite integer cells usually
                // arrive as, before narrowing to int.
                int id = Convert.ToInt32(Convert.ToInt64(reader.GetValue(0)));

                int areaIdVal = 0;
                if (!reader.IsDBNull(1))
                {
                    object raw = reader.GetValue(1);
                    // Handles Int32, Int64, Text
                    areaIdVal = Convert.ToInt32(raw);
                }

                string code = reader.IsDBNull(2) ? "" : reader.GetString(2);

                decimal fullPrice = 0m;
                if (!reader.IsDBNull(3))
                {
                    object raw = reader.GetValue(3);
                    // Uses the invariant culture for text prices, so '1500.5' reads as 1500.5
                    // whatever the machine's locale.
                    fullPrice = Convert.ToDecimal(raw, CultureInfo.InvariantCulture);
                }

                // ---------- STATUS: accept string or int ----------
                string statusStr = reader.IsDBNull(4)
                    ? "0"
                    : reader.GetValue(4).ToString()?.Trim() ?? "0";

                PlotStatus status;
                // Digits map by value: 1 is Sold, 2 is Pending, and any other number, including
                // NULL read as '0', is Available. Names such as 'sold' or 'Pending' match without
                // regard to case. Unknown text becomes Available.
                if (int.TryParse(statusStr, out var statusInt))
                {
                    status = statusInt switch
                    {
                        (int)PlotStatus.Sold => PlotStatus.Sold,
                        (int)PlotStatus.Pending => PlotStatus.Pending,
                        _ => PlotStatus.Available
                    };
                }
                else
                {
                    if (!Enum.TryParse<PlotStatus>(statusStr, true, out status))
                        status = PlotStatus.Available;
                }
                // --------------------------------------------------

                string buyer = reader.IsDBNull(5) ? "" : reader.GetValue(5).ToString() ?? "";
                string notes = reader.IsDBNull(6) ? "" : reader.GetValue(6).ToString() ?? "";

                int? clientId = null;
                if (!reader.IsDBNull(7))
                {
                    object raw = reader.GetValue(7);
                    // An empty-text ClientId reads as no client instead of failing in
                    // Convert.ToInt32.
                    if (raw != null && raw != DBNull.Value && raw.ToString() != "")
                        clientId = Convert.ToInt32(raw);
                }

                list.Add(new PlotDto
                {
                    Id = id,
                    AreaId = areaIdVal,
                    Code = code,
                    FullPrice = fullPrice,
                    Status = status,
                    BuyerName = buyer,
                    Notes = notes,
                    ClientId = clientId
                });
            }

            return list;
        }

        // UPDATE PLOT
        public static void UpdatePlot(PlotDto plot)
        {
            // Overwrites a plot's editable fields by Id and restamps PlotsLastModified. AreaId is
            // not changed, and Status is written as its enum name, as InsertPlot does.
            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            var sql = @"
    UPDATE Plots
    SET Code              = @Code,
        FullPrice         = @FullPrice,
        Status            = @Status,
        BuyerName         = @BuyerName,
        Notes             = @Notes,
        ClientId          = @ClientId,
        PlotsLastModified = @LastModified
    WHERE Id = @Id;
";

            using var cmd = new SQLiteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@Code", plot.Code);
            cmd.Parameters.AddWithValue("@FullPrice", plot.FullPrice);
            cmd.Parameters.AddWithValue("@Status", plot.Status.ToString());
            cmd.Parameters.AddWithValue("@BuyerName", plot.BuyerName ?? string.Empty);
            cmd.Parameters.AddWithValue("@Notes", plot.Notes ?? string.Empty);
            cmd.Parameters.AddWithValue("@ClientId",
                plot.ClientId.HasValue ? (object)plot.ClientId.Value : DBNull.Value);

            var nowIso = NowIsoUtc();
            cmd.Parameters.AddWithValue("@LastModified", nowIso);
            cmd.Parameters.AddWithValue("@Id", plot.Id);

            cmd.ExecuteNonQuery();
        }

        // DELETE PLOT
        public static void DeletePlot(int plotId)
        {
            // Removes the plot row by Id outright. With foreign keys off, contracts that point at
            // it are not checked and stay in place, and the inner joins in the sales, receipt and
            // payment queries no longer return them.
            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            var sql = @"DELETE FROM Plots WHERE Id = @Id;";
            using var cmd = new SQLiteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@Id", plotId);
            cmd.ExecuteNonQuery();
        }

        // INSERT USER (returns new Id and sets its LastModified)
        public static int InsertUser(
            string fullName,
            string username,
            string email,
            string role,
            bool allowWebAccess,
            string passwordHash)
        {
            // Adds a user with the given hash stored as is and returns the new Id from
            // last_insert_rowid(). A Username already present violates the UNIQUE constraint and
            // throws.
            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            const string sql = @"
        INSERT INTO Users
            (FullName, Username, Email, Role, AllowWebAccess, PasswordHash, UsersLastModified)
        VALUES
            (@FullName, @Username, @Email, @Role, @AllowWebAccess, @PasswordHash, @LastModified);
        SELECT last_insert_rowid();
    ";

            using var cmd = new SQLiteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@FullName", fullName);
            cmd.Parameters.AddWithValue("@Username", username);
            cmd.Parameters.AddWithValue("@Email", email);
            cmd.Parameters.AddWithValue("@Role", role);
            cmd.Parameters.AddWithValue("@AllowWebAccess", allowWebAccess ? 1 : 0);
            cmd.Parameters.AddWithValue("@PasswordHash", passwordHash);
            cmd.Parameters.AddWithValue("@LastModified", NowIsoUtc());

            var newId = Convert.ToInt32(cmd.ExecuteScalar());
            return newId;
        }

        /// <summary>
        /// Delegates to the field-based InsertUser, then writes the new Id and a fresh stamp back
        /// into the passed object.
        /// </summary>
        public static int InsertUser(UserDto user)
        {
            var newId = InsertUser(
                user.FullName,
                user.Username,
                user.Email,
                user.Role,
                user.AllowWebAccess,
                user.PasswordHash
            );

            user.Id = newId;
            user.LastModified = NowIsoUtc(); // keeps in-memory object in sync

            return newId;
        }

        // UPDATE Client CODE
        public static void UpdateClientCode(int clientPkId, string clientCode)
        {
            // Sets only the text client code for a numeric Id. ClientsLastModified is left
            // unchanged.
            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            var sql = @"
        UPDATE Clients
        SET ClientId = @ClientId
        WHERE Id = @Id;";
            using var cmd = new SQLiteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@ClientId", clientCode);
            cmd.Parameters.AddWithValue("@Id", clientPkId);
            cmd.ExecuteNonQuery();
        }

        // UPDATE Contract CODE
        public static void UpdateContractCode(int contractPkId, string contractCode)
        {
            // Sets only the text contract code for a numeric Id. ClientContractsLastModified is
            // left unchanged.
            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            var sql = @"
        UPDATE ClientContracts
        SET ContractId = @ContractId
        WHERE Id = @Id;";
            using var cmd = new SQLiteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@ContractId", contractCode);
            cmd.Parameters.AddWithValue("@Id", contractPkId);
            cmd.ExecuteNonQuery();
        }

        // UPDATE USER
        public static void UpdateUser(UserDto user)
        {
            // Updates a user's profile fields and web-access flag by Id and restamps the row.
            // PasswordHash is changed only by UpdateUserPassword.
            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            const string sql = @"
        UPDATE Users
        SET FullName      = @FullName,
            Username      = @Username,
            Email         = @Email,
            Role          = @Role,
            AllowWebAccess = @AllowWebAccess,
            UsersLastModified = @LastModified
        WHERE Id = @Id;
    ";

            using var cmd = new SQLiteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@FullName", user.FullName);
            cmd.Parameters.AddWithValue("@Username", user.Username);
            cmd.Parameters.AddWithValue("@Email", user.Email);
            cmd.Parameters.AddWithValue("@Role", user.Role);
            cmd.Parameters.AddWithValue("@AllowWebAccess", user.AllowWebAccess ? 1 : 0);
            cmd.Parameters.AddWithValue("@LastModified", NowIsoUtc());
            cmd.Parameters.AddWithValue("@Id", user.Id);

            cmd.ExecuteNonQuery();
        }

        // UPDATE USER PASSWORD
        public static void UpdateUserPassword(int userId, string newPasswordHash)
        {
            // Stores the hash exactly as given and restamps the row. GetUserForLogin treats a
            // value that starts with $2 and has at least 50 characters as bcrypt, and compares
            // anything else as plain text.
            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            const string sql = @"
        UPDATE Users
        SET PasswordHash = @PasswordHash,
            UsersLastModified = @LastModified
        WHERE Id = @Id;
    ";

            using var cmd = new SQLiteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@PasswordHash", newPasswordHash);
            cmd.Parameters.AddWithValue("@LastModified", NowIsoUtc());
            cmd.Parameters.AddWithValue("@Id", userId);

            cmd.ExecuteNonQuery();
        }

        // READ USERS
        public static List<UserDto> GetUsers()
        {
            // Lists all users, newest Id first, stored hash included. AllowWebAccess is true only
            // for the value 1.
            var list = new List<UserDto>();

            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            const string sql = @"
        SELECT Id, FullName, Username, Email, Role, AllowWebAccess, PasswordHash, UsersLastModified
        FROM Users
        ORDER BY Id DESC;
    ";

            using var cmd = new SQLiteCommand(sql, conn);
            using var reader = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);

            while (reader.Read())
            {
                list.Add(new UserDto
                {
                    Id = reader.GetInt32(0),
                    FullName = reader.GetString(1),
                    Username = reader.GetString(2),
                    Email = reader.GetString(3),
                    Role = reader.GetString(4),
                    AllowWebAccess = reader.GetInt32(5) == 1,
                    PasswordHash = reader.GetString(6),
                    LastModified = reader.IsDBNull(7) ? null : reader.GetString(7)
                });
            }

            return list;
        }

        // GET USER FOR LOGIN (username OR email)
        public static UserDto? GetUserForLogin(string usernameOrEmail, string password)
        {
            // Finds the first user whose trimmed username or email equals the trimmed input,
            // ignoring ASCII case, then checks the password against the stored value. Returns null
            // when no user matches or the password is wrong.
            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            var sql = @"
    SELECT Id, FullName, Username, Email, Role, AllowWebAccess, PasswordHash
    FROM Users
    WHERE LOWER(TRIM(Username)) = LOWER(TRIM(@IdOrEmail))
       OR LOWER(TRIM(Email))    = LOWER(TRIM(@IdOrEmail))
    LIMIT 1;
";

            using var cmd = new SQLiteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@IdOrEmail", usernameOrEmail);

            using var reader = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);

            if (!reader.Read())
                return null;

            // DB value
            var dbHash = reader.IsDBNull(6) ? "" : reader.GetString(6);

            // A stored value that starts with $2 but is shorter than 50 characters falls to the
            // plain comparison.
            bool passwordOk;

            // NEW USERS → bcrypt
            if (!string.IsNullOrEmpty(dbHash) && dbHash.StartsWith("$2") && dbHash.Length >= 50)
            {
                // PHP uses $2y$, .NET expects $2a$/$2b$ — normalize if needed
                if (dbHash.StartsWith("$2y$"))
                    dbHash = "$2a$" + dbHash.Substring(4);

                try
                {
                    // Verify hashes the candidate with the salt and cost stored in the hash and
                    // compares the results. A malformed hash throws, and the catch turns that into
                    // a failed login.
                    passwordOk = BCrypt.Net.BCrypt.Verify(password, dbHash);
                }
                catch
                {
                    passwordOk = false;
                }
            }
            else
            {
                // OLD USERS → plaintext comparison (an empty stored password matches nothing)
                passwordOk = !string.IsNullOrWhiteSpace(dbHash) && string.Equals(
                    dbHash?.Trim() ?? "",
                    password?.Trim() ?? "",
                    StringComparison.Ordinal
                );
            }

            // Example: a stored 'abc ' and a typed ' abc' both trim to 'abc' and match in the
            // plain branch. A '$2y$' hash is rewritten to '$2a$' only for the check; the returned
            // PasswordHash is the original column value.
            if (!passwordOk)
                return null;

            // SUCCESS
            return new UserDto
            {
                Id             = reader.GetInt32(0),
                FullName       = reader.GetString(1),
                Username       = reader.GetString(2),
                Email          = reader.GetString(3),
                Role           = reader.GetString(4),
                AllowWebAccess = reader.GetInt32(5) == 1,
                PasswordHash   = reader.GetString(6)
            };
        }


        // INSERT CLIENT
        public static int InsertClient(ClientDto c)
        {
            // Adds a client with every field, including the text code and name parts, and returns
            // the new Id from last_insert_rowid(). Blank text becomes NULL, DateOfBirth is written
            // as yyyy-MM-dd, and CreatedAt takes the column default.
            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            const string sql = @"
    INSERT INTO Clients
    (FullName, Gender, DateOfBirth, MaritalStatus,
     Nationality, StateOfOrigin, Lga,
     Address, Phone, AltPhone, Email,
     NokName, NokRelationship, NokPhone, NokAddress,
     ClientId, Surname, FirstName, OtherName,
     ClientsLastModified)
    VALUES
    (@FullName, @Gender, @DateOfBirth, @MaritalStatus,
     @Nationality, @StateOfOrigin, @Lga,
     @Address, @Phone, @AltPhone, @Email,
     @NokName, @NokRelationship, @NokPhone, @NokAddress,
     @ClientId, @Surname, @FirstName, @OtherName,
     @LastModified);
    SELECT last_insert_rowid();
";

            using var cmd = new SQLiteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@FullName", c.FullName);
            cmd.Parameters.AddWithValue("@Gender", string.IsNullOrWhiteSpace(c.Gender) ? (object)DBNull.Value : c.Gender);
            cmd.Parameters.AddWithValue("@DateOfBirth", c.DateOfBirth?.ToString("yyyy-MM-dd") ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@MaritalStatus", string.IsNullOrWhiteSpace(c.MaritalStatus) ? (object)DBNull.Value : c.MaritalStatus);
            cmd.Parameters.AddWithValue("@Nationality", string.IsNullOrWhiteSpace(c.Nationality) ? (object)DBNull.Value : c.Nationality);
            cmd.Parameters.AddWithValue("@StateOfOrigin", string.IsNullOrWhiteSpace(c.StateOfOrigin) ? (object)DBNull.Value : c.StateOfOrigin);
            cmd.Parameters.AddWithValue("@Lga", string.IsNullOrWhiteSpace(c.Lga) ? (object)DBNull.Value : c.Lga);
            cmd.Parameters.AddWithValue("@Address", string.IsNullOrWhiteSpace(c.Address) ? (object)DBNull.Value : c.Address);
            cmd.Parameters.AddWithValue("@Phone", string.IsNullOrWhiteSpace(c.Phone) ? (object)DBNull.Value : c.Phone);
            cmd.Parameters.AddWithValue("@AltPhone", string.IsNullOrWhiteSpace(c.AltPhone) ? (object)DBNull.Value : c.AltPhone);
            cmd.Parameters.AddWithValue("@Email", string.IsNullOrWhiteSpace(c.Email) ? (object)DBNull.Value : c.Email);
            cmd.Parameters.AddWithValue("@NokName", string.IsNullOrWhiteSpace(c.NokName) ? (object)DBNull.Value : c.NokName);
            cmd.Parameters.AddWithValue("@NokRelationship", string.IsNullOrWhiteSpace(c.NokRelationship) ? (object)DBNull.Value : c.NokRelationship);
            cmd.Parameters.AddWithValue("@NokPhone", string.IsNullOrWhiteSpace(c.NokPhone) ? (object)DBNull.Value : c.NokPhone);
            cmd.Parameters.AddWithValue("@NokAddress", string.IsNullOrWhiteSpace(c.NokAddress) ? (object)DBNull.Value : c.NokAddress);
            cmd.Parameters.AddWithValue("@ClientId", string.IsNullOrWhiteSpace(c.ClientId) ? (object)DBNull.Value : c.ClientId);
            cmd.Parameters.AddWithValue("@Surname", string.IsNullOrWhiteSpace(c.Surname) ? (object)DBNull.Value : c.Surname);
            cmd.Parameters.AddWithValue("@FirstName", string.IsNullOrWhiteSpace(c.FirstName) ? (object)DBNull.Value : c.FirstName);
            cmd.Parameters.AddWithValue("@OtherName", string.IsNullOrWhiteSpace(c.OtherName) ? (object)DBNull.Value : c.OtherName);

            var nowIso = NowIsoUtc();
            cmd.Parameters.AddWithValue("@LastModified", nowIso);

            var newId = Convert.ToInt32(cmd.ExecuteScalar());
            return newId;
        }

        // READ ALL CLIENTS (optional search)
        public static List<ClientSummaryDto> GetClients(string? search = null)
        {
            // Lists clients, newest CreatedAt first, with an optional filter. A blank search binds
            // NULL and matches every row; otherwise the text must appear inside FullName, Phone or
            // Email. SQLite's LIKE ignores ASCII case, and % or _ in the search text act as
            // wildcards.
            var list = new List<ClientSummaryDto>();

            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            var sql = @"
SELECT Id,
       ClientId,
       FullName,
       Phone,
       Email,
       CreatedAt,
       ClientsLastModified
FROM Clients 
WHERE (@search IS NULL OR 
       FullName LIKE '%' || @search || '%' OR 
       Phone   LIKE '%' || @search || '%' OR 
       Email   LIKE '%' || @search || '%')
ORDER BY CreatedAt DESC";

            using var cmd = new SQLiteCommand(sql, conn);

            if (string.IsNullOrWhiteSpace(search))
                cmd.Parameters.AddWithValue("@search", DBNull.Value);
            else
                cmd.Parameters.AddWithValue("@search", search);

            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // CreatedAt is parsed without a NULL check, relying on the NOT NULL column and its
                // CURRENT_TIMESTAMP default.
                list.Add(new ClientSummaryDto
                {
                    Id = r.GetInt32(0),
                    ClientId = r.IsDBNull(1) ? "" : r.GetString(1), // maps readable client code
                    FullName = r.GetString(2),
                    Phone = r.IsDBNull(3) ? "" : r.GetString(3),
                    Email = r.IsDBNull(4) ? "" : r.GetString(4),
                    CreatedAt = DateTime.Parse(r.GetString(5)),
                    LastModified = r.IsDBNull(6) ? null : r.GetString(6)
                });
            }

            return list;
        }

        // READ CLIENT PLOTS
        public static List<ClientPlotDto> GetClientPlots(int clientId, int? contractId = null)
        {
            // Lists a client's contracts, newest first, with area and plot code. Price and Status
            // are the contract's FinalPrice and Status, not the plot's. Passing contractId narrows
            // the list to that one contract.
            var list = new List<ClientPlotDto>();

            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            var sql = @"
        SELECT
            a.Name       AS AreaName,
            p.Code       AS PlotCode,
            c.FinalPrice AS Price,
            c.Status     AS Status,
            c.Id         AS ContractId
        FROM ClientContracts c
        JOIN Plots p   ON c.PlotId = p.Id
        JOIN Areas a   ON p.AreaId = a.Id
        WHERE c.ClientId = @ClientId
    ";

            // The filter clause and its parameter are added under the same condition, so the SQL
            // never names an unbound parameter.
            if (contractId.HasValue)
            {
                sql += " AND c.Id = @ContractId";
            }

            sql += " ORDER BY c.Id DESC;";

            using var cmd = new SQLiteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@ClientId", clientId);

            if (contractId.HasValue)
            {
                cmd.Parameters.AddWithValue("@ContractId", contractId.Value);
            }

            using var r = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);

            while (r.Read())
            {
                list.Add(new ClientPlotDto
                {
                    AreaName = r.GetString(0),
                    PlotCode = r.GetString(1),
                    Price = Convert.ToDecimal(r.GetDouble(2)),
                    Status = r.IsDBNull(3) ? string.Empty : r.GetString(3)
                });
            }

            return list;
        }

        // READ CLIENT PAYMENTS
        public static List<ClientPaymentDto> GetClientPayments(int clientId)
        {
            // Lists a client's non-deleted payments across all of their contracts, latest
            // PaymentDate first. Text order matches calendar order for dates in yyyy-MM-dd form.
            var list = new List<ClientPaymentDto>();

            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            var sql = @"
    SELECT pay.Id,
           pay.ContractId,
           pay.PaymentDate,
           pay.Amount,
           pay.Method,
           pay.Reference,
           pay.Notes,
           pay.InvoiceNumber
    FROM ClientPayments pay
    JOIN ClientContracts c ON pay.ContractId = c.Id
    WHERE c.ClientId = @ClientId AND pay.IsDeleted = 0
    ORDER BY pay.PaymentDate DESC;
";

            using var cmd = new SQLiteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@ClientId", clientId);

            using var r = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);

            while (r.Read())
            {
                list.Add(new ClientPaymentDto
                {
                    Id = r.GetInt32(0),
                    ContractId = r.GetInt32(1),
                    PaymentDate = DateTime.Parse(r.GetString(2)),
                    Amount = Convert.ToDecimal(r.GetDouble(3)),
                    Method = r.IsDBNull(4) ? "" : r.GetString(4),
                    Reference = r.IsDBNull(5) ? "" : r.GetString(5),
                    Notes = r.IsDBNull(6) ? "" : r.GetString(6),
                    InvoiceNumber = r.IsDBNull(7) ? "" : r.GetString(7)
                });
            }

            return list;
        }

        // READ CLIENT FINANCIAL SUMMARY
        public static ClientFinancialSummaryDto GetClientFinancialSummary(int clientId)
        {
            // Builds the client's totals from three queries on one connection: contract count and
            // value, the paid total, and the plan of the newest contract. Example: contracts of
            // 300000 and 200000 with 150000 paid give TotalPlots 2, TotalValue 500000 and
            // Outstanding 350000. A client with no contracts gets zeros and the 'Full' plan.
            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            // 1) Total contracts + value
            int totalPlots = 0;
            decimal totalValue = 0m;

            const string sqlContracts = @"
        SELECT COUNT(*),
               IFNULL(SUM(FinalPrice), 0)
        FROM ClientContracts
        WHERE ClientId = @ClientId;
    ";

            using (var cmd = new SQLiteCommand(sqlContracts, conn))
            {
                cmd.Parameters.AddWithValue("@ClientId", clientId);
                using (var r = cmd.ExecuteReader())
                {
                    if (r.Read())
                    {
                        totalPlots = r.IsDBNull(0) ? 0 : r.GetInt32(0);
                        totalValue = r.IsDBNull(1) ? 0m : Convert.ToDecimal(r.GetDouble(1));
                    }
                }
            }

            // 2) Total payments
            decimal paid = 0m;
            const string sqlPayments = @"
        SELECT IFNULL(SUM(pay.Amount), 0)
        FROM ClientPayments pay
        JOIN ClientContracts c ON pay.ContractId = c.Id
        WHERE c.ClientId = @ClientId AND pay.IsDeleted = 0;
    ";

            using (var cmd = new SQLiteCommand(sqlPayments, conn))
            {
                cmd.Parameters.AddWithValue("@ClientId", clientId);
                var obj = cmd.ExecuteScalar();
                // IFNULL keeps the sum from being NULL, so obj is a number even when nothing was
                // paid.
                paid = obj == null ? 0m : Convert.ToDecimal(obj);
            }

            // Clamped at zero, so overpayment shows 0 outstanding.
            decimal outstanding = totalValue - paid;
            if (outstanding < 0) outstanding = 0m;

            // 3) Plan snapshot
            string planType = "Full";
            int planMonths = 0;
            decimal monthlyAmount = 0m;

            // Only the most recent contract, the one with the highest Id, supplies the plan
            // fields, even when the client has several contracts on different plans.
            const string sqlPlan = @"
        SELECT PlanType, PlanMonths, MonthlyAmount
        FROM ClientContracts
        WHERE ClientId = @ClientId
        ORDER BY Id DESC
        LIMIT 1;
    ";

            using (var cmd = new SQLiteCommand(sqlPlan, conn))
            {
                cmd.Parameters.AddWithValue("@ClientId", clientId);
                using (var r = cmd.ExecuteReader())
                {
                    if (r.Read())
                    {
                        planType = r.IsDBNull(0) ? "Full" : r.GetString(0);
                        planMonths = r.IsDBNull(1) ? 0 : r.GetInt32(1);
                        monthlyAmount = r.IsDBNull(2) ? 0m : Convert.ToDecimal(r.GetDouble(2));
                    }
                }
            }

            return new ClientFinancialSummaryDto
            {
                TotalPlots = totalPlots,
                TotalValue = totalValue,
                AmountPaid = paid,
                Outstanding = outstanding,
                PlanType = planType,
                PlanMonths = planMonths,
                MonthlyAmount = monthlyAmount
            };
        }

        // GET DISCOUNTS
        public static List<DiscountDto> GetDiscounts()
        {
            // Lists all discounts, newest Id first, with dates parsed back from text. IsActive is
            // true only when the stored value is 1, and a NULL TimesUsed reads as 0.
            var list = new List<DiscountDto>();

            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            const string sql = @"
        SELECT Id, Name, Code, Type,
               PercentageValue, AmountValue,
               StartDate, EndDate,
               MaxUses, TimesUsed, IsActive,
               DiscountsLastModified
        FROM Discounts
        ORDER BY Id DESC;
    ";

            using var cmd = new SQLiteCommand(sql, conn);
            using var r = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);

            while (r.Read())
            {
                list.Add(new DiscountDto
                {
                    Id = r.GetInt32(0),
                    Name = r.GetString(1),
                    Code = r.GetString(2),
                    Type = r.GetString(3),
                    PercentageValue = r.IsDBNull(4) ? (decimal?)null : Convert.ToDecimal(r.GetDouble(4)),
                    AmountValue = r.IsDBNull(5) ? (decimal?)null : Convert.ToDecimal(r.GetDouble(5)),
                    StartDate = r.IsDBNull(6) ? (DateTime?)null : DateTime.Parse(r.GetString(6)),
                    EndDate = r.IsDBNull(7) ? (DateTime?)null : DateTime.Parse(r.GetString(7)),
                    MaxUses = r.IsDBNull(8) ? (int?)null : r.GetInt32(8),
                    TimesUsed = r.IsDBNull(9) ? 0 : r.GetInt32(9),
                    IsActive = !r.IsDBNull(10) && r.GetInt32(10) == 1,
                    LastModified = r.IsDBNull(11) ? null : r.GetString(11)
                });
            }

            return list;
        }

        // INSERT CLIENT CONTRACT
        public static int InsertClientContract(
            int clientId,
            int plotId,
            decimal originalPrice,
            string? discountCode,
            string? discountType,
            decimal? discountValue,
            decimal discountAmount,
            decimal finalPrice,
            string planType,
            int planMonths,
            decimal monthlyAmount,
            string? contractId)
        {
            // Adds a contract and returns its new Id. Status and CreatedAt come from the column
            // defaults, 'Active' and CURRENT_TIMESTAMP. The discount code, type and value become
            // NULL when absent, while DiscountAmount is always written, zero included.
            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            const string sql = @"
        INSERT INTO ClientContracts
        (ClientId, PlotId,
         OriginalPrice, DiscountCode, DiscountType, DiscountValue, DiscountAmount, FinalPrice,
         PlanType, PlanMonths, MonthlyAmount, ContractId,
         ClientContractsLastModified)
        VALUES
        (@ClientId, @PlotId,
         @OriginalPrice, @DiscountCode, @DiscountType, @DiscountValue, @DiscountAmount, @FinalPrice,
         @PlanType, @PlanMonths, @MonthlyAmount, @ContractId,
         @LastModified);
        SELECT last_insert_rowid();
    ";

            using var cmd = new SQLiteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@ClientId", clientId);
            cmd.Parameters.AddWithValue("@PlotId", plotId);
            cmd.Parameters.AddWithValue("@OriginalPrice", originalPrice);
            cmd.Parameters.AddWithValue("@DiscountCode",
                string.IsNullOrWhiteSpace(discountCode) ? (object)DBNull.Value : discountCode);
            cmd.Parameters.AddWithValue("@DiscountType",
                string.IsNullOrWhiteSpace(discountType) ? (object)DBNull.Value : discountType);
            cmd.Parameters.AddWithValue("@DiscountValue",
                discountValue.HasValue ? discountValue.Value : (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@DiscountAmount", discountAmount);
            cmd.Parameters.AddWithValue("@FinalPrice", finalPrice);
            cmd.Parameters.AddWithValue("@PlanType", planType);
            // A plan of 0 months or fewer stores both PlanMonths and MonthlyAmount as NULL.
            // planMonths 0 with monthlyAmount 5000 keeps no monthly amount, while planMonths 12
            // keeps 12 and 5000.
            cmd.Parameters.AddWithValue("@PlanMonths", planMonths > 0 ? planMonths : (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@MonthlyAmount", planMonths > 0 ? monthlyAmount : (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@ContractId",
                string.IsNullOrWhiteSpace(contractId) ? (object)DBNull.Value : contractId);

            var nowIso = NowIsoUtc();
            cmd.Parameters.AddWithValue("@LastModified", nowIso);

            var newId = Convert.ToInt32(cmd.ExecuteScalar());
            return newId;
        }

        // INSERT DISCOUNT
        public static void InsertDiscount(DiscountDto d)
        {
            // Adds a discount with TimesUsed fixed at 0 and dates written as yyyy-MM-dd. A Code
            // already in the table violates the UNIQUE constraint and throws.
            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            const string sql = @"
    INSERT INTO Discounts
    (Name, Code, Type, PercentageValue, AmountValue,
     StartDate, EndDate, MaxUses, TimesUsed, IsActive, DiscountsLastModified)
    VALUES
    (@Name, @Code, @Type, @PercentageValue, @AmountValue,
     @StartDate, @EndDate, @MaxUses, 0, @IsActive, @LastModified);
";

            using var cmd = new SQLiteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@Name", d.Name);
            cmd.Parameters.AddWithValue("@Code", d.Code);
            cmd.Parameters.AddWithValue("@Type", d.Type);
            cmd.Parameters.AddWithValue("@PercentageValue", (object?)d.PercentageValue ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@AmountValue", (object?)d.AmountValue ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@StartDate", d.StartDate?.ToString("yyyy-MM-dd") ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@EndDate", d.EndDate?.ToString("yyyy-MM-dd") ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@MaxUses", (object?)d.MaxUses ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@IsActive", d.IsActive ? 1 : 0);

            var nowIso = NowIsoUtc();
            cmd.Parameters.AddWithValue("@LastModified", nowIso);

            cmd.ExecuteNonQuery();
        }

        // UPDATE DISCOUNT
        public static void UpdateDiscount(DiscountDto d)
        {
            // Overwrites a discount's editable fields by Id and restamps the row. TimesUsed is not
            // touched, so the usage counted so far survives an edit.
            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            const string sql = @"
                UPDATE Discounts SET
                    Name = @Name,
                    Code = @Code,
                    Type = @Type,
                    PercentageValue = @PercentageValue,
                    AmountValue = @AmountValue,
                    StartDate = @StartDate,
                    EndDate = @EndDate,
                    MaxUses = @MaxUses,
                    IsActive = @IsActive,
                    DiscountsLastModified = @LastModified
                WHERE Id = @Id;
            ";

            using var cmd = new SQLiteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@Name", d.Name);
            cmd.Parameters.AddWithValue("@Code", d.Code);
            cmd.Parameters.AddWithValue("@Type", d.Type);
            cmd.Parameters.AddWithValue("@PercentageValue", (object?)d.PercentageValue ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@AmountValue", (object?)d.AmountValue ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@StartDate", d.StartDate?.ToString("yyyy-MM-dd") ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@EndDate", d.EndDate?.ToString("yyyy-MM-dd") ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@MaxUses", (object?)d.MaxUses ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@IsActive", d.IsActive ? 1 : 0);
            cmd.Parameters.AddWithValue("@LastModified", NowIsoUtc());
            cmd.Parameters.AddWithValue("@Id", d.Id);

            cmd.ExecuteNonQuery();
        }

        // GET DISCOUNT BY CODE
        public static DiscountDto? GetDiscountByCode(string code)
        {
            // Looks a discount up by exact Code, which SQLite compares case-sensitively by
            // default, and returns null when none matches. The row comes back whatever its
            // IsActive flag, dates or usage count hold; none of these are checked here.
            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            const string sql = @"
                SELECT Id, Name, Code, Type,
                       PercentageValue, AmountValue,
                       StartDate, EndDate,
                       MaxUses, TimesUsed, IsActive
                FROM Discounts
                WHERE Code = @Code;
            ";

            using var cmd = new SQLiteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@Code", code);

            using var r = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
            if (!r.Read())
                return null;

            return new DiscountDto
            {
                Id = r.GetInt32(0),
                Name = r.GetString(1),
                Code = r.GetString(2),
                Type = r.GetString(3),
                PercentageValue = r.IsDBNull(4) ? (decimal?)null : Convert.ToDecimal(r.GetDouble(4)),
                AmountValue = r.IsDBNull(5) ? (decimal?)null : Convert.ToDecimal(r.GetDouble(5)),
                StartDate = r.IsDBNull(6) ? (DateTime?)null : DateTime.Parse(r.GetString(6)),
                EndDate = r.IsDBNull(7) ? (DateTime?)null : DateTime.Parse(r.GetString(7)),
                MaxUses = r.IsDBNull(8) ? (int?)null : r.GetInt32(8),
                TimesUsed = r.IsDBNull(9) ? 0 : r.GetInt32(9),
                IsActive = !r.IsDBNull(10) && r.GetInt32(10) == 1
            };
        }

        // INSERT CLIENT PAYMENT
        public static void InsertClientPayment(ClientPaymentDto p)
        {
            // Records a payment against a contract, with the date reduced to yyyy-MM-dd. IsDeleted
            // defaults to 0 and CreatedAt to CURRENT_TIMESTAMP, while InvoiceNumber, Uuid and
            // LastModified stay NULL.
            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            const string sql = @"
        INSERT INTO ClientPayments
        (ContractId, PaymentDate, Amount, Method, Reference, Notes)
        VALUES
        (@ContractId, @PaymentDate, @Amount, @Method, @Reference, @Notes);
    ";

            using var cmd = new SQLiteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@ContractId", p.ContractId);
            cmd.Parameters.AddWithValue("@PaymentDate", p.PaymentDate.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@Amount", p.Amount);
            cmd.Parameters.AddWithValue("@Method", string.IsNullOrWhiteSpace(p.Method) ? (object)DBNull.Value : p.Method);
            cmd.Parameters.AddWithValue("@Reference", string.IsNullOrWhiteSpace(p.Reference) ? (object)DBNull.Value : p.Reference);
            cmd.Parameters.AddWithValue("@Notes", string.IsNullOrWhiteSpace(p.Notes) ? (object)DBNull.Value : p.Notes);

            cmd.ExecuteNonQuery();
        }

        // LATEST ACTIVE CONTRACT FOR CLIENT
        public static int? GetLatestActiveContractIdForClient(int clientId)
        {
            // Returns the highest-Id contract of the client whose Status is exactly 'Active', case
            // included, or null when there is none.
            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            const string sql = @"
        SELECT Id
        FROM ClientContracts
        WHERE ClientId = @ClientId AND Status = 'Active'
        ORDER BY Id DESC
        LIMIT 1;
    ";

            using var cmd = new SQLiteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@ClientId", clientId);

            var obj = cmd.ExecuteScalar();
            if (obj == null || obj == DBNull.Value)
                return null;

            return Convert.ToInt32(obj);
        }

        // READ PAYMENTS WITH DETAILS
        public static List<PaymentRowDto> GetPaymentsWithDetails()
        {
            // Lists all non-deleted payments, newest date first, with client, area and plot joined
            // in. Payments whose contract chain is incomplete drop out of the inner joins.
            var list = new List<PaymentRowDto>();

            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            const string sql = @"
        SELECT 
            pay.Id,            -- 0
            pay.PaymentDate,   -- 1
            pay.Amount,        -- 2
            pay.Method,        -- 3
            pay.Reference,     -- 4
            pay.InvoiceNumber, -- 5
            cli.FullName,      -- 6
            a.Name,            -- 7
            p.Code             -- 8
        FROM ClientPayments pay
        JOIN ClientContracts c ON pay.ContractId = c.Id
        JOIN Clients cli       ON c.ClientId     = cli.Id
        JOIN Plots p           ON c.PlotId       = p.Id
        JOIN Areas a           ON p.AreaId       = a.Id
        WHERE pay.IsDeleted = 0
        ORDER BY pay.PaymentDate DESC;
    ";

            using var cmd = new SQLiteCommand(sql, conn);
            using var r = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);

            while (r.Read())
            {
                var dateStr = r.GetString(1);
                // An unreadable date becomes DateTime.MinValue instead of throwing, so one bad row
                // does not stop the list.
                if (!DateTime.TryParse(dateStr, out var paymentDate))
                    paymentDate = DateTime.MinValue;

                decimal amount = Convert.ToDecimal(r.GetDouble(2));

                list.Add(new PaymentRowDto
                {
                    Id = r.GetInt32(0),
                    PaymentDate = paymentDate,
                    Amount = amount,
                    Method = r.IsDBNull(3) ? "" : r.GetString(3),
                    Reference = r.IsDBNull(4) ? "" : r.GetString(4),
                    InvoiceNumber = r.IsDBNull(5) ? "" : r.GetString(5),
                    ClientName = r.IsDBNull(6) ? "" : r.GetString(6),
                    AreaName = r.IsDBNull(7) ? "" : r.GetString(7),
                    PlotCode = r.IsDBNull(8) ? "" : r.GetString(8)
                });
            }

            return list;
        }

        // TOTAL CONTRACTS VALUE
        public static decimal GetTotalContractsFinalPrice()
        {
            // Sums FinalPrice over every contract, whatever its status; IFNULL gives 0 for an
            // empty table.
            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();
            using var cmd = new SQLiteCommand(
                "SELECT IFNULL(SUM(FinalPrice), 0) FROM ClientContracts;", conn);
            var result = cmd.ExecuteScalar();

            return (result == null || result == DBNull.Value)
                ? 0m
                : Convert.ToDecimal(result);
        }

        // TOTAL PAYMENTS
        public static decimal GetTotalPaymentsAmount()
        {
            // Sums only the payments not marked as deleted.
            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();
            using var cmd = new SQLiteCommand(
                "SELECT IFNULL(SUM(Amount), 0) FROM ClientPayments WHERE IsDeleted = 0;", conn);
            var result = cmd.ExecuteScalar();

            return (result == null || result == DBNull.Value)
                ? 0m
                : Convert.ToDecimal(result);
        }

        // HELPER METHODS FOR OLD DB TYPE ISSUES
        internal static decimal ParseDecimal(string? s)
        {
	        // Blank and unparsable text both give 0. NumberStyles.Any also allows signs, thousands
	        // separators, exponents and the invariant currency sign, so '1,250,000.00' gives
	        // 1250000.00 and '1e3' gives 1000.
	        if (string.IsNullOrWhiteSpace(s)) return 0m;
	        decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var val);
	        return val;
        }

        internal static decimal? ParseNullableDecimal(string? s)
        {
	        // Parses the same way as ParseDecimal, but blank or unparsable text gives null, which
	        // lets callers store NULL instead of 0.
	        if (string.IsNullOrWhiteSpace(s)) return null;
	        if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var val))
		        return val;
	        return null;
        }
        
        internal static decimal ReadDecimal(SQLiteDataReader r, int index)
        {
            // Reads a money cell whatever type SQLite hands back. NULL gives 0, numeric types are
            // cast directly (a REAL 1500.75 gives 1500.75m), and anything else, such as the text
            // '1500.75', goes through Convert.ToDecimal with the invariant culture.
            if (r.IsDBNull(index))
                return 0m;

            object val = r.GetValue(index);

            // Fast paths
            if (val is decimal d)        return d;
            if (val is double  db)   return (decimal)db;
            if (val is float   fl)   return (decimal)fl;
            if (val is long    lg)   return (decimal)lg;
            if (val is int     iv)   return (decimal)iv;

            // Last-ditch: convert safely
            return Convert.ToDecimal(val, CultureInfo.InvariantCulture);
        }        
    }
}
