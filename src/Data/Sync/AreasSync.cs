/*
 * Keeps the local SQLite Areas table and the portal's syncAreas.php endpoint in step. SyncAsync
 * first posts every local area row as JSON, then fetches the server's list and hands it to
 * UpsertAreasFromServer. That method writes a row only when the server's timestamp string sorts
 * after the local one. The HttpClient and connection string are shared by both halves, and each
 * database method opens its own SQLite connection. A failed HTTP status stops the run, and an
 * error while parsing or storing pulled rows is rethrown with the original as inner exception.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Data.SQLite;

namespace IxlaVel.Desktop.Data.Sync
{
    /// <summary>
    /// Built from a caller-owned HttpClient and a connection string; SyncAsync is the only public
    /// entry point.
    /// </summary>
    public class AreasSync
    {
        private readonly HttpClient _http;
        private readonly string _connectionString;
        private readonly Action<string> _log;

        /// <summary>
        /// Rebuilt on each access from Database.PortalBaseUrl, so a change to that base URL takes
        /// effect on the next request.
        /// </summary>
        private static string ApiUrl =>
            Database.PortalBaseUrl + "/api/syncAreas.php";

        public AreasSync(HttpClient http, string connectionString, Action<string> log)
        {
            _http = http;
            _connectionString = connectionString;
            // A null callback becomes a no-op so Log can call _log without checking.
            _log = log ?? (_ => { });
        }

        /// <summary>
        /// Prefixes each message with local wall-clock time, e.g. [14:05:09] Syncing areas...
        /// </summary>
        private void Log(string message)
            => _log($"[{DateTime.Now:HH:mm:ss}] {message}");

        /// <summary>
        /// Invariant culture keeps the digits and separators fixed whatever the machine settings
        /// are, so the result compares ordinally with other stamps in the same pattern.
        /// </summary>
        private string NowIsoUtc()
            => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Full bidirectional sync for Areas.
        /// </summary>
        public async Task SyncAsync()
        {
            Log("Syncing areas...");

            // 1) Push local -> server
            var localAreas = GetLocalAreasForSync();
            // An empty table sends no request at all; the pull below still runs.
            if (localAreas.Count > 0)
            {
                Log($"Found {localAreas.Count} local areas. Sending to server...");
                // Default serializer options keep the PascalCase property names of AreaSyncDto in
                // the pushed JSON.
                var payload = JsonSerializer.Serialize(localAreas);
                var content = new StringContent(payload, Encoding.UTF8, "application/json");

                var response = await _http.PostAsync(ApiUrl + "?direction=push", content);
                // The body is read before the status check so the server's reply is logged even
                // when the request failed.
                var resultText = await response.Content.ReadAsStringAsync();

                Log($"Areas PUSH HTTP {(int)response.StatusCode} {response.StatusCode}");
                Log("Server response (areas push): " + resultText);

                // Throwing here skips the pull, so a failed push never leads to local rows being
                // overwritten in the same run.
                if (!response.IsSuccessStatusCode)
                    throw new Exception($"Areas push failed: {response.StatusCode}");
            }
            else
            {
                Log("No local areas to push.");
            }

            // 2) Pull server -> local
            Log("Pulling areas from server...");
            var pullResponse = await _http.GetAsync(ApiUrl + "?direction=pull");
            var pullText = await pullResponse.Content.ReadAsStringAsync();

            Log($"Areas PULL HTTP {(int)pullResponse.StatusCode} {pullResponse.StatusCode}");
            Log("Server response (areas pull): " + pullText);

            if (!pullResponse.IsSuccessStatusCode)
                throw new Exception($"Areas pull failed: {pullResponse.StatusCode}");

            // Only parsing and storing are wrapped; the HTTP status failures above propagate
            // unwrapped.
            try
            {
                // Case-insensitive matching lets keys such as lastModified or id bind to the DTO
                // properties.
                var serverAreas =
                    JsonSerializer.Deserialize<List<AreaSyncDto>>(
                        pullText,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                // Deserialize returns null for a JSON null body; both that and an empty array
                // leave the database untouched.
                if (serverAreas != null && serverAreas.Count > 0)
                {
                    Log($"Received {serverAreas.Count} areas from server. Updating local DB...");
                    UpsertAreasFromServer(serverAreas);
                    Log("Local areas updated from server.");
                }
                else
                {
                    Log("No areas received from server.");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to parse or store areas from server: " + ex.Message, ex);
            }
        }

        // --- DB READ/WRITE ---

        private List<AreaSyncDto> GetLocalAreasForSync()
        {
            // Reads every row ordered by Id, not only rows changed since the last run, so each
            // push sends the whole table.
            var list = new List<AreaSyncDto>();

            using var con = new SQLiteConnection(_connectionString);
            con.Open();

            using var cmd = new SQLiteCommand(@"
                SELECT
                    Id,
                    Name,
                    Description,
                    BasePricePerPlot,
                    AreasLastModified
                FROM Areas
                ORDER BY Id;
            ", con);

            using var rdr = cmd.ExecuteReader();
            while (rdr.Read())
            {
                // The price column is read as a double and converted to decimal; NULL description,
                // price or timestamp columns become null properties.
                list.Add(new AreaSyncDto
                {
                    Id = rdr.GetInt32(0),
                    Name = rdr.GetString(1),
                    Description = rdr.IsDBNull(2) ? null : rdr.GetString(2),
                    BasePricePerPlot = rdr.IsDBNull(3) ? (decimal?)null : Convert.ToDecimal(rdr.GetDouble(3)),
                    LastModified = rdr.IsDBNull(4) ? null : rdr.GetString(4)
                });
            }

            return list;
        }

        /// <summary>
        /// Apply server Areas to local based on AreasLastModified timestamps.
        /// </summary>
        private void UpsertAreasFromServer(List<AreaSyncDto> areas)
        {
            // Guards direct calls as well; SyncAsync already filters out null and empty lists.
            if (areas == null || areas.Count == 0) return;

            using var con = new SQLiteConnection(_connectionString);
            con.Open();

            // Avoid brief SQLITE_BUSY errors while the database is locked.
            using (var busyCmd = new SQLiteCommand("PRAGMA busy_timeout = 5000;", con))
                busyCmd.ExecuteNonQuery();

            // All upserts share one transaction: an exception before Commit disposes it
            // uncommitted and rolls back every row written so far.
            using var tx = con.BeginTransaction();

            // Reader to check local LastModified
            using var selectCmd = new SQLiteCommand(@"
                SELECT AreasLastModified
                FROM Areas
                WHERE Id = @Id;
            ", con, tx);

            // Insert/Update
            using var upsertCmd = new SQLiteCommand(@"
                INSERT INTO Areas
                (Id, Name, Description, BasePricePerPlot, AreasLastModified)
                VALUES
                (@Id, @Name, @Description, @BasePrice, @LastModified)
                ON CONFLICT(Id) DO UPDATE SET
                    Name              = excluded.Name,
                    Description       = excluded.Description,
                    BasePricePerPlot  = excluded.BasePricePerPlot,
                    AreasLastModified = excluded.AreasLastModified;
            ", con, tx);

            foreach (var a in areas)
            {
                // A server row without a timestamp is stamped with the current UTC time, so it
                // wins unless the local stamp sorts at or after that moment.
                var serverTs = a.LastModified;
                if (string.IsNullOrWhiteSpace(serverTs))
                    serverTs = NowIsoUtc();

                string? localTs = null;

                selectCmd.Parameters.Clear();
                selectCmd.Parameters.AddWithValue("@Id", a.Id);
                var scalar = selectCmd.ExecuteScalar();
                // No row gives null and a NULL column gives DBNull; both leave localTs null so the
                // server row is written.
                if (scalar != null && scalar != DBNull.Value)
                    localTs = Convert.ToString(scalar);

                // If local row exists and local version is newer or equal: skip
                if (!string.IsNullOrWhiteSpace(localTs) &&
                    string.Compare(localTs, serverTs, StringComparison.Ordinal) >= 0)
                {
                    // The ordinal comparison is chronological only while both sides use the same
                    // fixed-width pattern: local …T10:00:00Z against server …T09:00:00Z compares
                    // greater, so the local row is kept; equal stamps are kept too.
                    continue;
                }

                upsertCmd.Parameters.Clear();
                upsertCmd.Parameters.AddWithValue("@Id", a.Id);
                upsertCmd.Parameters.AddWithValue("@Name", a.Name);
                // Blank or whitespace descriptions are stored as NULL rather than empty text.
                upsertCmd.Parameters.AddWithValue("@Description",
                    string.IsNullOrWhiteSpace(a.Description) ? (object)DBNull.Value : a.Description);

                if (a.BasePricePerPlot.HasValue)
                    upsertCmd.Parameters.AddWithValue("@BasePrice", a.BasePricePerPlot.Value);
                else
                    upsertCmd.Parameters.AddWithValue("@BasePrice", DBNull.Value);

                // The local row takes the server's stamp, or the generated one, so a later pull of
                // the same row compares equal and is skipped.
                upsertCmd.Parameters.AddWithValue("@LastModified", serverTs);

                upsertCmd.ExecuteNonQuery();
            }

            tx.Commit();
        }

        // --- DTO ---

        public class AreaSyncDto
        {
            public int Id { get; set; }
            /// <summary>
            /// Defaults to empty text so a newly constructed DTO starts with a non-null Name.
            /// </summary>
            public string Name { get; set; } = "";
            public string? Description { get; set; }
            public decimal? BasePricePerPlot { get; set; }
            public string? LastModified { get; set; }
        }
    }
}
