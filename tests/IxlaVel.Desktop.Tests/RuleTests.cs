/*
 * Checks the rules the jobs rest on, each test on a database rebuilt by TestDb.Reset. The rules
 * covered are login matching and password forms, role flags, client search, how plot status is
 * read, and how rows from the server merge with local ones. The tests also cover which payments
 * count and the text the contract and plot-detail DTOs build for discounts and plans. Data comes
 * through Database calls and server-shaped DTOs, or through raw SQL run by TestDb.Scalar where a
 * state is set directly in a table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxlaVel.Desktop.Data;
using IxlaVel.Desktop.Data.Sync;
using Xunit;

namespace IxlaVel.Desktop.Tests
{
    // The rules that the jobs rest on.
    public class RuleTests
    {
        public RuleTests() => TestDb.Reset();

        /// <summary>
        /// Inserts a user with web access whose full name is the username and whose email is the
        /// username at example.com. The last argument is passed as the password hash.
        /// </summary>
        private static void AddUser(string username, string role, string passwordHash) =>
            Database.InsertUser(username, username, $"{username}@example.com", role, true, passwordHash);

        [Fact]
        public void Login_AcceptsUsernameOrEmailWithBcryptPhpOrPlainPasswords_AndRefusesTheRest()
        {
            AddUser("ada", "Admin", BCrypt.Net.BCrypt.HashPassword("pw-ada"));
            // Replaces the first four characters of a BCrypt.Net hash with $2y$, the prefix PHP's
            // password_hash writes, keeping the salt and digest.
            AddUser("php", "Staff", "$2y$" + BCrypt.Net.BCrypt.HashPassword("pw-php").Substring(4));
            // A plain password stored as is, then an empty hash, as for a row synced without one.
            AddUser("old", "Staff", "pw-old");
            AddUser("synced", "Staff", "");

            Assert.Equal("ada", Database.GetUserForLogin("ada", "pw-ada")?.Username);
            // Email lookup ignores surrounding spaces and letter case.
            Assert.Equal("ada", Database.GetUserForLogin(" ADA@Example.com ", "pw-ada")?.Username);
            Assert.Equal("php", Database.GetUserForLogin("php", "pw-php")?.Username);
            Assert.Equal("old", Database.GetUserForLogin("old", "pw-old")?.Username);
            Assert.Null(Database.GetUserForLogin("ada", "wrong"));
            Assert.Null(Database.GetUserForLogin("old", "wrong"));
            Assert.Null(Database.GetUserForLogin("nobody", "pw-ada"));
            // An empty stored hash refuses even an empty password.
            Assert.Null(Database.GetUserForLogin("synced", ""));
        }

        [Fact]
        public void Job03_RoleFlagsOfTheLoggedInUserDecideTheMenu()
        {
            // Plain "pw" passwords, which the login rule tested above accepts.
            AddUser("admin", "Admin", "pw");
            AddUser("director", "director", "pw");
            AddUser("staff", "Staff", "pw");
            AddUser("guest", "Auditor", "pw");

            var flags = new[] { "admin", "director", "staff", "guest" }
                .Select(n => Database.GetUserForLogin(n, "pw")!)
                .Select(u => (u.IsDirector, u.IsStaff));

            // Admin and the lower-case role director both set IsDirector, Staff sets IsStaff, and
            // any other role, such as Auditor, sets neither.
            Assert.Equal(new[] { (true, false), (true, false), (false, true), (false, false) }, flags);
        }

        [Fact]
        public void ClientSearch_MatchesNamePhoneOrEmail()
        {
            Database.InsertClient(new ClientDto { FullName = "Ada Okafor", Phone = "0803111", Email = "ada@example.com" });
            Database.InsertClient(new ClientDto { FullName = "Bayo Lawal", Phone = "0805222", Email = "bayo@mail.test" });

            // A search of only spaces lists everyone; otherwise, part of the name, phone or email
            // finds the client.
            Assert.Equal(2, Database.GetClients("  ").Count);
            Assert.Equal("Ada Okafor", Assert.Single(Database.GetClients("Okaf")).FullName);
            Assert.Equal("Bayo Lawal", Assert.Single(Database.GetClients("0805")).FullName);
            Assert.Equal("Bayo Lawal", Assert.Single(Database.GetClients("mail.test")).FullName);
            Assert.Empty(Database.GetClients("zzz"));
        }

        [Fact]
        public void PlotStatus_IsReadWhetherStoredAsTextOrAsANumber()
        {
            var areaId = Database.InsertArea("Epe", "", null);
            Database.InsertPlot(areaId, "P1", 1m, Database.PlotStatus.Sold, "", "");
            // Server rows carry FullPrice and Status as strings: one status as the text Pending,
            // one as the digit 1.
            Database.UpsertPlotsFromServer(new List<Database.PlotSyncDto>
            {
                new() { Id = 50, AreaId = areaId, Code = "P2", FullPrice = "2", Status = "Pending" },
                new() { Id = 51, AreaId = areaId, Code = "P3", FullPrice = "3", Status = "1" }
            });

            // The text Pending is stored as 2.
            Assert.Equal("2", TestDb.Scalar("SELECT Status FROM Plots WHERE Id = 50"));
            // The digit 1 reads back as Sold, the status P1 was inserted with locally. The screen
            // list and the sync export must agree.
            var expected = new[] { Database.PlotStatus.Sold, Database.PlotStatus.Pending, Database.PlotStatus.Sold };
            Assert.Equal(expected, Database.GetPlotsByArea(areaId).Select(p => p.Status));
            Assert.Equal(expected, Database.GetAllPlotsForSync().Select(p => p.Status));
        }

        [Fact]
        public void UpsertFromServer_LastWriteWins()
        {
            var localId = Database.InsertArea("Local name", "", null);
            AddUser("ada", "Staff", "pw");

            // The server copy dated 2000 is older than the local area, so the local name survives,
            // while the unknown Id 90 is added.
            Database.UpsertAreasFromServer(new List<AreaDto>
            {
                new() { Id = localId, Name = "Older server name", LastModified = "2000-01-01T00:00:00Z" },
                new() { Id = 90, Name = "New server area", LastModified = "2000-01-01T00:00:00Z" }
            });
            // A server user with a new Id but the username of the local ada; its 2000 date loses
            // to the local row.
            Database.UpsertUsersFromServer(new List<Database.UserSyncDto>
            {
                new() { Id = 77, Username = "ada", FullName = "Older", Email = "x", Role = "Admin", PasswordHash = "x", LastModified = "2000-01-01T00:00:00Z" }
            });

            Assert.Equal(new[] { "New server area", "Local name" }, Database.GetAreas().Select(a => a.Name));
            // FullName is ada because AddUser uses the username as the full name.
            Assert.Equal(("ada", "Staff"), (Database.GetUsers()[0].FullName, Database.GetUsers()[0].Role));

            Database.UpsertAreasFromServer(new List<AreaDto>
            {
                new() { Id = localId, Name = "Newer server name", LastModified = "2999-01-01T00:00:00Z" }
            });
            // With a 2999 date, the server copies win.
            Database.UpsertUsersFromServer(new List<Database.UserSyncDto>
            {
                new() { Id = 77, Username = "ada", FullName = "Newer", Email = "x", Role = "Admin", PasswordHash = "x", LastModified = "2999-01-01T00:00:00Z" }
            });

            Assert.Equal("Newer server name", Database.GetAreas().Single(a => a.Id == localId).Name);
            // The server user replaced the local ada instead of being added beside it, so there is
            // still one user.
            Assert.Equal(("Newer", 1), (Database.GetUsers()[0].FullName, Database.GetUsers().Count));
        }

        [Fact]
        public void UpsertFromServer_LocalEditsBeatAServerCopyOlderThanThem()
        {
            Database.UpsertUsersFromServer(new List<Database.UserSyncDto>
            {
                new() { Id = 1, Username = "ada", FullName = "Ada", Email = "x", Role = "Staff", PasswordHash = "pw-1", LastModified = "2020-01-01T00:00:00Z" },
                new() { Id = 2, Username = "bola", FullName = "Bola", Email = "x", Role = "Staff", PasswordHash = "pw-1", LastModified = "2020-01-01T00:00:00Z" }
            });
            // The discount arrives in the portal's form, with its value as text and IsActive as 1.
            Database.UpsertDiscountsFromServer(new List<DiscountsSync.DiscountSyncDto>
            {
                new() { Id = 1, Name = "Launch", Code = "SAVE10", Type = "PERCENTAGE", PercentageValue = "10", IsActive = 1, LastModified = "2020-01-01T00:00:00Z" }
            });

            // These edits happen now, later than the 2021 server copies below, so each local
            // change must outlast the next upsert.
            var ada = Database.GetUsers().Single(u => u.Id == 1);
            ada.Role = "Admin";
            Database.UpdateUser(ada);
            Database.UpdateUserPassword(2, "pw-2");
            var discount = Database.GetDiscountByCode("SAVE10")!;
            discount.PercentageValue = 15m;
            Database.UpdateDiscount(discount);

            // The portal's copies, changed on another desk before these edits.
            Database.UpsertUsersFromServer(new List<Database.UserSyncDto>
            {
                new() { Id = 1, Username = "ada", FullName = "Ada", Email = "x", Role = "Staff", PasswordHash = "pw-1", LastModified = "2021-01-01T00:00:00Z" },
                new() { Id = 2, Username = "bola", FullName = "Bola", Email = "x", Role = "Staff", PasswordHash = "pw-1", LastModified = "2021-01-01T00:00:00Z" }
            });
            Database.UpsertDiscountsFromServer(new List<DiscountsSync.DiscountSyncDto>
            {
                new() { Id = 1, Name = "Launch", Code = "SAVE10", Type = "PERCENTAGE", PercentageValue = "10", IsActive = 1, LastModified = "2021-01-01T00:00:00Z" }
            });

            // The role, the new password and the 15% value all outlast the older server copies.
            Assert.Equal("Admin", Database.GetUsers().Single(u => u.Id == 1).Role);
            Assert.NotNull(Database.GetUserForLogin("bola", "pw-2"));
            Assert.Equal(15m, Database.GetDiscountByCode("SAVE10")!.PercentageValue);
        }

        [Fact]
        public void DeletedPayments_AreNotCountedOrListed()
        {
            var sale = TestDb.Sale(price: 1000000m, months: 10);
            TestDb.Pay(sale.ContractId, 100000m, "2026-11-01");
            var deleted = TestDb.Pay(sale.ContractId, 300000m, "2026-11-15");
            var last = TestDb.Pay(sale.ContractId, 200000m, "2026-12-01");
            // Marks the 300,000 payment deleted by setting its flag directly in the table.
            TestDb.Scalar($"UPDATE ClientPayments SET IsDeleted = 1 WHERE Id = {deleted}");

            // Without the deleted payment, 100,000 + 200,000 = 300,000 is paid, leaving 1,000,000
            // − 300,000 = 700,000.
            Assert.Equal(700000m, Database.GetOutstandingBalance());
            Assert.Equal(300000m, Database.GetTotalPaymentsAmount());
            // Before the last payment only 100,000 counts, since the 300,000 between them is
            // deleted.
            Assert.Equal(100000m, Database.GetTotalPaidBeforePayment(last));
            Assert.Equal(300000m, Database.GetSalesContracts()[0].AmountPaid);
            Assert.Equal(300000m, Database.GetClientFinancialSummary(sale.ClientId).AmountPaid);
            Assert.Equal(300000m, Database.GetPlotDetail(sale.PlotId)!.AmountPaid);
            Assert.Equal(2, Database.GetClientPayments(sale.ClientId).Count);
            Assert.Equal(2, Database.GetPaymentsWithDetails().Count);
        }

        [Fact]
        public void Outstanding_NeverBelowZeroWhenOverpaid()
        {
            var sale = TestDb.Sale(price: 100000m);
            TestDb.Pay(sale.ContractId, 150000m, "2026-12-01");

            // 150,000 paid on 100,000 gives 0 outstanding, not −50,000, in all three readers.
            Assert.Equal(0m, Database.GetSalesContracts()[0].Outstanding);
            Assert.Equal(0m, Database.GetClientFinancialSummary(sale.ClientId).Outstanding);
            Assert.Equal(0m, Database.GetPlotDetail(sale.PlotId)!.Outstanding);
        }

        [Fact]
        public void DiscountLabels()
        {
            var none = new SalesContractDto { FinalPrice = 900m };
            // Type is matched in any letter case, so lower-case percentage still gives the percent
            // label.
            var percent = new SalesContractDto { FinalPrice = 900m, DiscountType = "percentage", DiscountValue = 10m, DiscountAmount = 100m };
            var amount = new SalesContractDto { FinalPrice = 900m, DiscountType = "AMOUNT", DiscountValue = 100m, DiscountAmount = 100m };

            Assert.Equal("₦900.00", none.FinalPriceWithDiscountLabel);
            Assert.Equal("₦900.00 (10% off)", percent.FinalPriceWithDiscountLabel);
            // A percentage shows DiscountValue followed by %, an amount shows it in naira, and no
            // type shows the price alone.
            Assert.Equal("₦900.00 (₦100.00 off)", amount.FinalPriceWithDiscountLabel);
            Assert.Equal("Discount: None", new PlotDetailDto().DiscountSummary);
            // The plot-detail summary shows both the percent and the naira amount for a
            // percentage, only the amount otherwise, and None without a type.
            Assert.Equal("Discount: 10% (₦100.00)", new PlotDetailDto { DiscountType = "PERCENTAGE", DiscountValue = 10m, DiscountAmount = 100m }.DiscountSummary);
            Assert.Equal("Discount: ₦100.00", new PlotDetailDto { DiscountType = "AMOUNT", DiscountValue = 100m, DiscountAmount = 100m }.DiscountSummary);
        }

        [Fact]
        public void PlotDetailSummaryLines()
        {
            var unsold = new PlotDetailDto();
            var full = new PlotDetailDto { PlanType = "Full", ContractCreatedAt = new DateTime(2026, 1, 10), PlanMonths = 0, MonthlyAmount = 0m };
            var installment = new PlotDetailDto { PlanType = "Installment", PlanMonths = 6, MonthlyAmount = 50m, ContractCreatedAt = new DateTime(2026, 1, 10) };

            Assert.Equal(("Plan: N/A", "Schedule: N/A"), (unsold.PlanSummary, unsold.ScheduleSummary));
            // A Full plan has no schedule, so its schedule line reads N/A like an unsold plot's.
            Assert.Equal(("Plan: Full", "Schedule: N/A"), (full.PlanSummary, full.ScheduleSummary));
            Assert.Equal("Plan: Installment (6 months, ₦50.00/month)", installment.PlanSummary);
            // Without NextDueDate, the next due date is one month after the contract date: 10 Jan
            // 2026 gives 10 Feb 2026.
            Assert.Equal("Schedule: 6 months, ₦50.00/month | Next due: 10 Feb 2026", installment.ScheduleSummary);
            // A set NextDueDate is shown instead.
            installment.NextDueDate = new DateTime(2026, 7, 10);
            Assert.Equal("Schedule: 6 months, ₦50.00/month | Next due: 10 Jul 2026", installment.ScheduleSummary);
        }
    }
}
