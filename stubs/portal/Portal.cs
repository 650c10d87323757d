// STAND-IN for the company web portal, which cannot be had here: not the real portal.
// It serves what IxlaVel Desktop calls on 127.0.0.1:PORT, doing the work for real in memory:
//   /api/sync{Areas,Plots,...}.php and /api/sync.php?entity=...  POST stores rows by Id
//   (last write wins on LastModified), GET answers every stored row of that entity;
//   /api/send_new_client_emails.php, /api/send_payment_recorded_emails.php  print the notification.
// It starts from seed.json beside it. Run: dotnet run --project stubs/portal -- PORT
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace IxlaVel.PortalStub
{
    public sealed class Portal : IDisposable
    {
        // Columns the portal's database keeps as decimal or text: PHP hands them back as strings.
        private static readonly HashSet<string> TextColumns = new(StringComparer.OrdinalIgnoreCase)
            { "FullPrice", "Status", "PercentageValue", "AmountValue", "Amount" };

        private readonly HttpListener _listener = new();
        private readonly Dictionary<string, SortedDictionary<int, JsonObject>> _store = new();

        public Portal(int port)
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")))!.AsObject();
            foreach (var (entity, rows) in seed)
                Store(entity, rows!.AsArray());
        }

        public static void Main(string[] args)
        {
            using var portal = new Portal(int.Parse(args[0]));
            portal.Start();
            Console.WriteLine($"Portal stand-in listening on http://127.0.0.1:{args[0]}");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await _listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    Handle(ctx);
                }
            });
        }

        public void Dispose() => _listener.Close();

        private void Handle(HttpListenerContext ctx)
        {
            var path = ctx.Request.Url!.AbsolutePath;
            var body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
            int status = 200;
            string answer;

            lock (_store)
            {
                var entity = path == "/api/sync.php"
                    ? ctx.Request.QueryString["entity"]
                    : path.StartsWith("/api/sync") && path.EndsWith(".php") ? path[9..^4].ToLowerInvariant() : null;

                if (path is "/api/send_new_client_emails.php" or "/api/send_payment_recorded_emails.php")
                {
                    var mail = JsonNode.Parse(body)!;
                    Console.WriteLine($"E-mail {path[5..^4]} to {mail["client"]?["email"]} ({mail["client"]?["full_name"]}): {body}");
                    answer = "{\"status\":\"sent\"}";
                }
                else if (string.IsNullOrEmpty(entity))
                {
                    status = 404;
                    answer = "{\"error\":\"not found\"}";
                }
                else if (ctx.Request.HttpMethod == "POST")
                {
                    var rows = JsonNode.Parse(body)!.AsArray();
                    Store(entity, rows);
                    answer = $"{{\"status\":\"ok\",\"received\":{rows.Count}}}";
                }
                else
                {
                    var all = new JsonArray();
                    if (_store.TryGetValue(entity, out var table))
                        foreach (var row in table.Values)
                            all.Add(row.DeepClone());
                    answer = all.ToJsonString();
                }
            }

            var bytes = Encoding.UTF8.GetBytes(answer);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(bytes);
            ctx.Response.Close();
        }

        // Stores each row by its Id, unless the stored one was modified later.
        private void Store(string entity, JsonArray rows)
        {
            if (!_store.TryGetValue(entity, out var table))
                _store[entity] = table = new SortedDictionary<int, JsonObject>();

            foreach (var node in rows)
            {
                var row = new JsonObject();
                foreach (var (name, value) in node!.AsObject())
                    row[name] = Column(name, value);

                var id = (int)row["Id"]!;
                if (table.TryGetValue(id, out var stored) &&
                    string.CompareOrdinal((string?)stored["LastModified"], (string?)row["LastModified"]) > 0)
                    continue;
                table[id] = row;
            }
        }

        private static JsonNode? Column(string name, JsonNode? value)
        {
            if (value is not JsonValue v)
                return value?.DeepClone();
            if (v.TryGetValue<bool>(out var flag))
                return flag ? 1 : 0;
            if (TextColumns.Contains(name) && v.GetValueKind() == System.Text.Json.JsonValueKind.Number)
                return v.ToJsonString();
            return v.DeepClone();
        }
    }
}
