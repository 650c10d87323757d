/*
 * Runs one xUnit test per job, each on a database that TestDb.Reset rebuilds in the constructor,
 * because xUnit creates a new instance of the class for every test. A test builds its data through
 * Database calls and the TestDb helpers Sale and Pay. It then checks the figures and labels the
 * matching screen would show, each expected number following from the prices and payments it set
 * up.
 */
using System;
using System.IO;
using System.Linq;
using IxlaVel.Desktop.Data;
using Xunit;

namespace IxlaVel.Desktop.Tests
{
    // One test for each job in JOBS.md, through the Database calls its screen makes.
    public class JobTests
    {
        public JobTests() => TestDb.Reset();

        [Fact]
        public void Job01_StartCreatesTheDatabaseAndARestartKeepsIt()
        {
            // The file exists before the test does anything, so the reset in the constructor has
            // already created the database.
            Assert.True(File.Exists(TestDb.DbPath));
            Database.InsertArea("Ajah", "", null);

            // Initializing again over the existing file must keep the area and add no user, as the
            // two assertions below require.
            Database.Initialize();

            Assert.Single(Database.GetAreas());
            Assert.Empty(Database.GetUsers());
        }

        [Fact]
        public void Job02_LogInWithTheBcryptPasswordSavedForANewUser()
        {
            Database.InsertUser(new UserDto
            {
                FullName = "Bola Ade", Username = "bola", Email = "bola@example.com", Role = "Staff",
                PasswordHash = BCrypt.Net.BCrypt.HashPassword("s3cret")
            });

            // The plain password is checked against the bcrypt hash stored above; the full name
            // proves the right row came back.
            var user = Database.GetUserForLogin("bola", "s3cret");

            Assert.NotNull(user);
            Assert.Equal("Bola Ade", user!.FullName);
        }

        [Fact]
        public void Job04_DashboardFigures()
        {
            // One sold plot at 1,000,000 with 400,000 paid on it, beside a second plot that stays
            // Available.
            var sale = TestDb.Sale(price: 1000000m);
            Database.InsertPlot(sale.AreaId, "A2", 500000m, Database.PlotStatus.Available, "", "");
            TestDb.Pay(sale.ContractId, 400000m, "2026-12-01");

            // 1,500,000 is both plot prices added, 1,000,000 + 500,000, so the unsold plot is
            // expected to count too.
            Assert.Equal(1500000m, Database.GetTotalRevenue());
            Assert.Equal(2, Database.GetActivePlotsCount());
            Assert.Equal(1, Database.GetClientsCount());
            // Only the contract owes money: 1,000,000 − 400,000 = 600,000, and the Available plot
            // adds nothing.
            Assert.Equal(600000m, Database.GetOutstandingBalance());
        }

        [Fact]
        public void Job05_CreateAndListAreas()
        {
            Database.InsertArea("Ajah", "Old", null);
            var id = Database.InsertArea("Epe", "Lagoon side", 250000m);

            var areas = Database.GetAreas();

            // Epe, added second, is expected first, and its row must carry the Id, description and
            // base price it was inserted with.
            Assert.Equal(new[] { "Epe", "Ajah" }, areas.Select(a => a.Name));
            Assert.Equal(id, areas[0].Id);
            Assert.Equal("Lagoon side", areas[0].Description);
            Assert.Equal(250000m, areas[0].BasePricePerPlot);
            // LastModified is filled on insert even though the call never passes it.
            Assert.NotNull(areas[0].LastModified);
        }

        [Fact]
        public void Job06_AddAPlotToAnArea()
        {
            var areaId = Database.InsertArea("Epe", "", null);

            Database.InsertPlot(areaId, "E-01", 300000m, Database.PlotStatus.Available, "", "");

            var plot = Assert.Single(Database.GetPlotsByArea(areaId));
            Assert.Equal("E-01", plot.Code);
            Assert.Equal(300000m, plot.FullPrice);
            Assert.Equal(Database.PlotStatus.Available, plot.Status);
        }

        [Fact]
        public void Job07_PlotTilesAndPlotDetail()
        {
            // Twelve months on 1,200,000 gives 1,200,000 / 12 = 100,000 a month, the figure
            // PlanSummary shows.
            var sale = TestDb.Sale(price: 1200000m, months: 12);
            Database.InsertPlot(sale.AreaId, "A2", 500000m, Database.PlotStatus.Available, "", "");
            TestDb.Pay(sale.ContractId, 100000m, "2026-12-01");

            var tiles = Database.GetPlotsByArea(sale.AreaId);
            var detail = Database.GetPlotDetail(sale.PlotId)!;

            // The sold plot A1 is listed before A2, which was added after it.
            Assert.Equal(new[] { Database.PlotStatus.Sold, Database.PlotStatus.Available }, tiles.Select(t => t.Status));
            Assert.Equal("Lekki Gardens", detail.AreaName);
            Assert.Equal("A1", detail.PlotCode);
            Assert.Equal("Okafor Ada", detail.ClientName);
            Assert.Equal("Plan: Installment (12 months, ₦100,000.00/month)", detail.PlanSummary);
            // Amounts read with the naira sign, thousands separators and two decimals; 1,200,000 −
            // 100,000 = 1,100,000 outstanding.
            Assert.Equal("Paid: ₦100,000.00 | Outstanding: ₦1,100,000.00", detail.AmountPaidAndOutstanding);
            Assert.Equal("Total value: ₦1,200,000.00", detail.TotalValueSummary);
        }

        [Fact]
        public void Job08_EditDeleteAndSavePlots()
        {
            var areaId = Database.InsertArea("Epe", "", null);
            Database.InsertPlot(areaId, "E-01", 300000m, Database.PlotStatus.Available, "", "");
            Database.InsertPlot(areaId, "E-02", 300000m, Database.PlotStatus.Available, "", "");

            var plots = Database.GetPlotsByArea(areaId);
            Database.DeletePlot(plots[1].Id);
            plots[0].Code = "E-01A";
            // After the second listed plot is deleted and a new code is saved on the first, only
            // the renamed plot may remain.
            Database.UpdatePlot(plots[0]);

            var left = Assert.Single(Database.GetPlotsByArea(areaId));
            Assert.Equal("E-01A", left.Code);
        }

        [Fact]
        public void Job09_AddAClientWithADiscountedPlotPurchase()
        {
            // A 10% percentage discount, which the sale below applies by its code.
            Database.InsertDiscount(new DiscountDto { Name = "Launch", Code = "SAVE10", Type = "PERCENTAGE", PercentageValue = 10m, IsActive = true });

            var sale = TestDb.Sale(price: 1000000m, months: 0, discountCode: "SAVE10");

            var client = Assert.Single(Database.GetClients());
            // The first client and first contract get the codes CL-000001 and CT-000001.
            Assert.Equal("CL-000001", client.ClientId);
            var contract = Assert.Single(Database.GetSalesContracts());
            // 10% off 1,000,000 leaves 900,000, and a zero-month plan is stored as Full.
            Assert.Equal(900000m, contract.FinalPrice);
            Assert.Equal("Full", contract.PlanType);
            Assert.Equal("CT-000001", Database.GetPlotDetail(sale.PlotId)!.ContractCode);
            var plot = Assert.Single(Database.GetPlotsByArea(sale.AreaId));
            // The sale marks the plot Sold and links it to the buyer.
            Assert.Equal(Database.PlotStatus.Sold, plot.Status);
            Assert.Equal(sale.ClientId, plot.ClientId);
        }

        [Fact]
        public void Job10_ClientListSummaryPlotsAndPayments()
        {
            var sale = TestDb.Sale(price: 1000000m, months: 10);
            TestDb.Pay(sale.ContractId, 100000m, "2026-11-01");
            TestDb.Pay(sale.ContractId, 100000m, "2026-12-01");

            // A null search lists every client.
            var client = Assert.Single(Database.GetClients(null));
            var summary = Database.GetClientFinancialSummary(client.Id);
            var plots = Database.GetClientPlots(client.Id);
            var payments = Database.GetClientPayments(client.Id);

            // 1,000,000 over 10 months is 100,000 a month; two payments of 100,000 leave 800,000
            // outstanding.
            Assert.Equal((1, 1000000m, 200000m, 800000m, "Installment", 10, 100000m),
                (summary.TotalPlots, summary.TotalValue, summary.AmountPaid, summary.Outstanding, summary.PlanType, summary.PlanMonths, summary.MonthlyAmount));
            Assert.Equal("A1", Assert.Single(plots).PlotCode);
            // Payments come newest first: the December payment before the November one.
            Assert.Equal(new[] { new DateTime(2026, 12, 1), new DateTime(2026, 11, 1) }, payments.Select(p => p.PaymentDate));
            Assert.StartsWith("INV-", payments[0].InvoiceNumber);
        }

        [Fact]
        public void Job11_ClientDetailsAndEdit()
        {
            var sale = TestDb.Sale();

            var client = Database.GetClientById(sale.ClientId)!;
            client.Phone = "08099999999";
            client.DateOfBirth = new DateTime(1990, 5, 17);
            Database.UpdateClient(client);

            var saved = Database.GetClientById(sale.ClientId)!;
            // The client code and the creation time must survive the update untouched.
            Assert.Equal("CL-000001", saved.ClientId);
            Assert.Equal("08099999999", saved.Phone);
            Assert.Equal(new DateTime(1990, 5, 17), saved.DateOfBirth);
            Assert.NotEqual(DateTime.MinValue, saved.CreatedAt);
        }

        [Fact]
        public void Job12_ReceiptFigures()
        {
            var sale = TestDb.Sale(price: 1000000m);
            TestDb.Pay(sale.ContractId, 300000m, "2026-11-01");
            // Id of the second payment, the one the receipt is built for.
            var second = TestDb.Pay(sale.ContractId, 200000m, "2026-12-01");

            var info = Database.GetPaymentReceiptInfo(second)!;

            Assert.Equal(("CL-000001", "Okafor Ada", "Lekki Gardens", "A1", 200000m, new DateTime(2026, 12, 1)),
                (info.ClientCode, info.ClientName, info.AreaName, info.PlotCode, info.Amount, info.PaymentDate));
            // Only the earlier 300,000 counts as paid before it; the 200,000 itself is left out.
            Assert.Equal(300000m, Database.GetTotalPaidBeforePayment(second));

            // The pages fill these beside the program: the logo's address, then the data before </head>.
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            Assert.True(File.Exists(Path.Combine(dir, "Assets", "ixlavel-logo.png")));
            foreach (var (file, data) in new[] { ("receipt.html", "window.RECEIPT_DATA"), ("report.html", "window.REPORT_DATA") })
            {
                var html = File.ReadAllText(Path.Combine(dir, "Templates", file));
                Assert.Contains("{{LOGO_PATH}}", html);
                Assert.Contains("</head>", html);
                Assert.Contains(data, html);
            }
        }

        [Fact]
        public void Job14_SalesContractsWithTotals()
        {
            var sale = TestDb.Sale(price: 1000000m, months: 10);
            TestDb.Pay(sale.ContractId, 250000m, "2026-12-01");

            var row = Assert.Single(Database.GetSalesContracts());

            Assert.Equal(("Okafor Ada", "Lekki Gardens", "A1", "Installment", 10, "Active"),
                (row.ClientName, row.AreaName, row.PlotCode, row.PlanType, row.PlanMonths, row.Status));
            // 1,000,000 − 250,000 = 750,000 outstanding on the one contract.
            Assert.Equal((250000m, 750000m), (row.AmountPaid, row.Outstanding));
            // CreatedAt is set at insert and compared by date against the current UTC day.
            Assert.Equal(DateTime.UtcNow.Date, row.CreatedAt.Date);
        }

        [Fact]
        public void Job13And15_RecordedPaymentsListWithInvoiceAndTotals()
        {
            var sale = TestDb.Sale(price: 1000000m);
            var id = TestDb.Pay(sale.ContractId, 400000m, "2026-12-01");

            var row = Assert.Single(Database.GetPaymentsWithDetails());

            // The invoice number is INV- followed by the payment's own Id.
            Assert.Equal(($"INV-{id}", "Okafor Ada", "A1", 400000m, new DateTime(2026, 12, 1)),
                (row.InvoiceNumber, row.ClientName, row.PlotCode, row.Amount, row.PaymentDate));
            // Totals over all contracts and all payments: the final price of 1,000,000 and the
            // 400,000 paid.
            Assert.Equal(1000000m, Database.GetTotalContractsFinalPrice());
            Assert.Equal(400000m, Database.GetTotalPaymentsAmount());
        }

        [Fact]
        public void Job16_CreateAndEditDiscounts()
        {
            // Starts as a fixed-amount discount with a date range and a use limit.
            Database.InsertDiscount(new DiscountDto
            {
                Name = "Launch", Code = "LG-ABC123", Type = "AMOUNT", AmountValue = 50000m,
                StartDate = new DateTime(2026, 1, 1), EndDate = new DateTime(2026, 12, 31), MaxUses = 5, IsActive = true
            });

            var discount = Assert.Single(Database.GetDiscounts());
            discount.Type = "PERCENTAGE";
            discount.PercentageValue = 5m;
            discount.AmountValue = null;
            discount.IsActive = false;
            Database.UpdateDiscount(discount);

            var saved = Database.GetDiscountByCode("LG-ABC123")!;
            // The type, value and active flag change and AmountValue is cleared to null. MaxUses
            // and EndDate, not touched before the update, keep their values.
            Assert.Equal(("PERCENTAGE", 5m, (decimal?)null, false, 5), (saved.Type, saved.PercentageValue, saved.AmountValue, saved.IsActive, saved.MaxUses));
            Assert.Equal(new DateTime(2026, 12, 31), saved.EndDate);
        }

        [Fact]
        public void Job17_AddEditResetAndDeactivateUsers()
        {
            var user = new UserDto
            {
                FullName = "Chi Obi", Username = "chi", Email = "chi@example.com", Role = "Staff",
                AllowWebAccess = true, PasswordHash = BCrypt.Net.BCrypt.HashPassword("first")
            };
            Database.InsertUser(user);

            // user.Id is read after InsertUser, so this lookup depends on the insert having
            // written the new Id into the object.
            var listed = Database.GetUsers().Find(u => u.Id == user.Id)!;
            listed.Role = "Admin";
            Database.UpdateUser(listed);
            // UpdateUserPassword takes the plain password; the login check at the end proves
            // "second" is then accepted.
            Database.UpdateUserPassword(user.Id, "second");
            Database.SetUserAllowWebAccess(user.Id, false);

            // There is still one user, now an Admin without web access.
            var saved = Assert.Single(Database.GetUsers());
            Assert.Equal(("Admin", false), (saved.Role, saved.AllowWebAccess));
            Assert.NotNull(Database.GetUserForLogin("chi", "second"));
        }
    }
}
