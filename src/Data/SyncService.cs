/*
 * Drives a two-way synchronization between the local database and the portal's sync.php endpoint,
 * one entity at a time. SyncAllAsync calls the per-entity methods in a fixed order and reports
 * progress and a status line after each. Each method except payments reads rows through the static
 * Database class, posts them with direction=push, then fetches direction=pull and passes the
 * parsed list to a Database upsert; payments are only pushed. Any failed HTTP status or
 * parse/store error throws, which stops SyncAllAsync at that entity and leaves later entities
 * unsynced.
 */
using System.Net.Http;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System;
using static IxlaVel.Desktop.Data.Sync.ClientsSync;
using static IxlaVel.Desktop.Data.Sync.DiscountsSync;

namespace IxlaVel.Desktop.Data
{
    /// <summary>
    /// Handles syncing local SQLite data with the online server via API.
    /// </summary>
    public class SyncService
    {
        /// <summary>
        /// Reused for every request; no timeout is set, so the HttpClient default of 100 seconds
        /// applies.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// One endpoint serves every entity; the entity and direction query parameters select the
        /// operation, e.g. ?entity=plots&amp;direction=pull.
        /// </summary>
        private static string ApiBaseUrl => Database.PortalBaseUrl + "/api/sync.php";

        /// <summary>
        /// Receives timestamped detail lines, including full server responses, separate from the
        /// short UI status text.
        /// </summary>
        private readonly Action<string> _log;

        public SyncService(Action<string> logCallback)
        {
            // Each instance owns its HttpClient, unlike AreasSync, which receives one from its
            // caller.
            _http = new HttpClient();
            // A null callback is replaced by a no-op so Log never needs a null check.
            _log = logCallback ?? (_ => { });
        }

        private void Log(string message)
        {
            _log($"[{DateTime.Now:HH:mm:ss}] {message}");
        }

        /// <summary>
        /// Runs the entire sync (push + pull) for all main tables.
        /// progress: 0–100 to update the UI bar.
        /// statusCallback: short text for the label (e.g. "Syncing clients...").
        /// </summary>
        public async Task SyncAllAsync(
            IProgress<int> progress = null,
            Action<string> statusCallback = null)
        {
            // Progress is optional; with no reporter the updates are dropped.
            void Report(int value)
            {
                progress?.Report(value);
            }

            // Status text goes to the caller's label callback, not to the log.
            void SetStatus(string text)
            {
                statusCallback?.Invoke(text);
            }

            SetStatus("Starting synchronization...");
            Log("Sync started.");

            SetStatus("Syncing clients...");
            // Each entity is awaited before the next starts, so requests never overlap and the
            // steps always run in this order.
            await SyncClientsAsync();
            // Progress rises by 15 per finished entity, from 15 to 90, and jumps to 100 only after
            // users; an exception leaves the bar at the last reported value and skips the
            // completion message.
            Report(15);

            SetStatus("Syncing areas...");
            await SyncAreasAsync();
            Report(30);

            SetStatus("Syncing plots...");
            await SyncPlotsAsync();
            Report(45);

            SetStatus("Syncing contracts...");
            await SyncContractsAsync();
            Report(60);

            // Payments use a push-only method, so this step never changes local payment rows.
            SetStatus("Syncing payments (push-only)...");
            await SyncPaymentsAsync();
            Report(75);

            SetStatus("Syncing discounts...");
            await SyncDiscountsAsync();
            Report(90);

            SetStatus("Syncing users...");
            await SyncUsersAsync();
            Report(100);

            SetStatus("Sync completed successfully.");
            Log("Sync finished successfully.");
        }

        public async Task SyncClientsAsync()
        {
            // 1) Push local clients to server
            Log("Fetching local clients...");
            var localClients = Database.GetClients(null);
            // A null or empty list skips the POST; the pull still runs, so an empty local table
            // can still be filled from the server.
            if (localClients != null && localClients.Count > 0)
            {
                Log($"Found {localClients.Count} local clients. Sending to server...");
                // The pushed JSON is the serialized shape of whatever GetClients returns, while
                // the pull below binds to ClientSyncDto from ClientsSync, so the two directions
                // use separately defined shapes.
                var payload = JsonSerializer.Serialize(localClients);
                var content = new StringContent(payload, Encoding.UTF8, "application/json");
                var response = await _http.PostAsync(
                    ApiBaseUrl + "?entity=clients&direction=push",
                    content);

                var resultText = await response.Content.ReadAsStringAsync();
                // Logs both the numeric code and its enum name, e.g. 500 InternalServerError.
                Log($"Clients PUSH HTTP {(int)response.StatusCode} {response.StatusCode}");
                Log("Server response (clients push): " + resultText);

                // A failed push throws before the pull, so server data is not merged into the
                // local table in that run.
                if (!response.IsSuccessStatusCode)
                    throw new Exception($"Clients push failed: {response.StatusCode}");
            }
            else
            {
                Log("No local clients to push.");
            }

            // 2) Pull server clients to local
            Log("Pulling clients from server...");
            // The pull is a plain GET with no body; the whole response is read into memory as text
            // before parsing.
            var pullResponse = await _http.GetAsync(ApiBaseUrl + "?entity=clients&direction=pull");
            var pullText = await pullResponse.Content.ReadAsStringAsync();

            Log($"Clients PULL HTTP {(int)pullResponse.StatusCode} {pullResponse.StatusCode}");
            Log("Server response (clients pull): " + pullText);

            if (!pullResponse.IsSuccessStatusCode)
                throw new Exception($"Clients pull failed: {pullResponse.StatusCode}");

            // The catch covers deserialization and Database.UpsertClientsFromServer alike,
            // wrapping either failure with the original as inner exception.
            try
            {
                var serverClients =
                    JsonSerializer.Deserialize<List<ClientSyncDto>>(
                        pullText,
                        new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        });

                // A body of JSON null deserializes to null and is treated like an empty list:
                // nothing is written.
                if (serverClients != null && serverClients.Count > 0)
                {
                    Log($"Received {serverClients.Count} clients from server. Updating local DB...");
                    Database.UpsertClientsFromServer(serverClients);
                    Log("Local clients updated from server.");
                }
                else
                {
                    Log("No clients received from server.");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to parse or store clients from server: " + ex.Message, ex);
            }
        }

        // --- Areas push/pull ---

        public async Task SyncAreasAsync()
        {
            // 1) Push local areas to server
            Log("Fetching local areas...");
            // Unlike AreasSync, which calls syncAreas.php, this path uses sync.php with
            // entity=areas and stores rows through Database instead of its own SQL.
            var areas = Database.GetAreas();
            if (areas != null && areas.Count > 0)
            {
                Log($"Found {areas.Count} local areas. Sending to server...");
                var payload = JsonSerializer.Serialize(areas);
                var content = new StringContent(payload, Encoding.UTF8, "application/json");
                var response = await _http.PostAsync(
                    ApiBaseUrl + "?entity=areas&direction=push",
                    content);

                var resultText = await response.Content.ReadAsStringAsync();
                Log($"Areas PUSH HTTP {(int)response.StatusCode} {response.StatusCode}");
                Log("Server response (areas push): " + resultText);

                if (!response.IsSuccessStatusCode)
                    throw new Exception($"Areas push failed: {response.StatusCode}");
            }
            else
            {
                Log("No local areas to push.");
            }

            // 2) Pull server areas to local
            Log("Pulling areas from server...");
            var pullResponse = await _http.GetAsync(ApiBaseUrl + "?entity=areas&direction=pull");
            var pullText = await pullResponse.Content.ReadAsStringAsync();

            Log($"Areas PULL HTTP {(int)pullResponse.StatusCode} {pullResponse.StatusCode}");
            Log("Server response (areas pull): " + pullText);

            if (!pullResponse.IsSuccessStatusCode)
                throw new Exception($"Areas pull failed: {pullResponse.StatusCode}");

            try
            {
                // Pulled areas bind to AreaDto, a different type from AreasSync.AreaSyncDto, and
                // are written by Database.UpsertAreasFromServer.
                var serverAreas =
                    JsonSerializer.Deserialize<List<AreaDto>>(
                        pullText,
                        new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        });

                if (serverAreas != null && serverAreas.Count > 0)
                {
                    Log($"Received {serverAreas.Count} areas from server. Updating local DB...");
                    Database.UpsertAreasFromServer(serverAreas);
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

        // --- Plots push/pull ---

        public async Task SyncPlotsAsync()
        {
            // 1) Push local plots to server
            Log("Fetching local plots...");
            // Plots, contracts and payments use dedicated ForSync readers on Database, while
            // clients, areas, discounts and users use the plain list readers.
            var plots = Database.GetAllPlotsForSync();
            if (plots != null && plots.Count > 0)
            {
                Log($"Found {plots.Count} local plots. Sending to server...");
                var payload = JsonSerializer.Serialize(plots);
                var content = new StringContent(payload, Encoding.UTF8, "application/json");
                var response = await _http.PostAsync(
                    ApiBaseUrl + "?entity=plots&direction=push",
                    content);

                var resultText = await response.Content.ReadAsStringAsync();
                Log($"Plots PUSH HTTP {(int)response.StatusCode} {response.StatusCode}");
                Log("Server response (plots push): " + resultText);

                if (!response.IsSuccessStatusCode)
                    throw new Exception($"Plots push failed: {response.StatusCode}");
            }
            else
            {
                Log("No local plots to push.");
            }

            // 2) Pull server plots to local
            Log("Pulling plots from server...");
            var pullResponse = await _http.GetAsync(ApiBaseUrl + "?entity=plots&direction=pull");
            var pullText = await pullResponse.Content.ReadAsStringAsync();

            Log($"Plots PULL HTTP {(int)pullResponse.StatusCode} {pullResponse.StatusCode}");
            Log("Server response (plots pull): " + pullText);

            if (!pullResponse.IsSuccessStatusCode)
                throw new Exception($"Plots pull failed: {pullResponse.StatusCode}");

            try
            {
                // PlotSyncDto is nested in Database; its property names decide which JSON keys
                // bind, with case ignored.
                var serverPlots =
                    JsonSerializer.Deserialize<List<Database.PlotSyncDto>>(
                        pullText,
                        new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        });

                if (serverPlots != null && serverPlots.Count > 0)
                {
                    Log($"Received {serverPlots.Count} plots from server. Updating local DB...");
                    // How local and server plots are reconciled is decided inside
                    // Database.UpsertPlotsFromServer, not here.
                    Database.UpsertPlotsFromServer(serverPlots);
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

        public async Task SyncContractsAsync()
        {
            // 1) Push local contracts to server
            Log("Fetching local contracts...");
            // Contracts follow the same push-then-pull sequence; a failed status on either half
            // throws and ends SyncAllAsync before payments.
            var contracts = Database.GetAllContractsForSync();
            if (contracts != null && contracts.Count > 0)
            {
                Log($"Found {contracts.Count} local contracts. Sending to server...");
                var payload = JsonSerializer.Serialize(contracts);
                var content = new StringContent(payload, Encoding.UTF8, "application/json");
                var response = await _http.PostAsync(
                    ApiBaseUrl + "?entity=contracts&direction=push",
                    content);

                var resultText = await response.Content.ReadAsStringAsync();
                Log($"Contracts PUSH HTTP {(int)response.StatusCode} {response.StatusCode}");
                Log("Server response (contracts push): " + resultText);

                if (!response.IsSuccessStatusCode)
                    throw new Exception($"Contracts push failed: {response.StatusCode}");
            }
            else
            {
                Log("No local contracts to push.");
            }

            // 2) Pull server contracts to local
            Log("Pulling contracts from server...");
            var pullResponse = await _http.GetAsync(ApiBaseUrl + "?entity=contracts&direction=pull");
            var pullText = await pullResponse.Content.ReadAsStringAsync();

            Log($"Contracts PULL HTTP {(int)pullResponse.StatusCode} {pullResponse.StatusCode}");
            Log("Server response (contracts pull): " + pullText);

            if (!pullResponse.IsSuccessStatusCode)
                throw new Exception($"Contracts pull failed: {pullResponse.StatusCode}");

            try
            {
                // Binds to Database.ContractSyncDto with case-insensitive names, so server keys in
                // any casing map onto its properties.
                var serverContracts =
                    JsonSerializer.Deserialize<List<Database.ContractSyncDto>>(
                        pullText,
                        new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        });

                if (serverContracts != null && serverContracts.Count > 0)
                {
                    Log($"Received {serverContracts.Count} contracts from server. Updating local DB...");
                    Database.UpsertContractsFromServer(serverContracts);
                    Log("Local contracts updated from server.");
                }
                else
                {
                    Log("No contracts received from server.");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to parse or store contracts from server: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Sends local payments and never pulls, so server-side payment changes do not reach the
        /// local database through this class.
        /// </summary>
        public async Task SyncPaymentsAsync()
        {
            // Push-only: send local payments to server
            Log("Fetching local payments...");
            var payments = Database.GetAllPaymentsForSync();
            // Returning early skips the request entirely, unlike the other entities, whose pull
            // still runs when there is nothing to push.
            if (payments == null || payments.Count == 0)
            {
                Log("No payments to sync.");
                return;
            }

            Log($"Found {payments.Count} local payments. Sending to server...");
            var payload = JsonSerializer.Serialize(payments);
            var content = new StringContent(payload, Encoding.UTF8, "application/json");
            var response = await _http.PostAsync(
                ApiBaseUrl + "?entity=payments&direction=push",
                content);

            var resultText = await response.Content.ReadAsStringAsync();
            Log($"Payments PUSH HTTP {(int)response.StatusCode} {response.StatusCode}");
            Log("Server response (payments push): " + resultText);

            // Throwing on a failed status also stops SyncAllAsync before discounts and users are
            // synced.
            if (!response.IsSuccessStatusCode)
                throw new Exception($"Payments push failed: {response.StatusCode}");
        }

        public async Task SyncDiscountsAsync()
        {
            // 1) Push local discounts to server
            Log("Fetching local discounts...");
            // Discounts are read with Database.GetDiscounts and pulled into DiscountSyncDto from
            // DiscountsSync, brought in by the static using at the top of the file.
            var discounts = Database.GetDiscounts();
            if (discounts != null && discounts.Count > 0)
            {
                Log($"Found {discounts.Count} local discounts. Sending to server...");
                var payload = JsonSerializer.Serialize(discounts);
                var content = new StringContent(payload, Encoding.UTF8, "application/json");
                var response = await _http.PostAsync(
                    ApiBaseUrl + "?entity=discounts&direction=push",
                    content);

                var resultText = await response.Content.ReadAsStringAsync();
                Log($"Discounts PUSH HTTP {(int)response.StatusCode} {response.StatusCode}");
                Log("Server response (discounts push): " + resultText);

                if (!response.IsSuccessStatusCode)
                    throw new Exception($"Discounts push failed: {response.StatusCode}");
            }
            else
            {
                Log("No local discounts to push.");
            }

            // 2) Pull server discounts to local
            Log("Pulling discounts from server...");
            var pullResponse = await _http.GetAsync(ApiBaseUrl + "?entity=discounts&direction=pull");
            var pullText = await pullResponse.Content.ReadAsStringAsync();

            Log($"Discounts PULL HTTP {(int)pullResponse.StatusCode} {pullResponse.StatusCode}");
            Log("Server response (discounts pull): " + pullText);

            if (!pullResponse.IsSuccessStatusCode)
                throw new Exception($"Discounts pull failed: {pullResponse.StatusCode}");

            try
            {
                // If the pull body is not a JSON array of discounts, deserialization throws and
                // the catch below rethrows it with discounts named in the message.
                var serverDiscounts =
                    JsonSerializer.Deserialize<List<DiscountSyncDto>>(
                        pullText,
                        new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        });

                if (serverDiscounts != null && serverDiscounts.Count > 0)
                {
                    Log($"Received {serverDiscounts.Count} discounts from server. Updating local DB...");
                    Database.UpsertDiscountsFromServer(serverDiscounts);
                    Log("Local discounts updated from server.");
                }
                else
                {
                    Log("No discounts received from server.");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to parse or store discounts from server: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Users are the last step; SyncAllAsync reports 100 only after this method returns without
        /// throwing.
        /// </summary>
        public async Task SyncUsersAsync()
        {
            // 1) Push local users to server
            Log("Fetching local users...");
            var users = Database.GetUsers();
            if (users != null && users.Count > 0)
            {
                Log($"Found {users.Count} local users. Sending to server...");
                // Every user returned by Database.GetUsers is serialized with all of its public
                // properties and sent in one request.
                var payload = JsonSerializer.Serialize(users);
                var content = new StringContent(payload, Encoding.UTF8, "application/json");
                var response = await _http.PostAsync(
                    ApiBaseUrl + "?entity=users&direction=push",
                    content);

                var resultText = await response.Content.ReadAsStringAsync();
                Log($"Users PUSH HTTP {(int)response.StatusCode} {response.StatusCode}");
                Log("Server response (users push): " + resultText);

                if (!response.IsSuccessStatusCode)
                    throw new Exception($"Users push failed: {response.StatusCode}");
            }
            else
            {
                Log("No local users to push.");
            }

            // 2) Pull server users to local
            Log("Pulling users from server...");
            var pullResponse = await _http.GetAsync(ApiBaseUrl + "?entity=users&direction=pull");
            var pullText = await pullResponse.Content.ReadAsStringAsync();

            Log($"Users PULL HTTP {(int)pullResponse.StatusCode} {pullResponse.StatusCode}");
            Log("Server response (users pull): " + pullText);

            if (!pullResponse.IsSuccessStatusCode)
                throw new Exception($"Users pull failed: {pullResponse.StatusCode}");

            try
            {
                // Pulled users bind to Database.UserSyncDto and are stored through
                // Database.UpsertUsersFromServer inside the wrapping try.
                var serverUsers =
                    JsonSerializer.Deserialize<List<Database.UserSyncDto>>(
                        pullText,
                        new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        });

                if (serverUsers != null && serverUsers.Count > 0)
                {
                    Log($"Received {serverUsers.Count} users from server. Updating local DB...");
                    Database.UpsertUsersFromServer(serverUsers);
                    Log("Local users updated from server.");
                }
                else
                {
                    Log("No users received from server.");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to parse or store users from server: " + ex.Message, ex);
            }
        }

    }
}
