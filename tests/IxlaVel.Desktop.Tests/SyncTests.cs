/*
 * Drives both sync orchestrators against an in-process Portal server on a free loopback port, then
 * checks what the portal holds and what comes back into a wiped local database. Each test gets a
 * fresh instance: the constructor starts the server, points IXLAVEL_API_URL at it and resets the
 * database, and Dispose stops the server and removes the variable. Sync hands every run the same
 * progress and status lists, so assertions read them after one or more runs. Most tests sync, call
 * TestDb.Reset, and sync again, so the second run can rebuild local rows only from the portal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using IxlaVel.Desktop.Data;
using IxlaVel.Desktop.Data.Sync;
using IxlaVel.PortalStub;
using Xunit;

namespace IxlaVel.Desktop.Tests
{
    // Job 18: sync with the portal stand-in from stubs/portal, started here on a free loopback port.
    public class SyncTests : IDisposable
    {
        /// <summary>
        /// Owned by this fixture and stopped in Dispose; the failing-step test also disposes it
        /// early so later requests fail at the connection level.
        /// </summary>
        private readonly Portal _portal;
        /// <summary>
        /// Kept apart from the environment variable so a test can restore the base address after
        /// changing it, or post straight to an endpoint.
        /// </summary>
        private readonly string _url;
        /// <summary>
        /// Both lists are shared by every run within one test, so entries from successive syncs
        /// pile up in call order.
        /// </summary>
        private readonly List<int> _progress = new();
        private readonly List<string> _status = new();

        public SyncTests()
        {
            // Port 0 makes the OS pick a free port; the listener is stopped at once so the Portal
            // can bind that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            _portal = new Portal(port);
            _portal.Start();
            _url = $"http://127.0.0.1:{port}";
            // Portal reads the base address from this variable at call time, and the failing-step
            // test rewrites it to point sync at a path the server does not serve.
            Environment.SetEnvironmentVariable("IXLAVEL_API_URL", _url);
            TestDb.Reset();
        }

        public void Dispose()
        {
            _portal.Dispose();
            Environment.SetEnvironmentVariable("IXLAVEL_API_URL", null);
        }

        /// <summary>
        /// Report appends synchronously, unlike Progress&lt;T&gt;, which posts to a captured
        /// context, so every value is in the list by the time the awaited sync returns.
        /// </summary>
        private sealed class Recorder : IProgress<int>
        {
            private readonly List<int> _values;
            public Recorder(List<int> values) => _values = values;
            public void Report(int value) => _values.Add(value);
        }

        private Task Sync(ISyncOrchestrator orchestrator) => orchestrator.SyncAllAsync(new Recorder(_progress), _status.Add);

        /// <summary>
        /// Reads the environment variable instead of _url, so it follows whatever address the test
        /// has set; the response body must be a JSON array or AsArray throws.
        /// </summary>
        private static async Task<JsonArray> Portal(string path)
        {
            using var http = new HttpClient();
            return JsonNode.Parse(await http.GetStringAsync(Environment.GetEnvironmentVariable("IXLAVEL_API_URL") + path))!.AsArray();
        }

        [Fact]
        public async Task NewSync_FreshInstallPullsTheSeededUser_AndLocalSalesRoundTrip()
        {
            // Local sale plus a 250000 payment exist before the first sync, so that run has to
            // push them.
            var sale = TestDb.Sale(price: 1000000m);
            Database.InsertClientPayment(new ClientPaymentDto { ContractId = sale.ContractId, PaymentDate = new DateTime(2026, 12, 1), Amount = 250000m, Method = "Cash" });

            await Sync(new NewSyncOrchestrator(_ => { }));

            Assert.Equal(100, _progress.Last());
            // The users table starts empty, so this login works only if the first run pulled the
            // portal's seeded director account.
            Assert.True(Database.GetUserForLogin("admin", "admin123")!.IsDirector);

            // After the reset the sale lives only on the portal, so every assertion below checks
            // what the second run pulled.
            TestDb.Reset();
            await Sync(new NewSyncOrchestrator(_ => { }));

            var plot = Assert.Single(Database.GetPlotsByArea(Assert.Single(Database.GetAreas()).Id));
            Assert.Equal((Database.PlotStatus.Sold, sale.ClientId), (plot.Status, plot.ClientId));
            // Sale names the client from its row id, and on an empty database that id is 1.
            Assert.Equal("CL-000001", Assert.Single(Database.GetClients()).ClientId);
            var contract = Assert.Single(Database.GetSalesContracts());
            Assert.Equal((1000000m, 250000m), (contract.FinalPrice, contract.AmountPaid));
            Assert.Equal("Cash", Assert.Single(Database.GetClientPayments(sale.ClientId)).Method);
            // The same pulled account also logs in by its portal email name.
            Assert.NotNull(Database.GetUserForLogin("admin@portal.example", "admin123"));
        }

        [Fact]
        public async Task NewSync_TheNewerRowWinsOnBothSides()
        {
            var sale = TestDb.Sale();
            await Sync(new NewSyncOrchestrator(_ => { }));

            // Another desk changes the area on the portal later; this desk changes the client.
            using (var http = new HttpClient())
            {
                // The far-future LastModified makes the portal's area newer than any local stamp,
                // while the client phone edited next is newer locally.
                var newer = $"[{{\"Id\":{sale.AreaId},\"Name\":\"Portal edit\",\"LastModified\":\"2999-01-01T00:00:00Z\"}}]";
                await http.PostAsync(_url + "/api/syncAreas.php?direction=push", new StringContent(newer, Encoding.UTF8, "application/json"));
            }
            var client = Database.GetClientById(sale.ClientId)!;
            client.Phone = "08099999999";
            Database.UpdateClient(client);

            await Sync(new NewSyncOrchestrator(_ => { }));

            // Each side's newer row has to reach the other: the area name from the portal, the
            // phone from this desk.
            Assert.Equal("Portal edit", Database.GetAreas()[0].Name);
            Assert.Equal("Portal edit", (string?)(await Portal("/api/syncAreas.php?direction=pull"))[0]!["Name"]);
            Assert.Equal("08099999999", Database.GetClientById(sale.ClientId)!.Phone);
            Assert.Equal("08099999999", (string?)(await Portal("/api/syncClients.php?direction=pull"))[0]!["Phone"]);
        }

        [Fact]
        public async Task LegacySync_RoundTripThroughSyncPhp_WithSoldPlots()
        {
            var sale = TestDb.Sale(price: 1000000m);
            TestDb.Pay(sale.ContractId, 100000m, "2026-12-01");
            Database.InsertDiscount(new DiscountDto { Name = "Launch", Code = "SAVE10", Type = "PERCENTAGE", PercentageValue = 10m, StartDate = new DateTime(2026, 1, 1), IsActive = true });

            await Sync(new LegacySyncOrchestrator(_ => { }));

            Assert.Equal(100, _progress.Last());
            // The legacy endpoint carries the plot status as the enum's integer, written as a
            // string.
            Assert.Equal(((int)Database.PlotStatus.Sold).ToString(), (string?)(await Portal("/api/sync.php?entity=plots&direction=pull"))[0]!["Status"]);
            // Exactly one payment, the one TestDb.Pay wrote, must reach the portal.
            Assert.Single(await Portal("/api/sync.php?entity=payments&direction=pull"));

            TestDb.Reset();
            await Sync(new LegacySyncOrchestrator(_ => { }));

            Assert.Equal(Database.PlotStatus.Sold, Assert.Single(Database.GetPlotsByArea(sale.AreaId)).Status);
            Assert.Equal("Okafor Ada", Assert.Single(Database.GetSalesContracts()).ClientName);
            // A pulled discount keeps both its percentage and its active flag.
            Assert.Equal((10m, true), (Database.GetDiscountByCode("SAVE10")!.PercentageValue, Database.GetDiscountByCode("SAVE10")!.IsActive));
            Assert.NotNull(Database.GetUserForLogin("admin", "admin123"));
        }

        [Fact]
        public async Task Sync_TakesClientsContractsAndPaymentsSentWithoutACreationDate()
        {
            using (var http = new HttpClient())
            {
                // The rows carry no CreatedAt and send amounts as strings, so the import has to
                // supply the date and parse the numbers.
                foreach (var (entity, row) in new[]
                {
                    ("Clients", "{\"Id\":5,\"FullName\":\"Uche Eze\"}"),
                    ("Contracts", "{\"Id\":6,\"ClientId\":5,\"PlotId\":7,\"OriginalPrice\":\"500\",\"FinalPrice\":\"500\",\"PlanType\":\"Full\"}"),
                    ("Payments", "{\"Id\":8,\"ContractId\":6,\"PaymentDate\":\"2026-12-01\",\"Amount\":\"200\"}")
                })
                    await http.PostAsync($"{_url}/api/sync{entity}.php?direction=push", new StringContent($"[{row}]", Encoding.UTF8, "application/json"));
            }

            await Sync(new NewSyncOrchestrator(_ => { }));

            var summary = Database.GetClientFinancialSummary(5);
            // One plot at 500 with 200 paid shows that the contract and the payment linked up to
            // client 5.
            Assert.Equal((1, 500m, 200m), (summary.TotalPlots, summary.TotalValue, summary.AmountPaid));
            // A missing creation date must come back filled in, not left as the default.
            Assert.NotEqual(DateTime.MinValue, Database.GetClientById(5)!.CreatedAt);

            TestDb.Reset();
            // After the reset the legacy path must read back the same rows pushed through the
            // per-entity endpoints.
            await Sync(new LegacySyncOrchestrator(_ => { }));

            Assert.Equal("Uche Eze", Database.GetClientById(5)!.FullName);
            Assert.Equal(1, Database.GetClientFinancialSummary(5).TotalPlots);
        }

        [Fact]
        public async Task Sync_AmountsRoundTripUnderADecimalCommaCulture()
        {
            // de-DE writes 1500.75 as "1500,75", so these amounts survive only if sync formats and
            // parses numbers independently of the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            Database.InsertDiscount(new DiscountDto { Name = "Launch", Code = "SAVE12", Type = "PERCENTAGE", PercentageValue = 12.5m, IsActive = true });
            // With months 0 the contract is a Full plan whose monthly amount equals the final
            // price.
            var sale = TestDb.Sale(price: 1500.75m, months: 0);
            Database.InsertClientPayment(new ClientPaymentDto { ContractId = sale.ContractId, PaymentDate = new DateTime(2026, 12, 1), Amount = 100.25m, Method = "Cash" });

            await Sync(new NewSyncOrchestrator(_ => { }));
            TestDb.Reset();
            await Sync(new NewSyncOrchestrator(_ => { }));

            var contract = Assert.Single(Database.GetSalesContracts());
            Assert.Equal((1500.75m, 100.25m), (contract.FinalPrice, contract.AmountPaid));
            Assert.Equal(12.5m, Database.GetDiscountByCode("SAVE12")!.PercentageValue);

            // The legacy path repeats the round trip starting from the data the new path just
            // pulled.
            await Sync(new LegacySyncOrchestrator(_ => { }));
            TestDb.Reset();
            await Sync(new LegacySyncOrchestrator(_ => { }));

            Assert.Equal(1500.75m, Assert.Single(Database.GetSalesContracts()).FinalPrice);
        }

        [Fact]
        public async Task Sync_StampsGregorianTimesUnderAThaiCalendar_SoALaterPortalEditWins()
        {
            // th-TH uses the Thai Buddhist calendar, whose year runs 543 ahead, so any
            // culture-sensitive date stamp would compare wrongly against the portal's Gregorian
            // ones.
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");
            var sale = TestDb.Sale();
            var plot = $"\"Id\":9,\"AreaId\":{sale.AreaId},\"FullPrice\":\"500\",\"Status\":\"0\"";
            var contract = $"\"Id\":9,\"ClientId\":{sale.ClientId},\"PlotId\":9,\"OriginalPrice\":\"500\",\"FinalPrice\":\"500\",\"PlanType\":\"Full\"";
            // One minute past now, formatted invariantly, so these edits are newer than any stamp
            // the first sync writes.
            var later = DateTime.UtcNow.AddMinutes(1).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

            // Another desk sends a plot and a contract without a date, then edits them and the area a minute later.
            foreach (var rows in new[]
            {
                new[] { ("Plots", $"{{{plot},\"Code\":\"B9\"}}"), ("Contracts", $"{{{contract},\"Status\":\"Active\"}}") },
                new[] { ("Plots", $"{{{plot},\"Code\":\"B9-edited\",\"LastModified\":\"{later}\"}}"), ("Contracts", $"{{{contract},\"Status\":\"Cancelled\",\"LastModified\":\"{later}\"}}"),
                        ("Areas", $"{{\"Id\":{sale.AreaId},\"Name\":\"Portal edit\",\"LastModified\":\"{later}\"}}") }
            })
            {
                using (var http = new HttpClient())
                    foreach (var (entity, row) in rows)
                        await http.PostAsync($"{_url}/api/sync{entity}.php?direction=push", new StringContent($"[{row}]", Encoding.UTF8, "application/json"));
                // Syncing after each batch stores the undated rows first, so the dated edits must
                // overwrite rows that already exist locally.
                await Sync(new NewSyncOrchestrator(_ => { }));
            }

            Assert.Equal("Portal edit", Database.GetAreas()[0].Name);
            // The plot and contract both use Id 9, so the lookups single out the rows pushed here
            // and not the ones from Sale.
            Assert.Equal("B9-edited", Database.GetPlotsByArea(sale.AreaId).Single(p => p.Id == 9).Code);
            Assert.Equal("Cancelled", Database.GetSalesContracts().Single(c => c.ContractId == 9).Status);
        }

        [Fact]
        public async Task Sync_UserRenamedOnThePortal_UpdatesTheLocalRowThatHasNoDate()
        {
            // This first run pulls the portal's admin account into the empty users table.
            await Sync(new NewSyncOrchestrator(_ => { }));

            foreach (var (orchestrator, name, stamp) in new (ISyncOrchestrator, string, string)[]
            {
                (new NewSyncOrchestrator(_ => { }), "director", "2026-06-01T00:00:00Z"),
                (new LegacySyncOrchestrator(_ => { }), "manager", "2026-07-01T00:00:00Z")
            })
            {
                // The local user row loses its date before each round, so the portal's dated
                // rename has to win over a row with no stamp.
                TestDb.Scalar("UPDATE Users SET UsersLastModified = NULL;");
                // The pulled admin row is renamed, stamped and pushed back as a one-element array.
                var admin = (await Portal("/api/syncUsers.php?direction=pull"))[0]!;
                admin["Username"] = name;
                admin["LastModified"] = stamp;
                using (var http = new HttpClient())
                    await http.PostAsync(_url + "/api/syncUsers.php?direction=push", new StringContent($"[{admin.ToJsonString()}]", Encoding.UTF8, "application/json"));

                await Sync(orchestrator);

                // The rename must update the existing user with Id 1, not add a second row.
                Assert.Equal(1, Assert.Single(Database.GetUsers()).Id);
                Assert.NotNull(Database.GetUserForLogin(name, "admin123"));
            }
        }

        [Fact]
        public async Task Sync_StopsAtTheFailingStep()
        {
            // Under this path the server answers 404, and the new orchestrator must throw with the
            // step name and the status code.
            Environment.SetEnvironmentVariable("IXLAVEL_API_URL", _url + "/missing");
            var error = await Assert.ThrowsAsync<Exception>(() => Sync(new NewSyncOrchestrator(_ => { })));
            Assert.Equal("Areas pull failed: NotFound", error.Message);

            // With the server stopped the legacy run fails on the connection, surfacing
            // HttpRequestException.
            _portal.Dispose();
            Environment.SetEnvironmentVariable("IXLAVEL_API_URL", _url);
            await Assert.ThrowsAsync<HttpRequestException>(() => Sync(new LegacySyncOrchestrator(_ => { })));

            // Neither failing run may report progress; the status list still holds both runs'
            // messages in order.
            Assert.Empty(_progress);
            Assert.Equal("Syncing areas...", _status[1]);
            Assert.Equal("Syncing clients...", _status.Last());
        }
    }
}
