/*
 * Pushes every local Users row to a web endpoint as JSON, then pulls the server's user list and
 * merges it into the local SQLite table. SyncAsync sets the order: GetLocalUsersForSync reads the
 * rows, a POST with direction=push sends them, a GET with direction=pull fetches the server rows,
 * and UpsertUsersFromServer writes them inside one transaction. Conflicts are settled by comparing
 * LastModified strings ordinally. That comparison follows time order only when both sides use the
 * same fixed-width UTC format. A non-success HTTP status, or a failure to parse or store, throws
 * and stops the remaining steps.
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
    public class UsersSync
    {
        /// <summary>
        /// One shape serves both directions. On push it is serialized with default options, so
        /// property names go out exactly as written. On pull, names are matched case-insensitively.
        /// </summary>
        public class UserSyncDto
        {
            public int Id { get; set; }
            public string FullName { get; set; } = "";
            public string Username { get; set; } = "";
            public string Email { get; set; } = "";
            public string Role { get; set; } = "";
            public int AllowWebAccess { get; set; }
            public string PasswordHash { get; set; } = "";
            /// <summary>
            /// Holds UTC timestamp text or null. A null or blank value from the server is replaced
            /// with the current UTC time during the upsert.
            /// </summary>
            public string? LastModified { get; set; }
        }

        private readonly HttpClient _http;
        private readonly string _connectionString;
        private readonly Action<string> _log;

        /// <summary>
        /// The direction query string appended to this URL chooses between push and pull on the
        /// same endpoint.
        /// </summary>
        private static string ApiUrl => Database.PortalBaseUrl + "/api/syncUsers.php";

        public UsersSync(
            HttpClient http,
            string connectionString,
            Action<string> log)
        {
            _http = http;
            _connectionString = connectionString;
            // A null callback becomes a no-op, so Log never needs a null check.
            _log = log ?? (_ => { });
        }

        private void Log(string message) => _log($"[{DateTime.Now:HH:mm:ss}] {message}");

        /// <summary>
        /// The fixed-width, invariant-culture format keeps ordinal string comparison in step with
        /// time order. That comparison is what the last-write-wins check relies on.
        /// </summary>
        private string NowIsoUtc() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);

        public async Task SyncAsync()
        {
            Log("Syncing users...");

            // 1) PUSH users to server
            var localUsers = GetLocalUsersForSync();
            // An empty table skips only the POST; the pull below still runs.
            if (localUsers.Count > 0)
            {
                Log($"Found {localUsers.Count} local users. Sending to server...");

                var payloadJson = JsonSerializer.Serialize(localUsers);
                var pushContent = new StringContent(payloadJson, Encoding.UTF8, "application/json");

                // The whole table is sent on every sync, not just rows that changed.
                var pushResponse = await _http.PostAsync(ApiUrl + "?direction=push", pushContent);
                // The body is read before the status check so that the server's error text still
                // reaches the log.
                var pushText = await pushResponse.Content.ReadAsStringAsync();

                Log($"Users PUSH HTTP {(int)pushResponse.StatusCode} {pushResponse.StatusCode}");
                Log("Server response (users push): " + pushText);

                // Throwing here means the pull is never attempted after a failed push.
                if (!pushResponse.IsSuccessStatusCode)
                    throw new Exception($"Users push failed: {pushResponse.StatusCode}");
            }
            else
            {
                Log("No local users to push.");
            }

            // 2) PULL users from server
            Log("Pulling users from server...");
            var pullResponse = await _http.GetAsync(ApiUrl + "?direction=pull");
            var pullText = await pullResponse.Content.ReadAsStringAsync();

            Log($"Users PULL HTTP {(int)pullResponse.StatusCode} {pullResponse.StatusCode}");
            Log("Server response (users pull): " + pullText);

            if (!pullResponse.IsSuccessStatusCode)
                throw new Exception($"Users pull failed: {pullResponse.StatusCode}");

            // Both deserialization and the database write are wrapped, so either failure is
            // rethrown with the original exception kept as the inner one.
            try
            {
                var serverUsers = JsonSerializer.Deserialize<List<UserSyncDto>>(
                    pullText,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }
                );

                // A JSON null body or an empty array leaves the local table untouched. No rows are
                // ever deleted, so local users missing from the server remain.
                if (serverUsers != null && serverUsers.Count > 0)
                {
                    Log($"Received {serverUsers.Count} users from server. Updating local DB...");
                    UpsertUsersFromServer(serverUsers);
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

        /// <summary>
        /// Expects FullName, Username, Email, Role and PasswordHash to be non-null text, since
        /// GetString is called on them without an IsDBNull check.
        /// </summary>
        private List<UserSyncDto> GetLocalUsersForSync()
        {
            var users = new List<UserSyncDto>();

            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();

            const string sql = @"
                SELECT
                    Id,
                    FullName,
                    Username,
                    Email,
                    Role,
                    AllowWebAccess,
                    PasswordHash,
                    UsersLastModified
                FROM Users
                ORDER BY Id;
            ";

            using var cmd = new SQLiteCommand(sql, conn);
            using var reader = cmd.ExecuteReader();

            while (reader.Read())
            {
                // AllowWebAccess is normalized to 0 or 1: NULL or 0 gives 0, and any other
                // integer, such as 5, gives 1.
                users.Add(new UserSyncDto
                {
                    Id = reader.GetInt32(0),
                    FullName = reader.GetString(1),
                    Username = reader.GetString(2),
                    Email = reader.GetString(3),
                    Role = reader.GetString(4),
                    AllowWebAccess = reader.IsDBNull(5) || reader.GetInt32(5) == 0 ? 0 : 1,
                    PasswordHash = reader.GetString(6),
                    LastModified = reader.IsDBNull(7) ? null : reader.GetString(7)
                });
            }

            return users;
        }

        /// <summary>
        /// Each command is prepared once and reused for every user, with its parameters cleared
        /// before each use. All writes share one transaction, so a failure partway leaves none of
        /// them committed.
        /// </summary>
        private void UpsertUsersFromServer(List<UserSyncDto> users)
        {
            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();

            // Makes SQLite wait up to 5000 ms for a lock instead of failing at once when another
            // connection holds the database.
            using (var pragma = new SQLiteCommand("PRAGMA busy_timeout = 5000;", conn))
                pragma.ExecuteNonQuery();

            using var tx = conn.BeginTransaction();

            // Prepared commands
            using var checkByIdCmd = new SQLiteCommand(@"
                SELECT UsersLastModified
                FROM Users
                WHERE Id = @Id;
            ", conn, tx);

            using var checkByUsernameCmd = new SQLiteCommand(@"
                SELECT Id, UsersLastModified
                FROM Users
                WHERE Username = @Username;
            ", conn, tx);

            using var insertCmd = new SQLiteCommand(@"
                INSERT INTO Users
                (Id, FullName, Username, Email, Role, AllowWebAccess, PasswordHash, UsersLastModified)
                VALUES
                (@Id, @FullName, @Username, @Email, @Role, @AllowWebAccess, @PasswordHash, @LastModified);
            ", conn, tx);

            using var updateCmd = new SQLiteCommand(@"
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
                // When the server sends no timestamp, the current time is used, so that row wins
                // against any older local stamp and is stored with the new stamp.
                var serverLast = string.IsNullOrWhiteSpace(u.LastModified) ? NowIsoUtc() : u.LastModified!;

                string? localLast = null;
                bool foundById = false;

                // 1) Try match by Id
                checkByIdCmd.Parameters.Clear();
                checkByIdCmd.Parameters.AddWithValue("@Id", u.Id);
                using (var r = checkByIdCmd.ExecuteReader())
                {
                    if (r.Read())
                    {
                        foundById = true;
                        localLast = r.IsDBNull(0) ? null : r.GetString(0);
                    }
                }

                int localId;
                string? localLastModified = localLast;

                if (foundById)
                {
                    // Local row exists by Id
                    localId = u.Id;
                }
                else
                {
                    // 2) Otherwise match by Username (avoids UNIQUE constraint)
                    checkByUsernameCmd.Parameters.Clear();
                    // This branch catches a local row that has the same Username but a different
                    // Id. That row's own Id and timestamp are used from here on.
                    checkByUsernameCmd.Parameters.AddWithValue("@Username", u.Username);

                    using var r = checkByUsernameCmd.ExecuteReader();
                    if (r.Read())
                    {
                        localId = r.GetInt32(0);
                        localLastModified = r.IsDBNull(1) ? null : r.GetString(1);
                    }
                    else
                    {
                        // The -1 value tells the code below to insert rather than update.
                        localId = -1; // not found
                    }
                }

                // Last-write-wins
                if (!string.IsNullOrWhiteSpace(localLastModified) && string.Compare(localLastModified, serverLast, StringComparison.Ordinal) >= 0)
                    continue;

                // Execution reaches here only when the local stamp is blank or sorts strictly
                // before serverLast. Equal stamps are skipped, so a tie keeps the local row. For
                // example, a local stamp ending T10:00:00Z blocks a server stamp ending T09:59:59Z
                // from the same day.
                var allowWeb = u.AllowWebAccess == 0 ? 0 : 1;

                // A new row takes the server's Id, so later syncs can match it by Id.
                if (localId == -1)
                {
                    // Insert new local row with server Id
                    insertCmd.Parameters.Clear();
                    insertCmd.Parameters.AddWithValue("@Id", u.Id);
                    insertCmd.Parameters.AddWithValue("@FullName", u.FullName);
                    insertCmd.Parameters.AddWithValue("@Username", u.Username);
                    insertCmd.Parameters.AddWithValue("@Email", u.Email);
                    insertCmd.Parameters.AddWithValue("@Role", u.Role);
                    insertCmd.Parameters.AddWithValue("@AllowWebAccess", allowWeb);
                    insertCmd.Parameters.AddWithValue("@PasswordHash", u.PasswordHash);
                    insertCmd.Parameters.AddWithValue("@LastModified", serverLast);

                    insertCmd.ExecuteNonQuery();
                }
                else
                {
                    // Update existing local row (either matched by Id or by Username)
                    updateCmd.Parameters.Clear();
                    // The row is keyed by localId, which differs from u.Id after a Username match.
                    // That local row therefore keeps its own Id rather than taking the server's.
                    updateCmd.Parameters.AddWithValue("@Id", localId);
                    updateCmd.Parameters.AddWithValue("@FullName", u.FullName);
                    updateCmd.Parameters.AddWithValue("@Username", u.Username);
                    updateCmd.Parameters.AddWithValue("@Email", u.Email);
                    updateCmd.Parameters.AddWithValue("@Role", u.Role);
                    updateCmd.Parameters.AddWithValue("@AllowWebAccess", allowWeb);
                    updateCmd.Parameters.AddWithValue("@PasswordHash", u.PasswordHash);
                    updateCmd.Parameters.AddWithValue("@LastModified", serverLast);

                    updateCmd.ExecuteNonQuery();
                }
            }

            // Commit runs only after every user has been processed. An exception earlier leaves
            // the transaction uncommitted, and disposing it discards the pending writes.
            tx.Commit();
        }
    }
}
