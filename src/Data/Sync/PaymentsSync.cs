/*
 * Two-way sync of the ClientPayments table with the portal's payments endpoint. SyncAsync first
 * reads every local row into PaymentSyncDto objects and POSTs them as JSON with direction=push. It
 * then GETs direction=pull, deserializes the reply, and applies it in a single transaction. In
 * that transaction a server row is written only when the local LastModified is missing or sorts
 * before the server's. A failed push throws before the pull starts, and any parse or database
 * error during the pull is rethrown wrapped with the payments context.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace IxlaVel.Desktop.Data.Sync
{
    public class PaymentsSync
    {
        private readonly HttpClient _http;
        private readonly string _connectionString;
        private readonly Action<string> _log;

        /// <summary>
        /// Computed on each access, so a change to Database.PortalBaseUrl takes effect on the next
        /// request; push and pull use the same script and differ only in the direction query value.
        /// </summary>
        private static string ApiUrl => Database.PortalBaseUrl + "/api/syncPayments.php";

        public PaymentsSync(HttpClient http, string connectionString, Action<string> log)
        {
            _http = http;
            _connectionString = connectionString;
            // A null log callback becomes a no-op, so Log can be called unconditionally.
            _log = log ?? (_ => { });
        }

        private void Log(string message)
            => _log($"[{DateTime.Now:HH:mm:ss}] {message}");

        /// <summary>
        /// Fixed-width UTC format whose ordinal string order matches time order, which the
        /// LastModified comparison in UpsertPaymentsFromServer relies on.
        /// </summary>
        private string NowIsoUtc() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);

        public async Task SyncAsync()
        {
            Log("Syncing payments...");

            // 1) PUSH (do NOT update/delete local missing rows)
            var localPayments = GetLocalPaymentsForSync();
            // Every row is sent, including rows marked IsDeleted, and an empty table skips the
            // POST entirely but still pulls.
            if (localPayments.Count > 0)
            {
                Log($"Found {localPayments.Count} local payments. Sending to server...");

                // Serialized with default options, so JSON property names keep the PascalCase of
                // PaymentSyncDto.
                var payload = JsonSerializer.Serialize(localPayments);
                var content = new StringContent(payload, Encoding.UTF8, "application/json");

                var response = await _http.PostAsync(ApiUrl + "?direction=push", content);
                var resultText = await response.Content.ReadAsStringAsync();

                Log($"Payments PUSH HTTP {(int)response.StatusCode} {response.StatusCode}");
                Log("Server response (payments push): " + resultText);

                // The response body is logged before this check so a server error message is
                // visible even when the push fails.
                if (!response.IsSuccessStatusCode)
                    throw new Exception($"Payments push failed: {response.StatusCode}");
            }
            else
            {
                Log("No local payments to push.");
            }

            // 2) PULL (only upsert returned/changed rows locally)
            Log("Pulling payments from server...");
            var pullResponse = await _http.GetAsync(ApiUrl + "?direction=pull");
            var pullText = await pullResponse.Content.ReadAsStringAsync();

            Log($"Payments PULL HTTP {(int)pullResponse.StatusCode} {pullResponse.StatusCode}");
            Log("Server response (payments pull): " + pullText);

            if (!pullResponse.IsSuccessStatusCode)
                throw new Exception($"Payments pull failed: {pullResponse.StatusCode}");

            // The try block covers both deserialization and the database upsert, so a failure in
            // either surfaces as one wrapped exception carrying the original as InnerException.
            try
            {
                var serverPayments = JsonSerializer.Deserialize<List<PaymentSyncDto>>(
                    pullText,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                // A body of literal null deserializes to null and is treated the same as an empty
                // list.
                if (serverPayments != null && serverPayments.Count > 0)
                {
                    Log($"Received {serverPayments.Count} payments from server. Updating local DB...");
                    UpsertPaymentsFromServer(serverPayments);
                    Log("Local payments updated from server.");
                }
                else
                {
                    Log("No payments received from server.");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to parse or store payments from server: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Wire shape shared by push and pull. Amount travels as a string to avoid float rounding,
        /// PaymentDate defaults to an empty string rather than null, and IsDeleted is an integer
        /// flag.
        /// </summary>
        public class PaymentSyncDto
        {
            public int Id { get; set; }
            public string? Uuid { get; set; }

            public int ContractId { get; set; }
            public string? InvoiceNumber { get; set; }

            public string PaymentDate { get; set; } = "";

            public string? Amount { get; set; }
            public string? Method { get; set; }
            public string? Reference { get; set; }
            public string? Notes { get; set; }

            public int IsDeleted { get; set; }
            public string? LastModified { get; set; }
            public string? CreatedAt { get; set; }
        }

        /// <summary>
        /// Reads all ClientPayments rows ordered by Id. NULL text columns become null, except
        /// PaymentDate, which becomes an empty string, and IsDeleted, which becomes 0.
        /// </summary>
        private List<PaymentSyncDto> GetLocalPaymentsForSync()
        {
            var list = new List<PaymentSyncDto>();

            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();

                const string sql = @"
                SELECT
                    Id,
                    Uuid,
                    ContractId,
                    InvoiceNumber,
                    PaymentDate,
                    Amount,
                    Method,
                    Reference,
                    Notes,
                    IsDeleted,
                    LastModified,
                    CreatedAt
                FROM ClientPayments
                ORDER BY Id;
            ";

                using (var cmd = new SQLiteCommand(sql, conn))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Amount may be stored as a number or text; it is turned into an
                        // invariant-culture string so a decimal point, not a comma, is sent.
                        string? amount = reader.IsDBNull(5) ? null : Convert.ToString(reader.GetValue(5), System.Globalization.CultureInfo.InvariantCulture);
                        string? lastModified = reader.IsDBNull(10) ? null : reader.GetString(10);

                        var dto = new PaymentSyncDto
                        {
                            Id = reader.GetInt32(0),
                            Uuid = reader.IsDBNull(1) ? null : reader.GetString(1),

                            ContractId = reader.GetInt32(2),
                            InvoiceNumber = reader.IsDBNull(3) ? null : reader.GetString(3),

                            PaymentDate = reader.IsDBNull(4) ? "" : reader.GetString(4),

                            Amount = amount,
                            Method = reader.IsDBNull(6) ? null : reader.GetString(6),
                            Reference = reader.IsDBNull(7) ? null : reader.GetString(7),
                            Notes = reader.IsDBNull(8) ? null : reader.GetString(8),

                            IsDeleted = reader.IsDBNull(9) ? 0 : reader.GetInt32(9),
                            LastModified = lastModified,
                            CreatedAt = reader.IsDBNull(11) ? null : reader.GetString(11)
                        };

                        list.Add(dto);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Returns 0 for null, blank or unparseable input, because a failed TryParse leaves v at 0.
        /// NumberStyles.Any accepts separators and signs, for example "1,250.50" gives 1250.50 and
        /// "abc" gives 0.
        /// </summary>
        private static decimal ParseDecimal(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0m;
            decimal.TryParse(s, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var v);
            return v;
        }

        private void UpsertPaymentsFromServer(List<PaymentSyncDto> payments)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();

                // Makes SQLite wait up to 5000 ms for a lock held by another connection instead of
                // failing at once with a busy error.
                using (var pragma = new SQLiteCommand("PRAGMA busy_timeout = 5000;", conn))
                    pragma.ExecuteNonQuery();

                // All upserts commit together; if any statement throws, the transaction is
                // disposed without Commit and none of the server rows are kept.
                using var tx = conn.BeginTransaction();

                using var selLastMod = new SQLiteCommand(@"
                SELECT LastModified
                FROM ClientPayments
                WHERE Id = @Id;
            ", conn, tx);

                // Single statement for insert or overwrite keyed on Id, which needs Id to be a
                // primary key or unique. A new row without CreatedAt gets the current time, and an
                // existing row keeps its CreatedAt when the server sends none.
                using var insert = new SQLiteCommand(@"
                INSERT INTO ClientPayments
                (Id, Uuid, ContractId, InvoiceNumber,
                 PaymentDate, Amount, Method, Reference, Notes,
                 IsDeleted, LastModified, CreatedAt)
                VALUES
                (@Id, @Uuid, @ContractId, @InvoiceNumber,
                 @PaymentDate, @Amount, @Method, @Reference, @Notes,
                 @IsDeleted, @LastModified, COALESCE(@CreatedAt, CURRENT_TIMESTAMP))
                ON CONFLICT(Id) DO UPDATE SET
                    Uuid         = excluded.Uuid,
                    ContractId   = excluded.ContractId,
                    InvoiceNumber= excluded.InvoiceNumber,
                    PaymentDate  = excluded.PaymentDate,
                    Amount       = excluded.Amount,
                    Method       = excluded.Method,
                    Reference    = excluded.Reference,
                    Notes        = excluded.Notes,
                    IsDeleted    = excluded.IsDeleted,
                    LastModified = excluded.LastModified,
                    CreatedAt    = COALESCE(@CreatedAt, CreatedAt);
            ", conn, tx);

                foreach (var p in payments)
                {
                    // A server row with no LastModified is stamped with the current UTC time, so
                    // it usually wins the comparison below and is stored with that stamp.
                    var serverMod = string.IsNullOrWhiteSpace(p.LastModified) ? NowIsoUtc() : p.LastModified!;
                    string? localMod = null;

                    selLastMod.Parameters.Clear();
                    selLastMod.Parameters.AddWithValue("@Id", p.Id);

                    var existing = selLastMod.ExecuteScalar();
                    // localMod stays null when no row has this Id or its LastModified is NULL; in
                    // both cases the server row is applied. Example: with equal prefixes, a local
                    // value ending ":05Z" against a server value ending ":04Z" compares greater,
                    // so the row is skipped.
                    if (existing != null && existing != DBNull.Value)
                        localMod = Convert.ToString(existing);

                    // Conflict rule: server wins only if server modified is newer than local
                    if (!string.IsNullOrWhiteSpace(localMod) &&
                        string.Compare(localMod, serverMod, StringComparison.Ordinal) >= 0)
                        continue;

                    insert.Parameters.Clear();

                    insert.Parameters.AddWithValue("@Id", p.Id);
                    // Blank text fields are stored as NULL rather than empty strings, unlike
                    // PaymentDate on push, which turns NULL into "".
                    insert.Parameters.AddWithValue("@Uuid", string.IsNullOrWhiteSpace(p.Uuid) ? DBNull.Value : (object)p.Uuid);

                    insert.Parameters.AddWithValue("@ContractId", p.ContractId);
                    insert.Parameters.AddWithValue("@InvoiceNumber", string.IsNullOrWhiteSpace(p.InvoiceNumber) ? DBNull.Value : (object)p.InvoiceNumber);

                    insert.Parameters.AddWithValue("@PaymentDate", string.IsNullOrWhiteSpace(p.PaymentDate) ? DBNull.Value : (object)p.PaymentDate);

                    // The string amount is parsed back into a decimal, so an unparseable server
                    // amount is written as 0.
                    insert.Parameters.AddWithValue("@Amount", ParseDecimal(p.Amount));
                    insert.Parameters.AddWithValue("@Method", string.IsNullOrWhiteSpace(p.Method) ? DBNull.Value : (object)p.Method);
                    insert.Parameters.AddWithValue("@Reference", string.IsNullOrWhiteSpace(p.Reference) ? DBNull.Value : (object)p.Reference);
                    insert.Parameters.AddWithValue("@Notes", string.IsNullOrWhiteSpace(p.Notes) ? DBNull.Value : (object)p.Notes);

                    insert.Parameters.AddWithValue("@IsDeleted", p.IsDeleted);
                    // The stored LastModified is the server stamp, or the generated time, so a
                    // later push sends this value back.
                    insert.Parameters.AddWithValue("@LastModified", serverMod);
                    insert.Parameters.AddWithValue("@CreatedAt", string.IsNullOrWhiteSpace(p.CreatedAt) ? DBNull.Value : (object)p.CreatedAt);

                    insert.ExecuteNonQuery();
                }

                // Reached only when every row either was skipped or wrote without error.
                tx.Commit();
            }
        }
    }
}
