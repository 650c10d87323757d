/*
 * Runs a full two-way synchronization between the local SQLite database and the portal by calling
 * seven table-specific sync objects one after another. The constructor builds a single HttpClient,
 * one connection string and one log callback, and hands the same three to every sync object.
 * SyncAllAsync awaits each table's SyncAsync in a fixed order and reports progress and a status
 * text between steps. Any exception from one table stops the run, so later tables are not synced
 * and no completion message is sent.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace IxlaVel.Desktop.Data.Sync
{
    public class NewSyncOrchestrator : ISyncOrchestrator
    {
        private readonly HttpClient _http;
        private readonly Action<string> _log;
        private readonly string _connectionString;

        private readonly UsersSync _usersSync;
        private readonly AreasSync _areasSync;
        private readonly PlotsSync _plotsSync;
        private readonly DiscountsSync _discountsSync;
        private readonly ClientsSync _clientsSync;
        private readonly ContractsSync _contractsSync;
        private readonly PaymentsSync _paymentsSync;

        /// <summary>
        /// The database file is expected next to the executable, and foreign key enforcement is
        /// switched off in the connection string, so SQLite will not reject rows whose referenced
        /// parents have not arrived yet. A null logCallback becomes a no-op, so callers may pass
        /// null.
        /// </summary>
        public NewSyncOrchestrator(Action<string> logCallback)
        {
            _log = logCallback ?? (_ => { });

            _http = new HttpClient();

            var dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ixlavel.db");
            _connectionString = $"Data Source={dbPath};Version=3;Foreign Keys=False;";

            _usersSync = new UsersSync(_http, _connectionString, _log);
            _areasSync = new AreasSync(_http, _connectionString, _log);
            _plotsSync = new PlotsSync(_http, _connectionString, _log);
            _discountsSync = new DiscountsSync(_http, _connectionString, _log);
            _clientsSync = new ClientsSync(_http, _connectionString, _log);
            _contractsSync = new ContractsSync(_http, _connectionString, _log);
            _paymentsSync = new PaymentsSync(_http, _connectionString, _log);
        }

        private void Log(string message)
        {
            // Adds a local wall-clock time prefix; the sync objects receive the raw callback and
            // add their own prefix.
            _log($"[{DateTime.Now:HH:mm:ss}] {message}");
        }

        /// <summary>
        /// Both progress and statusCallback may be null. Steps run strictly in sequence, so each
        /// table finishes pushing and pulling before the next starts.
        /// </summary>
        public async Task SyncAllAsync(IProgress<int> progress, Action<string> statusCallback)
        {
            statusCallback?.Invoke("Starting synchronization...");
            Log("New sync started.");

            // Areas
            statusCallback?.Invoke("Syncing areas...");
            await _areasSync.SyncAsync();
            // Progress rises by 15 per table (15, 30, … 90), and the last table jumps to 100.
            progress?.Report(15);

            // Plots
            statusCallback?.Invoke("Syncing plots...");
            await _plotsSync.SyncAsync();
            progress?.Report(30);

            // Discounts
            statusCallback?.Invoke("Syncing discounts...");
            await _discountsSync.SyncAsync();
            progress?.Report(45);

            // Users
            statusCallback?.Invoke("Syncing users...");
            await _usersSync.SyncAsync();
            progress?.Report(60);

            // Clients
            statusCallback?.Invoke("Syncing clients...");
            await _clientsSync.SyncAsync();
            progress?.Report(75);

            // Contracts
            statusCallback?.Invoke("Syncing contracts...");
            await _contractsSync.SyncAsync();
            progress?.Report(90);

            // Payments
            statusCallback?.Invoke("Syncing payments...");
            await _paymentsSync.SyncAsync();
            progress?.Report(100);

            statusCallback?.Invoke("Sync completed successfully.");
            Log("New sync finished successfully.");
        }
    }
}
