/*
 * Keeps the local SQLite Clients table and a remote portal endpoint in step, in two phases run in
 * a fixed order. First every local client row is read into DTOs and posted to the server as one
 * JSON array. Then the server's full client list is fetched and merged back into the local table.
 * The merge keeps, per Id, whichever row has the later ordinal timestamp string, and it runs
 * inside one transaction. A failed push throws before the pull starts, and each step is written to
 * the optional log callback.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace IxlaVel.Desktop.Data.Sync
{
    public class ClientsSync
    {
        /// <summary>
        /// Supplied by the caller and used for both the push POST and the pull GET; it is not
        /// disposed here.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// Each of the two database helpers opens and disposes its own connection from this string,
        /// so no connection stays open between phases.
        /// </summary>
        private readonly string _connectionString;
        private readonly Action<string> _log;

        /// <summary>
        /// A null log is replaced by a no-op delegate, so Log can call _log without a null check.
        /// </summary>
        public ClientsSync(HttpClient http, string connectionString, Action<string>? log = null)
        {
            _http = http;
            _connectionString = connectionString;
            _log = log ?? (_ => { });
        }

        /// <summary>
        /// Prefixes each message with local wall-clock time, not UTC, unlike the timestamps written
        /// to the database.
        /// </summary>
        private void Log(string message) => _log($"[{DateTime.Now:HH:mm:ss}] {message}");

        /// <summary>
        /// Built on every access from the shared portal base URL; callers append a direction query
        /// value to pick push or pull on the same script.
        /// </summary>
        private static string ApiUrl => Database.PortalBaseUrl + "/api/syncClients.php";

        /// <summary>
        /// Used only as the last fallback for a server row's LastModified when both LastModified
        /// and CreatedAt are blank.
        /// </summary>
        private string NowIsoUtc() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);

        // Main entry point: push local → server, pull server → local
        public async Task SyncAsync()
        {
            Log("Syncing clients...");

            // ---------- PUSH ----------
            var localClients = GetLocalClientsForSync();
            
            // With an empty table no request is sent at all, and the method goes straight to the
            // pull.
            if (localClients.Count > 0)
            {
                Log($"Found {localClients.Count} local clients. Sending to server...");

                var json    = JsonSerializer.Serialize(localClients);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

              // The whole table goes in one request, so the body grows with the number of clients.
              var response = await _http.PostAsync($"{ApiUrl}?direction=push", content);
                var resultText = await response.Content.ReadAsStringAsync();

                Log($"Clients PUSH HTTP {(int)response.StatusCode} {response.StatusCode}");
                Log("Server response (clients push): " + resultText);

                // The body was already logged above, so the server's error text can still be read
                // in the log after this throws; the pull is then skipped.
                if (!response.IsSuccessStatusCode)
                    throw new Exception($"Clients push failed: {response.StatusCode}");
            }
            else
            {
                Log("No local clients to push.");
            }

            // ---------- PULL ----------
            Log("Pulling clients from server...");

            // The pull runs even when nothing was pushed, so a new install can fill an empty local
            // table.
            var pullResponse = await _http.GetAsync($"{ApiUrl}?direction=pull");
            var pullText     = await pullResponse.Content.ReadAsStringAsync();

            Log($"Clients PULL HTTP {(int)pullResponse.StatusCode} {pullResponse.StatusCode}");
            Log("Server response (clients pull): " + pullText);

            // This check sits outside the try below, so an HTTP failure surfaces as this plain
            // exception rather than the parse or store wrapper.
            if (!pullResponse.IsSuccessStatusCode)
                throw new Exception($"Clients pull failed: {pullResponse.StatusCode}");

            try
            {
                // Case-insensitive matching lets lowercase JSON keys such as "fullName" bind to
                // the PascalCase DTO properties.
                var serverClients = JsonSerializer.Deserialize<List<ClientSyncDto>>(
                    pullText,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                // A JSON "null" body deserialises to null and "[]" to an empty list; both only log
                // and leave the local table untouched.
                if (serverClients != null && serverClients.Count > 0)
                {
                    Log($"Received {serverClients.Count} clients from server. Updating local DB...");
                    UpsertClientsFromServer(serverClients);
                    Log("Local clients updated from server.");
                }
                else
                {
                    Log("No clients received from server.");
                }
            }
            catch (Exception ex)
            {
                // Wraps both JSON errors and SQLite errors from the upsert, keeping the original
                // as InnerException; the upsert has already rolled back by then.
                throw new Exception("Failed to parse or store clients from server: " + ex.Message, ex);
            }
        }

        // Load all local clients into a DTO list
        private List<ClientSyncDto> GetLocalClientsForSync()
        {
            // Holds every row in memory before serialising, so memory use scales with table size.
            var list = new List<ClientSyncDto>();

            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();

            // Column order here fixes the ordinal indexes 0 to 21 read below; adding or moving a
            // column means renumbering every GetString call.
            using var cmd = new SQLiteCommand(@"
        SELECT
            Id,
            ClientId,
            Surname,
            FirstName,
            OtherName,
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
            ClientsLastModified
        FROM Clients
        ORDER BY Id;
    ", conn);

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Id is read with no null check, so it must be non-null in every row, while
                // FullName maps NULL to an empty string to match the DTO's non-null default.
                var dto = new ClientSyncDto
                {
                    Id = reader.GetInt32(0),
                    ClientId            = reader.IsDBNull(1)  ? null : reader.GetString(1),
                    Surname             = reader.IsDBNull(2)  ? null : reader.GetString(2),
                    FirstName           = reader.IsDBNull(3)  ? null : reader.GetString(3),
                    OtherName           = reader.IsDBNull(4)  ? null : reader.GetString(4),
                    FullName            = reader.IsDBNull(5)  ? "" : reader.GetString(5),
                    Gender              = reader.IsDBNull(6)  ? null : reader.GetString(6),
                    DateOfBirth         = reader.IsDBNull(7)  ? null : reader.GetString(7),
                    MaritalStatus       = reader.IsDBNull(8)  ? null : reader.GetString(8),
                    Nationality         = reader.IsDBNull(9)  ? null : reader.GetString(9),
                    StateOfOrigin       = reader.IsDBNull(10) ? null : reader.GetString(10),
                    Lga                 = reader.IsDBNull(11) ? null : reader.GetString(11),
                    Address             = reader.IsDBNull(12) ? null : reader.GetString(12),
                    Phone               = reader.IsDBNull(13) ? null : reader.GetString(13),
                    AltPhone            = reader.IsDBNull(14) ? null : reader.GetString(14),
                    Email               = reader.IsDBNull(15) ? null : reader.GetString(15),
                    NokName             = reader.IsDBNull(16) ? null : reader.GetString(16),
                    NokRelationship     = reader.IsDBNull(17) ? null : reader.GetString(17),
                    NokPhone            = reader.IsDBNull(18) ? null : reader.GetString(18),
                    NokAddress          = reader.IsDBNull(19) ? null : reader.GetString(19),
                    CreatedAt           = reader.IsDBNull(20) ? null : reader.GetString(20),
                    LastModified        = reader.IsDBNull(21) ? null : reader.GetString(21)
                };

                list.Add(dto);
            }

            return list;
        }

        // Upsert clients received from server into local Clients, with LWW logic
        private void UpsertClientsFromServer(List<ClientSyncDto> clients)
        {
            // Guards direct calls; SyncAsync already skips this method for null or empty lists.
            if (clients == null || clients.Count == 0) return;

            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();

            // Lets writes wait up to 5000 ms for another connection's lock instead of failing at
            // once with a busy error.
            using (var pragma = new SQLiteCommand("PRAGMA busy_timeout = 5000;", conn))
                pragma.ExecuteNonQuery();

            // All rows commit together or none do, so a failure part-way leaves the table as it
            // was before the pull.
            using var tx = conn.BeginTransaction();
            try
            {
                // Both commands are prepared once and reused for every row, with parameters
                // cleared and rebound each time.
                using var getLocalCmd = new SQLiteCommand(@"
                SELECT ClientsLastModified
                FROM Clients
                WHERE Id = @Id;
            ", conn, tx);

                // On insert a missing CreatedAt becomes CURRENT_TIMESTAMP; on update the COALESCE
                // keeps the existing local CreatedAt when the server sent none, while every other
                // column is overwritten, including with NULL.
                using var upsertCmd = new SQLiteCommand(@"
                INSERT INTO Clients
                (Id, ClientId, Surname, FirstName, OtherName,
                 FullName, Gender, DateOfBirth, MaritalStatus, Nationality,
                 StateOfOrigin, Lga, Address, Phone, AltPhone, Email,
                 NokName, NokRelationship, NokPhone, NokAddress,
                 CreatedAt, ClientsLastModified)
                VALUES
                (@Id, @ClientId, @Surname, @FirstName, @OtherName,
                 @FullName, @Gender, @DateOfBirth, @MaritalStatus, @Nationality,
                 @StateOfOrigin, @Lga, @Address, @Phone, @AltPhone, @Email,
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
            ", conn, tx);

                // Rows are handled one by one in list order, so if the list holds the same Id
                // twice, the later entry is compared against what the earlier one wrote.
                foreach (var c in clients)
                {
                    // normalise timestamp from server (or fallback)
                    var serverLastModified = c.LastModified;
                    // Fallback chain: LastModified, then CreatedAt, then the current UTC time, so
                    // the value written to ClientsLastModified is never blank.
                    if (string.IsNullOrWhiteSpace(serverLastModified))
                    {
                        serverLastModified = !string.IsNullOrWhiteSpace(c.CreatedAt)
                            ? c.CreatedAt
                            : NowIsoUtc();
                    }

                    // ----- last-write-wins on ClientsLastModified -----
                    string? localLastModified = null;

                    // The Id parameter is cleared and rebound each pass because the command object
                    // is reused for every row.
                    getLocalCmd.Parameters.Clear();
                    getLocalCmd.Parameters.AddWithValue("@Id", c.Id);

                    // Returns null when no local row has this Id, which leaves localLastModified
                    // null so the server row is always inserted.
                    var resultObj = getLocalCmd.ExecuteScalar();
                    if (resultObj != null && resultObj != DBNull.Value)
                        localLastModified = Convert.ToString(resultObj);

                    // If local is newer or equal, skip this server row
                    if (!string.IsNullOrWhiteSpace(localLastModified) &&
                        string.Compare(localLastModified, serverLastModified, StringComparison.Ordinal) >= 0)
                    {
                        // The comparison is an ordinal string compare, not a date parse: with
                        // equal formats, a local "…T10:05:00Z" against a server "…T10:00:00Z"
                        // compares greater, so the local row is kept; equal strings are kept too,
                        // and a blank local value never wins.
                        continue;
                    }

                    // ----- upsert server version -----
                    upsertCmd.Parameters.Clear();
                    // From here the server row wins and replaces every local column for this Id.
                    upsertCmd.Parameters.AddWithValue("@Id",            c.Id);
                    // Blank or whitespace-only text is stored as NULL rather than an empty string,
                    // which applies to every optional column below.
                    upsertCmd.Parameters.AddWithValue("@ClientId",      string.IsNullOrWhiteSpace(c.ClientId) ? (object)DBNull.Value : c.ClientId);
                    upsertCmd.Parameters.AddWithValue("@Surname",       string.IsNullOrWhiteSpace(c.Surname) ? (object)DBNull.Value : c.Surname);
                    upsertCmd.Parameters.AddWithValue("@FirstName",     string.IsNullOrWhiteSpace(c.FirstName) ? (object)DBNull.Value : c.FirstName);
                    upsertCmd.Parameters.AddWithValue("@OtherName",     string.IsNullOrWhiteSpace(c.OtherName) ? (object)DBNull.Value : c.OtherName);
                    // FullName is the one text column never set to NULL; null becomes an empty
                    // string, matching the read side.
                    upsertCmd.Parameters.AddWithValue("@FullName",      c.FullName ?? string.Empty);
                    upsertCmd.Parameters.AddWithValue("@Gender",        string.IsNullOrWhiteSpace(c.Gender) ? (object)DBNull.Value : c.Gender);
                    upsertCmd.Parameters.AddWithValue("@DateOfBirth",   string.IsNullOrWhiteSpace(c.DateOfBirth) ? (object)DBNull.Value : c.DateOfBirth);
                    upsertCmd.Parameters.AddWithValue("@MaritalStatus", string.IsNullOrWhiteSpace(c.MaritalStatus) ? (object)DBNull.Value : c.MaritalStatus);
                    upsertCmd.Parameters.AddWithValue("@Nationality",   string.IsNullOrWhiteSpace(c.Nationality) ? (object)DBNull.Value : c.Nationality);
                    upsertCmd.Parameters.AddWithValue("@StateOfOrigin", string.IsNullOrWhiteSpace(c.StateOfOrigin) ? (object)DBNull.Value : c.StateOfOrigin);
                    upsertCmd.Parameters.AddWithValue("@Lga",           string.IsNullOrWhiteSpace(c.Lga) ? (object)DBNull.Value : c.Lga);
                    upsertCmd.Parameters.AddWithValue("@Address",       string.IsNullOrWhiteSpace(c.Address) ? (object)DBNull.Value : c.Address);
                    upsertCmd.Parameters.AddWithValue("@Phone",         string.IsNullOrWhiteSpace(c.Phone) ? (object)DBNull.Value : c.Phone);
                    upsertCmd.Parameters.AddWithValue("@AltPhone",      string.IsNullOrWhiteSpace(c.AltPhone) ? (object)DBNull.Value : c.AltPhone);
                    upsertCmd.Parameters.AddWithValue("@Email",         string.IsNullOrWhiteSpace(c.Email) ? (object)DBNull.Value : c.Email);
                    upsertCmd.Parameters.AddWithValue("@NokName",       string.IsNullOrWhiteSpace(c.NokName) ? (object)DBNull.Value : c.NokName);
                    upsertCmd.Parameters.AddWithValue("@NokRelationship", string.IsNullOrWhiteSpace(c.NokRelationship) ? (object)DBNull.Value : c.NokRelationship);
                    upsertCmd.Parameters.AddWithValue("@NokPhone",      string.IsNullOrWhiteSpace(c.NokPhone) ? (object)DBNull.Value : c.NokPhone);
                    upsertCmd.Parameters.AddWithValue("@NokAddress",    string.IsNullOrWhiteSpace(c.NokAddress) ? (object)DBNull.Value : c.NokAddress);
                    // DBNull here is what makes the COALESCE in the SQL keep or default CreatedAt.
                    upsertCmd.Parameters.AddWithValue("@CreatedAt",     string.IsNullOrWhiteSpace(c.CreatedAt) ? (object)DBNull.Value : c.CreatedAt);
                    // Always the normalised value from above, so this parameter is never null.
                    upsertCmd.Parameters.AddWithValue("@LastModified",  serverLastModified);

                    upsertCmd.ExecuteNonQuery();
                }

                // Skipped rows make no writes, so committing with only skips changes nothing.
                tx.Commit();
            }
            catch
            {
                // Undoes every upsert from this call, then rethrows the original exception for
                // SyncAsync to wrap.
                tx.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Used both as the push payload and as the pull result shape, so its property names define
        /// the JSON keys the server sees and sends.
        /// </summary>
        public class ClientSyncDto
        {
            /// <summary>
            /// Is the shared key between local and server rows; the ON CONFLICT upsert and the
            /// timestamp lookup both match on it.
            /// </summary>
            public int Id { get; set; }

            public string? ClientId { get; set; }

            public string? Surname { get; set; }
            public string? FirstName { get; set; }
            public string? OtherName { get; set; }
            public string? Gender { get; set; }
            public string? DateOfBirth { get; set; }
            public string? MaritalStatus { get; set; }
            public string? Nationality { get; set; }
            public string? StateOfOrigin { get; set; }
            public string? Lga { get; set; }
            public string? Address { get; set; }
            public string? Phone { get; set; }
            public string? AltPhone { get; set; }
            public string? Email { get; set; }
            public string? NokName { get; set; }
            public string? NokRelationship { get; set; }
            public string? NokPhone { get; set; }
            public string? NokAddress { get; set; }
            /// <summary>
            /// Kept as strings throughout, so both timestamps are ordered by text comparison, never
            /// parsed.
            /// </summary>
            public string? CreatedAt { get; set; }
            /// <summary>
            /// Maps to the ClientsLastModified column on both read and write; the names differ
            /// between the DTO and the table.
            /// </summary>
            public string? LastModified { get; set; }
            /// <summary>
            /// Defaults to an empty string so it is never null, whether built from the database or
            /// deserialised from JSON without the key.
            /// </summary>
            public string FullName { get; set; } = "";
        }
    }
}
