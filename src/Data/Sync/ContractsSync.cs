/*
 * Keeps the local SQLite ClientContracts table in step with the portal's contract endpoint in two
 * phases run by SyncAsync. First every local row is read by GetLocalContractsForSync, serialised
 * as a JSON array and posted with direction=push. Then the server's list is fetched with
 * direction=pull and handed to UpsertContractsFromServer. That method writes the incoming rows
 * inside one transaction, but writes a row only when the stored last-modified text is missing or
 * sorts before the server's, so newer local edits are kept. Money values travel as
 * invariant-culture strings and are turned back into decimals on the way in.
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
    public class ContractsSync
    {
        private readonly HttpClient _http;
        private readonly string _connectionString;
        private readonly Action<string> _log;

        /// <summary>
        /// Push and pull use the same script, told apart by the direction query parameter; the URL
        /// is rebuilt from Database.PortalBaseUrl on every access.
        /// </summary>
        private static string ApiUrl => Database.PortalBaseUrl + "/api/syncContracts.php";

        /// <summary>
        /// One wire shape serves both directions. Money fields are strings so the JSON carries them
        /// as text. LastModified maps to the ClientContractsLastModified column.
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
            /// The "Full" default here and the "Active" default below apply when the JSON omits the
            /// field; the upsert repeats the same fallbacks for explicit nulls.
            /// </summary>
            public string PlanType { get; set; } = "Full";
            public int? PlanMonths { get; set; }
            public string? MonthlyAmount { get; set; }

            public string Status { get; set; } = "Active";
            public string? CreatedAt { get; set; }
            public string? ContractId { get; set; }

            public string? LastModified { get; set; }
        }

        /// <summary>
        /// The HttpClient belongs to the caller and is never disposed here.
        /// </summary>
        public ContractsSync(HttpClient http, string connectionString, Action<string>? log)
        {
            _http = http;
            _connectionString = connectionString;
            // A null log becomes a no-op delegate so Log never needs a null check.
            _log = log ?? (_ => { });
        }

        private void Log(string message) =>
            _log($"[{DateTime.Now:HH:mm:ss}] {message}");

        /// <summary>
        /// Fixed-width UTC text in the same shape as stored timestamps, so it compares sensibly
        /// against them with ordinal string order.
        /// </summary>
        private string NowIsoUtc() =>
            DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);

        public async Task SyncAsync()
        {
            Log("Syncing contracts...");

            // 1) Local contracts -> push
            var localContracts = GetLocalContractsForSync();
            // An empty table skips the push request entirely, but the pull below still runs.
            if (localContracts.Count > 0)
            {
                Log($"Found {localContracts.Count} local contracts. Sending to server...");

                // Default serializer options send property names as declared in PascalCase; the
                // pull side reads case-insensitively.
                var payload = JsonSerializer.Serialize(localContracts);
                var content = new StringContent(payload, Encoding.UTF8, "application/json");

                var response = await _http.PostAsync($"{ApiUrl}?direction=push", content);
                // The body is read before the status check so the server's reply is logged even
                // when the request failed.
                var resultText = await response.Content.ReadAsStringAsync();

                Log($"Contracts PUSH HTTP {(int)response.StatusCode} {response.StatusCode}");
                Log("Server response (contracts push): " + resultText);

                // Throwing here means a rejected push stops the method before any pull happens.
                if (!response.IsSuccessStatusCode)
                    throw new Exception($"Contracts push failed: {response.StatusCode}");
            }
            else
            {
                Log("No local contracts to push.");
            }

            // 2) PULL authoritative contracts from server
            Log("Pulling contracts from server...");

            var pullResponse = await _http.GetAsync($"{ApiUrl}?direction=pull");
            var pullText = await pullResponse.Content.ReadAsStringAsync();

            Log($"Contracts PULL HTTP {(int)pullResponse.StatusCode} {pullResponse.StatusCode}");
            Log("Server response (contracts pull): " + pullText);

            if (!pullResponse.IsSuccessStatusCode)
                throw new Exception($"Contracts pull failed: {pullResponse.StatusCode}");

            try
            {
                // Case-insensitive binding lets camelCase or lowercase keys from the server fill
                // the DTO; a JSON literal null yields a null list, which is handled below as no
                // contracts.
                var serverContracts = JsonSerializer.Deserialize<List<ContractSyncDto>>(
                    pullText,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }
                );

                // An empty array leaves the local table untouched, so rows missing on the server
                // are never deleted locally.
                if (serverContracts != null && serverContracts.Count > 0)
                {
                    Log($"Received {serverContracts.Count} contracts from server. Updating local DB...");
                    UpsertContractsFromServer(serverContracts);
                    Log("Local contracts updated from server.");
                }
                else
                {
                    Log("No contracts received from server.");
                }
            }
            catch (Exception ex)
            {
                // This wraps JSON errors and SQLite errors raised during the upsert alike, keeping
                // the original as the inner exception.
                throw new Exception("Failed to parse or store contracts from server: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Every row is returned, not just changed ones, so each push sends the whole table; ORDER
        /// BY Id keeps the payload order stable.
        /// </summary>
        private List<ContractSyncDto> GetLocalContractsForSync()
        {
            var list = new List<ContractSyncDto>();

            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();

            using var cmd = new SQLiteCommand(@"
                SELECT
                    Id,
                    ClientId,
                    PlotId,
                    OriginalPrice,
                    DiscountCode,
                    DiscountType,
                    DiscountValue,
                    DiscountAmount,
                    FinalPrice,
                    PlanType,
                    PlanMonths,
                    MonthlyAmount,
                    Status,
                    CreatedAt,
                    ContractId,
                    ClientContractsLastModified
                FROM ClientContracts
                ORDER BY Id;
            ", conn);

            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Numeric columns are read through GetValue and converted with the invariant
                // culture, so the text always uses '.' as the decimal separator whatever the
                // machine's culture is; null columns stay null rather than becoming "0".
                var origPrice = r.IsDBNull(3) ? null : Convert.ToString(r.GetValue(3), System.Globalization.CultureInfo.InvariantCulture);
                var dVal    = r.IsDBNull(6) ? null : Convert.ToString(r.GetValue(6), System.Globalization.CultureInfo.InvariantCulture);
                var dAmt    = r.IsDBNull(7) ? null : Convert.ToString(r.GetValue(7), System.Globalization.CultureInfo.InvariantCulture);
                var fin     = r.IsDBNull(8) ? null : Convert.ToString(r.GetValue(8), System.Globalization.CultureInfo.InvariantCulture);
                var monAmt  = r.IsDBNull(11) ? null : Convert.ToString(r.GetValue(11), System.Globalization.CultureInfo.InvariantCulture);
                // Timestamps are stored as text and passed on unchanged, so the server sees
                // exactly what the ordinal comparison on pull will later see.
                var lastMod = r.IsDBNull(15) ? null : r.GetString(15);

                // Status falls back to "Active" for a null column, matching the DTO default.
                list.Add(new ContractSyncDto
                {
                    Id              = r.GetInt32(0),
                    ClientId        = r.GetInt32(1),
                    PlotId          = r.GetInt32(2),
                    OriginalPrice   = origPrice,
                    DiscountCode    = r.IsDBNull(4) ? null : r.GetString(4),
                    DiscountType    = r.IsDBNull(5) ? null : r.GetString(5),
                    DiscountValue   = dVal,
                    DiscountAmount  = dAmt,
                    FinalPrice      = fin,
                    PlanType        = r.GetString(9),
                    PlanMonths      = r.IsDBNull(10) ? (int?)null : r.GetInt32(10),
                    MonthlyAmount   = monAmt,
                    Status          = r.IsDBNull(12) ? "Active" : r.GetString(12),
                    CreatedAt       = r.IsDBNull(13) ? null : r.GetString(13),
                    ContractId      = r.IsDBNull(14) ? null : r.GetString(14),
                    LastModified    = lastMod
                });
            }

            return list;
        }

        /// <summary>
        /// Blank or null input gives 0. A failed TryParse also leaves value at 0, so unparseable
        /// text becomes 0 too. NumberStyles.Any accepts thousands separators and a leading sign, so
        /// "1,250.50" parses to 1250.50.
        /// </summary>
        private static decimal ParseDecimal(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0m;

            decimal value;
            decimal.TryParse(
                s,
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out value
            );

            return value;
        }

        /// <summary>
        /// Rows are written only when they are absent locally or the server's timestamp sorts after
        /// the local one. The server's timestamp is stored with every row written, so the next pull
        /// compares against it.
        /// </summary>
        private void UpsertContractsFromServer(List<ContractSyncDto> contracts)
        {
            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();

            // Give SQLite some patience if DB is busy
            using (var setupCmd = new SQLiteCommand("PRAGMA busy_timeout = 5000;", conn))
            {
                // The 5000 ms wait on a locked database applies only to this connection, which is
                // opened for this one batch.
                setupCmd.ExecuteNonQuery();
            }

            // Both commands below are bound to this transaction, so the batch is all-or-nothing:
            // an exception before Commit leaves none of these rows written.
            using var tx = conn.BeginTransaction();

            // Pre-check local timestamp
            using var selectCmd = new SQLiteCommand(@"
                SELECT ClientContractsLastModified
                FROM ClientContracts
                WHERE Id = @Id;
            ", conn, tx);

            // Insert / update if new or server is newer
            using var upsert = new SQLiteCommand(@"
                INSERT INTO ClientContracts
                (Id, ClientId, PlotId,
                 OriginalPrice, DiscountCode, DiscountType, DiscountValue, DiscountAmount,
                 FinalPrice, PlanType, PlanMonths, MonthlyAmount,
                 Status, CreatedAt, ContractId, ClientContractsLastModified)
                VALUES
                (@Id, @ClientId, @PlotId,
                 @OriginalPrice, @DiscountCode, @DiscountType, @DiscountValue, @DiscountAmount,
                 @FinalPrice, @PlanType, @PlanMonths, @MonthlyAmount,
                 @Status, COALESCE(@CreatedAt, CURRENT_TIMESTAMP), @ContractId, @LastModified)
                ON CONFLICT(Id) DO UPDATE SET
                    ClientId                 = excluded.ClientId,
                    PlotId                   = excluded.PlotId,
                    OriginalPrice            = excluded.OriginalPrice,
                    DiscountCode             = excluded.DiscountCode,
                    DiscountType             = excluded.DiscountType,
                    DiscountValue            = excluded.DiscountValue,
                    DiscountAmount           = excluded.DiscountAmount,
                    FinalPrice               = excluded.FinalPrice,
                    PlanType                 = excluded.PlanType,
                    PlanMonths               = excluded.PlanMonths,
                    MonthlyAmount            = excluded.MonthlyAmount,
                    Status                   = excluded.Status,
                    CreatedAt                = COALESCE(@CreatedAt, CreatedAt),
                    ContractId               = excluded.ContractId,
                    ClientContractsLastModified = excluded.ClientContractsLastModified;
            ", conn, tx);

            // The two commands are built once and reused for every contract, with their parameters
            // cleared on each pass.
            foreach (var c in contracts)
            {
                // Ensure we have a non-empty LastModified to send back
                var serverLastModified = c.LastModified;
                // A missing server timestamp is replaced with the current UTC time. The stored
                // value is then never blank, and such a row wins over any local timestamp that
                // sorts earlier.
                if (string.IsNullOrWhiteSpace(serverLastModified))
                    serverLastModified = NowIsoUtc();

                string? localLastModified = null;

                selectCmd.Parameters.Clear();
                selectCmd.Parameters.AddWithValue("@Id", c.Id);

                // ExecuteScalar gives null when no row has this Id, so localLastModified stays
                // null and the contract is inserted.
                var existingObj = selectCmd.ExecuteScalar();
                if (existingObj != null && existingObj != DBNull.Value)
                    localLastModified = Convert.ToString(existingObj);

                // If we have local and it's newer or same, skip
                if (!string.IsNullOrWhiteSpace(localLastModified) &&
                    string.Compare(localLastModified, serverLastModified, StringComparison.Ordinal) >= 0)
                {
                    // The comparison is ordinal text order, which matches time order only while
                    // both sides use the same fixed-width format. Equal strings give 0 and are
                    // skipped, so re-pulling an unchanged contract writes nothing.
                    continue;
                }

                upsert.Parameters.Clear();
                upsert.Parameters.AddWithValue("@Id", c.Id);
                upsert.Parameters.AddWithValue("@ClientId", c.ClientId);
                upsert.Parameters.AddWithValue("@PlotId", c.PlotId);

                // OriginalPrice and FinalPrice are never NULL: blank or unparseable text is stored
                // as 0. The optional amounts below become NULL instead when blank.
                upsert.Parameters.AddWithValue("@OriginalPrice", ParseDecimal(c.OriginalPrice));
                upsert.Parameters.AddWithValue("@DiscountCode", (object?)c.DiscountCode ?? DBNull.Value);
                upsert.Parameters.AddWithValue("@DiscountType", (object?)c.DiscountType ?? DBNull.Value);

                if (string.IsNullOrWhiteSpace(c.DiscountValue))
                    upsert.Parameters.AddWithValue("@DiscountValue", DBNull.Value);
                else
                    upsert.Parameters.AddWithValue("@DiscountValue", ParseDecimal(c.DiscountValue));

                if (string.IsNullOrWhiteSpace(c.DiscountAmount))
                    upsert.Parameters.AddWithValue("@DiscountAmount", DBNull.Value);
                else
                    upsert.Parameters.AddWithValue("@DiscountAmount", ParseDecimal(c.DiscountAmount));

                upsert.Parameters.AddWithValue("@FinalPrice", ParseDecimal(c.FinalPrice));
                // Explicit JSON nulls bypass the DTO initialisers, so the defaults are applied
                // again here.
                upsert.Parameters.AddWithValue("@PlanType", c.PlanType ?? "Full");
                upsert.Parameters.AddWithValue("@PlanMonths", c.PlanMonths.HasValue ? c.PlanMonths.Value : DBNull.Value);

                if (string.IsNullOrWhiteSpace(c.MonthlyAmount))
                    upsert.Parameters.AddWithValue("@MonthlyAmount", DBNull.Value);
                else
                    upsert.Parameters.AddWithValue("@MonthlyAmount", ParseDecimal(c.MonthlyAmount));

                upsert.Parameters.AddWithValue("@Status", c.Status ?? "Active");
                // On insert, a NULL here lets the SQL fall back to CURRENT_TIMESTAMP. On update,
                // the SQL uses COALESCE(@CreatedAt, CreatedAt) rather than excluded.CreatedAt,
                // because excluded already carries that CURRENT_TIMESTAMP fallback and would
                // overwrite the stored creation time.
                upsert.Parameters.AddWithValue(
                    "@CreatedAt",
                    string.IsNullOrWhiteSpace(c.CreatedAt) ? DBNull.Value : c.CreatedAt
                );
                upsert.Parameters.AddWithValue("@ContractId", (object?)c.ContractId ?? DBNull.Value);

                // Always store the server LastModified
                upsert.Parameters.AddWithValue("@LastModified", serverLastModified);

                // ON CONFLICT(Id) turns the insert into an update of every column except Id when
                // the contract already exists.
                upsert.ExecuteNonQuery();
            }

            // Commit happens only after the whole loop, so skipped rows and written rows become
            // visible together.
            tx.Commit();
        }
    }
}
