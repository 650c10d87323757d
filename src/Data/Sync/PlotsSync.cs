/*
 * Two-way sync of the Plots table with the portal's plots endpoint. SyncAsync awaits PushAsync,
 * which POSTs every local plot as a PlotSyncDto, and then PullAsync, which GETs direction=pull and
 * applies the reply. UpsertPlotsFromServer works inside one transaction and checks each server
 * plot against the local PlotsLastModified. It skips plots whose local stamp is the same or newer,
 * and inserts or updates the others with separate statements. Price and status are carried as
 * strings and parsed back on the way in, and a server plot without a ClientId keeps the local
 * link.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace IxlaVel.Desktop.Data.Sync
{
    public class PlotsSync
    {
        private readonly HttpClient _http;
        private readonly string _connectionString;
        private readonly Action<string> _log;

        /// <summary>
        /// Pull adds direction=pull, but push posts to the bare script URL with no query string.
        /// </summary>
        private static string ApiUrl => Database.PortalBaseUrl + "/api/syncPlots.php";

        public PlotsSync(HttpClient http, string connectionString, Action<string> log)
        {
            _http = http;
            _connectionString = connectionString;
            _log = log ?? (_ => { });
        }

        private void Log(string message) => _log($"[{DateTime.Now:HH:mm:ss}] {message}");
        /// <summary>
        /// Fixed-width UTC stamp whose ordinal string order follows time order, used both for
        /// missing local stamps on push and missing server stamps on pull.
        /// </summary>
        private string NowIsoUtc() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

        /// <summary>
        /// A push failure throws before the pull, so the local database is untouched when the
        /// server rejects the upload.
        /// </summary>
        public async Task SyncAsync()
        {
            Log("Syncing plots...");
            await PushAsync();
            await PullAsync();
        }

        /// <summary>
        /// Reads every plot and sends them all in one request. If the table is empty, it returns
        /// without contacting the server.
        /// </summary>
        private async Task PushAsync()
        {
            Log("Pushing plots to server...");

            var localPlots = new List<PlotSyncDto>();

            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();

                const string sql = @"
                    SELECT Id, AreaId, Code, FullPrice, Status, BuyerName, Notes, ClientId, PlotsLastModified
                    FROM Plots;
                ";

                using var cmd = new SQLiteCommand(sql, conn);
                using var reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    // Id, AreaId and ClientId are read as 64-bit and narrowed; Convert.ToInt32
                    // throws OverflowException for values outside the int range.
                    int id = Convert.ToInt32(reader.GetInt64(0));
                    int areaId = Convert.ToInt32(reader.GetInt64(1));
                    string code = reader.IsDBNull(2) ? "" : reader.GetString(2);

                    decimal fullPrice = 0m;
                    // The price is read as a double and converted to decimal, then sent as an
                    // invariant-culture string, for example 12500.5 becomes "12500.5".
                    if (!reader.IsDBNull(3))
                        fullPrice = Convert.ToDecimal(reader.GetDouble(3));
                    // Status may be stored as a number or text; its text form is sent, and NULL
                    // becomes "0".
                    var statusStr = !reader.IsDBNull(4) ? reader.GetValue(4).ToString() ?? "0" : "0";

                    string? buyerName = reader.IsDBNull(5) ? null : reader.GetString(5);
                    string? notes = reader.IsDBNull(6) ? null : reader.GetString(6);
                    int? clientId = reader.IsDBNull(7) ? (int?)null : Convert.ToInt32(reader.GetInt64(7));
                    // A plot with no local PlotsLastModified is sent stamped with the current
                    // time, so the server sees it as just modified.
                    string? lastModified = reader.IsDBNull(8) ? null : reader.GetString(8);

                    var dto = new PlotSyncDto
                    {
                        Id = id,
                        AreaId = areaId,
                        Code = code,
                        FullPrice = fullPrice.ToString(CultureInfo.InvariantCulture),
                        Status = statusStr,
                        BuyerName = buyerName,
                        Notes = notes,
                        ClientId = clientId,
                        LastModified = lastModified ?? NowIsoUtc()
                    };

                    localPlots.Add(dto);
                }
            }

            if (localPlots.Count == 0)
            {
                Log("No local plots to push.");
                return;
            }

            var json = JsonSerializer.Serialize(localPlots);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            // The body is logged before the status check so server error details are visible even
            // when the push fails.
            var response = await _http.PostAsync(ApiUrl, content);
            var text = await response.Content.ReadAsStringAsync();

            Log($"Plots PUSH HTTP {(int)response.StatusCode} {response.StatusCode}");
            Log("Server response (plots push): " + text);

            if (!response.IsSuccessStatusCode)
                throw new Exception($"Plots push failed: {response.StatusCode}");
        }

        private async Task PullAsync()
        {
            Log("Pulling plots from server...");

            var pullResponse = await _http.GetAsync(ApiUrl + "?direction=pull");
            var pullText = await pullResponse.Content.ReadAsStringAsync();

            Log($"Plots PULL HTTP {(int)pullResponse.StatusCode} {pullResponse.StatusCode}");
            Log("Server response (plots pull): " + pullText);

            if (!pullResponse.IsSuccessStatusCode)
                throw new Exception($"Plots pull failed: {pullResponse.StatusCode}");

            // The try block covers both deserialization and the upsert, so errors from either are
            // rethrown with the plots context and the original as InnerException; a body of
            // literal null counts as no plots.
            try
            {
                var serverPlots = JsonSerializer.Deserialize<List<PlotSyncDto>>(
                    pullText,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                if (serverPlots != null && serverPlots.Count > 0)
                {
                    Log($"Received {serverPlots.Count} plots from server. Updating local DB...");
                    UpsertPlotsFromServer(serverPlots);
                    Log("Local plots updated from server.");
                }
                else
                {
                    Log("No plots received from server.");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to parse or store plots from server: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Wire shape for both directions. Missing JSON properties leave Code as "", FullPrice and
        /// Status as "0", and ClientId as null.
        /// </summary>
        public class PlotSyncDto
        {
            public int Id { get; set; }
            public int AreaId { get; set; }
            public string Code { get; set; } = "";
            public string FullPrice { get; set; } = "0";
            public string Status { get; set; } = "0";
            public string? BuyerName { get; set; }
            public string? Notes { get; set; }
            public int? ClientId { get; set; }
            public string? LastModified { get; set; }
        }

        /// <summary>
        /// Applies server plots inside one transaction, using an explicit existence check to choose
        /// between INSERT and UPDATE. Any exception before Commit discards all changes made in this
        /// call.
        /// </summary>
        private void UpsertPlotsFromServer(List<PlotSyncDto> plots)
        {
            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();

            // Waits up to 5000 ms for locks held by other connections before SQLite reports busy.
            using (var pragma = new SQLiteCommand("PRAGMA busy_timeout = 5000;", conn))
                pragma.ExecuteNonQuery();

            using var tx = conn.BeginTransaction();

            // Fetches the local stamp and ClientId together, so one lookup serves both the
            // conflict check and the ClientId fallback.
            using var selLastMod = new SQLiteCommand(@"
        SELECT PlotsLastModified, ClientId
        FROM Plots
        WHERE Id = @Id;
    ", conn, tx);

            using var insert = new SQLiteCommand(@"
        INSERT INTO Plots
        (Id, AreaId, Code, FullPrice, Status, BuyerName, Notes, ClientId, PlotsLastModified)
        VALUES
        (@Id, @AreaId, @Code, @FullPrice, @Status, @BuyerName, @Notes, @ClientId, @LastModified);
    ", conn, tx);

            using var update = new SQLiteCommand(@"
        UPDATE Plots
        SET AreaId            = @AreaId,
            Code              = @Code,
            FullPrice         = @FullPrice,
            Status            = @Status,
            BuyerName         = @BuyerName,
            Notes             = @Notes,
            ClientId          = @ClientId,
            PlotsLastModified = @LastModified
        WHERE Id = @Id;
    ", conn, tx);

            foreach (var plot in plots)
            {
                var serverMod = string.IsNullOrWhiteSpace(plot.LastModified) ? NowIsoUtc() : plot.LastModified;

                string? existingMod = null;
                int? existingClientId = null;

                selLastMod.Parameters.Clear();
                selLastMod.Parameters.AddWithValue("@Id", plot.Id);

                bool exists = false;
                // exists comes from whether a row was read, not from the stamp, so a row with a
                // NULL PlotsLastModified still takes the UPDATE path.
                using (var r = selLastMod.ExecuteReader())
                {
                    if (r.Read())
                    {
                        exists = true;
                        existingMod = r.IsDBNull(0) ? null : r.GetString(0);
                        existingClientId = r.IsDBNull(1) ? (int?)null : r.GetInt32(1);
                    }
                }

                // Conflict resolution: server wins only when strictly newer
                if (exists && !string.IsNullOrWhiteSpace(existingMod) &&
                    string.Compare(existingMod, serverMod, StringComparison.Ordinal) >= 0)
                {
                    // local is same or newer -> skip
                    continue;
                }

                // A blank or unparseable price becomes 0, because a failed TryParse sets fullPrice
                // to 0.
                decimal fullPrice = 0m;
                if (!string.IsNullOrWhiteSpace(plot.FullPrice))
                {
                    decimal.TryParse(plot.FullPrice, NumberStyles.Any, CultureInfo.InvariantCulture, out fullPrice);
                }

                // Numeric text is used as is; otherwise names are matched after trimming and
                // ignoring case. For example "2" gives 2, " sold " gives Sold, "Reserved" gives
                // Available, and a blank value gives 0.
                int statusInt = 0;
                if (!string.IsNullOrWhiteSpace(plot.Status))
                {
                    if (int.TryParse(plot.Status, out var st))
                    {
                        statusInt = st;
                    }
                    else
                    {
                        var s = plot.Status.Trim();
                        if (s.Equals("Sold", StringComparison.OrdinalIgnoreCase)) statusInt = (int)Database.PlotStatus.Sold;
                        else if (s.Equals("Pending", StringComparison.OrdinalIgnoreCase)) statusInt = (int)Database.PlotStatus.Pending;
                        else statusInt = (int)Database.PlotStatus.Available;
                    }
                }

                // A null ClientId from the server never clears a local link; the existing ClientId
                // is kept, for example server null with local 7 writes 7.
                int? clientIdToUse = plot.ClientId ?? existingClientId;

                if (!exists)
                {
                    insert.Parameters.Clear();
                    insert.Parameters.AddWithValue("@Id", plot.Id);
                    insert.Parameters.AddWithValue("@AreaId", plot.AreaId);
                    insert.Parameters.AddWithValue("@Code", plot.Code);
                    insert.Parameters.AddWithValue("@FullPrice", fullPrice);
                    insert.Parameters.AddWithValue("@Status", statusInt);
                    // Missing buyer name and notes are stored as empty strings, not NULL.
                    insert.Parameters.AddWithValue("@BuyerName", plot.BuyerName ?? string.Empty);
                    insert.Parameters.AddWithValue("@Notes", plot.Notes ?? string.Empty);
                    insert.Parameters.AddWithValue("@ClientId", (object?)clientIdToUse ?? DBNull.Value);
                    insert.Parameters.AddWithValue("@LastModified", serverMod);

                    insert.ExecuteNonQuery();
                }
                else
                {
                    update.Parameters.Clear();
                    update.Parameters.AddWithValue("@Id", plot.Id);
                    update.Parameters.AddWithValue("@AreaId", plot.AreaId);
                    update.Parameters.AddWithValue("@Code", plot.Code);
                    update.Parameters.AddWithValue("@FullPrice", fullPrice);
                    update.Parameters.AddWithValue("@Status", statusInt);
                    update.Parameters.AddWithValue("@BuyerName", plot.BuyerName ?? string.Empty);
                    update.Parameters.AddWithValue("@Notes", plot.Notes ?? string.Empty);
                    update.Parameters.AddWithValue("@ClientId", (object?)clientIdToUse ?? DBNull.Value);
                    // The server stamp, or the generated current time, becomes the local
                    // PlotsLastModified, so the next push sends it back unchanged.
                    update.Parameters.AddWithValue("@LastModified", serverMod);

                    update.ExecuteNonQuery();
                }
            }

            // Reached only when every plot was skipped, inserted or updated without error.
            tx.Commit();
        }
    }
}
