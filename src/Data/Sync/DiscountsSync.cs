/*
 * Mirrors the contract sync for the Discounts table. SyncAsync posts every local discount with
 * direction=push, then fetches the server's list with direction=pull. UpsertDiscountsFromServer
 * then writes each server row in one transaction unless the stored DiscountsLastModified text
 * sorts at or after the server's. One difference in normalising values: percentage and amount
 * strings that are blank or fail to parse are stored as NULL, not as 0. An HTTP failure or a parse
 * or storage error ends the sync with an exception.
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
    public class DiscountsSync
    {
        private readonly HttpClient _http;
        private readonly string _connectionString;
        private readonly Action<string> _log;

        /// <summary>
        /// Both directions hit this one script, selected by the direction query parameter and
        /// rebuilt from Database.PortalBaseUrl on each access.
        /// </summary>
        private static string ApiUrl => Database.PortalBaseUrl + "/api/syncDiscounts.php";

        #region DTO

        /// <summary>
        /// Percentage and amount values are strings on the wire; Type, Name and Code default to
        /// empty strings when the JSON omits them.
        /// </summary>
        public class DiscountSyncDto
        {
            public int Id { get; set; }

            public string Name { get; set; } = "";
            public string Code { get; set; } = "";

            public string Type { get; set; } = "";

            public string? PercentageValue { get; set; }
            public string? AmountValue { get; set; }

            public string? StartDate { get; set; }
            public string? EndDate { get; set; }

            public int? MaxUses { get; set; }
            public int TimesUsed { get; set; }
            /// <summary>
            /// IsActive is carried as an integer flag, read as 0 locally when the column is null.
            /// </summary>
            public int IsActive { get; set; }

            public string? LastModified { get; set; }
        }

        #endregion

        /// <summary>
        /// A null log callback is replaced by a no-op so logging never needs a null check; the
        /// HttpClient stays owned by the caller.
        /// </summary>
        public DiscountsSync(HttpClient http, string connectionString, Action<string>? log)
        {
            _http = http;
            _connectionString = connectionString;
            _log = log ?? (_ => { });
        }

        private void Log(string message) =>
            _log($"[{DateTime.Now:HH:mm:ss}] {message}");

        private string NowIsoUtc() =>
            DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Pushes local discounts to server
        /// and pulls authoritative discounts back, storing them in SQLite.
        /// </summary>
        public async Task SyncAsync()
        {
            Log("Syncing discounts...");

            // 1) Local discounts -> push
            var localDiscounts = GetLocalDiscountsForSync();
            // With no local rows the POST is skipped, but the pull still runs.
            if (localDiscounts.Count > 0)
            {
                Log($"Found {localDiscounts.Count} local discounts. Sending to server...");

                var payload = JsonSerializer.Serialize(localDiscounts);
                var content = new StringContent(payload, Encoding.UTF8, "application/json");

                var response = await _http.PostAsync($"{ApiUrl}?direction=push", content);
                // The reply body is read first so it is logged even when the status is a failure.
                var resultText = await response.Content.ReadAsStringAsync();

                Log($"Discounts PUSH HTTP {(int)response.StatusCode} {response.StatusCode}");
                Log("Server response (discounts push): " + resultText);

                // A failed push throws here, so no pull is attempted.
                if (!response.IsSuccessStatusCode)
                    throw new Exception($"Discounts push failed: {response.StatusCode}");
            }
            else
            {
                Log("No local discounts to push.");
            }

            // 2) PULL discounts from server
            Log("Pulling discounts from server...");
            var pullResponse = await _http.GetAsync($"{ApiUrl}?direction=pull");
            var pullText = await pullResponse.Content.ReadAsStringAsync();

            Log($"Discounts PULL HTTP {(int)pullResponse.StatusCode} {pullResponse.StatusCode}");
            Log("Server response (discounts pull): " + pullText);

            if (!pullResponse.IsSuccessStatusCode)
                throw new Exception($"Discounts pull failed: {pullResponse.StatusCode}");

            try
            {
                // Case-insensitive names let the server's key casing differ from the C#
                // properties; a JSON null yields a null list and falls into the "none received"
                // branch.
                var serverDiscounts = JsonSerializer.Deserialize<List<DiscountSyncDto>>(
                    pullText,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }
                );

                // An empty list changes nothing locally, so rows removed on the server remain in
                // SQLite.
                if (serverDiscounts != null && serverDiscounts.Count > 0)
                {
                    Log($"Received {serverDiscounts.Count} discounts from server. Updating local DB...");
                    UpsertDiscountsFromServer(serverDiscounts);
                    Log("Local discounts updated from server.");
                }
                else
                {
                    Log("No discounts received from server.");
                }
            }
            catch (Exception ex)
            {
                // Wraps deserialisation and database errors alike, keeping the original exception
                // as the inner one.
                throw new Exception("Failed to parse or store discounts from server: " + ex.Message, ex);
            }
        }

        #region Local DB helpers

        /// <summary>
        /// Returns the whole table in Id order, so every push resends all discounts rather than
        /// only edited ones.
        /// </summary>
        private List<DiscountSyncDto> GetLocalDiscountsForSync()
        {
            var list = new List<DiscountSyncDto>();

            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();

            using var cmd = new SQLiteCommand(@"
                SELECT
                    Id,
                    Name,
                    Code,
                    Type,
                    PercentageValue,
                    AmountValue,
                    StartDate,
                    EndDate,
                    MaxUses,
                    TimesUsed,
                    IsActive,
                    DiscountsLastModified
                FROM Discounts
                ORDER BY Id;
            ", conn);

            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Numeric columns are converted with the invariant culture so decimals always use
                // '.'. Null TimesUsed and IsActive become 0 and a null MaxUses stays null.
                list.Add(new DiscountSyncDto
                {
                    Id              = r.GetInt32(0),
                    Name            = r.GetString(1),
                    Code            = r.GetString(2),
                    Type            = r.GetString(3),
                    PercentageValue = r.IsDBNull(4) ? null : Convert.ToString(r.GetValue(4), System.Globalization.CultureInfo.InvariantCulture),
                    AmountValue     = r.IsDBNull(5) ? null : Convert.ToString(r.GetValue(5), System.Globalization.CultureInfo.InvariantCulture),
                    StartDate       = r.IsDBNull(6) ? null : r.GetString(6),
                    EndDate         = r.IsDBNull(7) ? null : r.GetString(7),
                    MaxUses         = r.IsDBNull(8) ? (int?)null : r.GetInt32(8),
                    TimesUsed       = r.IsDBNull(9) ? 0 : r.GetInt32(9),
                    IsActive        = r.IsDBNull(10) ? 0 : r.GetInt32(10),
                    LastModified    = r.IsDBNull(11) ? null : r.GetString(11)
                });
            }

            return list;
        }

        /// <summary>
        /// Applies the server list to SQLite, keeping any local row whose timestamp text sorts at
        /// or after the server's and writing the rest with the server's timestamp.
        /// </summary>
        private void UpsertDiscountsFromServer(List<DiscountSyncDto> discounts)
        {
            // Returns before opening a connection when there is nothing to write; SyncAsync
            // already filters empty lists, so this guards other callers.
            if (discounts == null || discounts.Count == 0)
                return;

            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();

            using (var setupCmd = new SQLiteCommand("PRAGMA busy_timeout = 5000;", conn))
            {
                // The 5000 ms busy wait applies only to this short-lived connection.
                setupCmd.ExecuteNonQuery();
            }

            // One transaction covers the lookup and upsert of every row, so a failure part way
            // through leaves nothing from this batch written.
            using var tx = conn.BeginTransaction();

            // Pre-check local timestamp
            using var selectCmd = new SQLiteCommand(@"
                SELECT DiscountsLastModified
                FROM Discounts
                WHERE Id = @Id;
            ", conn, tx);

            using var upsert = new SQLiteCommand(@"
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
                    Name                  = excluded.Name,
                    Code                  = excluded.Code,
                    Type                  = excluded.Type,
                    PercentageValue       = excluded.PercentageValue,
                    AmountValue           = excluded.AmountValue,
                    StartDate             = excluded.StartDate,
                    EndDate               = excluded.EndDate,
                    MaxUses               = excluded.MaxUses,
                    TimesUsed             = excluded.TimesUsed,
                    IsActive              = excluded.IsActive,
                    DiscountsLastModified = excluded.DiscountsLastModified;
            ", conn, tx);

            foreach (var d in discounts)
            {
                // If server sent empty LastModified, use current time so DB never has '' again
                var serverLastModified = d.LastModified;
                if (string.IsNullOrWhiteSpace(serverLastModified))
                    serverLastModified = NowIsoUtc();

                string? localLastModified = null;

                selectCmd.Parameters.Clear();
                selectCmd.Parameters.AddWithValue("@Id", d.Id);

                // A null result means no local row with this Id, so the discount is inserted.
                var existingObj = selectCmd.ExecuteScalar();
                if (existingObj != null && existingObj != DBNull.Value)
                    localLastModified = Convert.ToString(existingObj);

                if (!string.IsNullOrWhiteSpace(localLastModified))
                {
                    // Ordinal comparison follows time order only while both timestamps share one
                    // fixed-width text format; equal values are skipped, so re-pulling unchanged
                    // data writes nothing.
                    if (string.Compare(localLastModified, serverLastModified, StringComparison.Ordinal) >= 0)
                    {
                        // Local copy is newer or same; keep local
                        continue;
                    }
                }

                // Normalise numeric values from strings to decimal
                object percValue = DBNull.Value;
                // TryParse runs only on non-blank text; blank or unparseable values leave the
                // DBNull default, so "abc" is stored as NULL rather than 0.
                if (!string.IsNullOrWhiteSpace(d.PercentageValue) &&
                    decimal.TryParse(d.PercentageValue, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var pv))
                {
                    percValue = pv;
                }

                object amountValue = DBNull.Value;
                if (!string.IsNullOrWhiteSpace(d.AmountValue) &&
                    decimal.TryParse(d.AmountValue, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var av))
                {
                    amountValue = av;
                }

                // The upsert command is reused across iterations, so parameters from the previous
                // discount must be cleared first.
                upsert.Parameters.Clear();
                upsert.Parameters.AddWithValue("@Id", d.Id);
                upsert.Parameters.AddWithValue("@Name", d.Name);
                upsert.Parameters.AddWithValue("@Code", d.Code);
                upsert.Parameters.AddWithValue("@Type", d.Type);

                upsert.Parameters.AddWithValue("@PercentageValue", percValue);
                upsert.Parameters.AddWithValue("@AmountValue", amountValue);

                // Blank date strings are stored as NULL so an empty string never lands in the date
                // columns.
                upsert.Parameters.AddWithValue("@StartDate",
                    string.IsNullOrWhiteSpace(d.StartDate) ? DBNull.Value : d.StartDate);
                upsert.Parameters.AddWithValue("@EndDate",
                    string.IsNullOrWhiteSpace(d.EndDate) ? DBNull.Value : d.EndDate);

                // A missing MaxUses is stored as NULL; TimesUsed and IsActive always carry an
                // integer.
                upsert.Parameters.AddWithValue("@MaxUses",
                    d.MaxUses.HasValue ? d.MaxUses.Value : DBNull.Value);
                upsert.Parameters.AddWithValue("@TimesUsed", d.TimesUsed);
                upsert.Parameters.AddWithValue("@IsActive", d.IsActive);

                // The server timestamp, or the current-time fallback, is written so the next pull
                // compares against it.
                upsert.Parameters.AddWithValue("@LastModified", serverLastModified);

                upsert.ExecuteNonQuery();
            }

            // Committing after the loop makes all written discounts visible at once.
            tx.Commit();
        }

        #endregion
    }
}
