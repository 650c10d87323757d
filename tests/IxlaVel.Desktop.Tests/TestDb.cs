/*
 * Helpers that give each test an empty SQLite file and seed it with a sale, a payment, or raw SQL.
 * Reset deletes the file and calls Database.Initialize; Sale then writes through Database calls,
 * while Pay and Scalar open their own connections on the same file. Because one file is shared,
 * the assembly attribute turns off parallel tests, and a module initializer fixes the culture to
 * invariant before any test runs.
 */
using System;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using IxlaVel.Desktop.Data;
using Xunit;

// Database keeps one ixlavel.db beside the running assembly: the tests share it, one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxlaVel.Desktop.Tests
{
    internal static class TestDb
    {
        public static readonly string DbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ixlavel.db");
        /// <summary>
        /// Foreign-key enforcement is off on these connections, so raw SQL here is not checked
        /// against parent rows.
        /// </summary>
        private static readonly string ConnectionString = $"Data Source={DbPath};Version=3;Foreign Keys=False;";

        /// <summary>
        /// Runs once when the assembly loads; the default covers threads started later, the second
        /// line the current one, and the culture tests override it only on their own thread.
        /// </summary>
        [ModuleInitializer]
        internal static void UseInvariantCulture()
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        }

        // A fresh, empty database, as on a first start.
        public static void Reset()
        {
            // Pooled connections can keep the file open, which would make the delete fail.
            SQLiteConnection.ClearAllPools();
            if (File.Exists(DbPath))
                File.Delete(DbPath);
            Database.Initialize();
        }

        /// <summary>
        /// Each call opens its own connection and returns the first column of the first row, or
        /// null for statements such as UPDATE that return none.
        /// </summary>
        public static object? Scalar(string sql)
        {
            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();
            using var cmd = new SQLiteCommand(sql, conn);
            return cmd.ExecuteScalar();
        }

        // A plot sold to a new client, through the calls AddClientWindow makes in its order.
        public static (int AreaId, int PlotId, int ClientId, int ContractId) Sale(
            decimal price = 1000000m, int months = 10, string? discountCode = null)
        {
            var areaId = Database.InsertArea("Lekki Gardens", "Phase 1", price);
            var plotId = Database.InsertPlot(areaId, "A1", price, Database.PlotStatus.Available, "", "");

            var clientId = Database.InsertClient(new ClientDto
            {
                Surname = "Okafor", FirstName = "Ada", FullName = "Okafor Ada",
                Phone = "08030000001", Email = "ada@example.com"
            });
            // The code is the row id padded to six digits: id 1 gives CL-000001.
            Database.UpdateClientCode(clientId, $"CL-{clientId:D6}");

            var discount = discountCode == null ? null : Database.GetDiscountByCode(discountCode);
            // A PERCENTAGE discount takes that share of the price: 10 on 1,000,000 is 100,000 off,
            // leaving 900,000; other types take AmountValue, and no discount gives 0.
            var discountAmount = discount?.Type == "PERCENTAGE" ? price * discount.PercentageValue!.Value / 100m : discount?.AmountValue ?? 0m;
            var finalPrice = price - discountAmount;
            var planType = months > 0 ? "Installment" : "Full";
            // Installment plans round the monthly amount up: 1,000,000 over 10 months is 100,000,
            // 1000 over 3 is 334; with 0 months the plan is Full and the monthly amount is the
            // final price.
            var contractId = Database.InsertClientContract(
                clientId: clientId, plotId: plotId, originalPrice: price,
                discountCode: discount?.Code, discountType: discount?.Type,
                discountValue: discount?.PercentageValue ?? discount?.AmountValue, discountAmount: discountAmount,
                finalPrice: finalPrice, planType: planType, planMonths: months,
                monthlyAmount: months > 0 ? Math.Ceiling(finalPrice / months) : finalPrice, contractId: null);
            Database.UpdateContractCode(contractId, $"CT-{contractId:D6}");

            // The plot is re-read, marked sold to the new client and written back, so it ends up
            // Sold with that client's id.
            var plot = Database.GetPlotsByArea(areaId).First(p => p.Id == plotId);
            plot.Status = Database.PlotStatus.Sold;
            plot.ClientId = clientId;
            plot.BuyerName = "Okafor Ada";
            Database.UpdatePlot(plot);

            return (areaId, plotId, clientId, contractId);
        }

        // A payment written the way RecordPaymentWindow and RecordPaymentDashboardWindow write it.
        public static int Pay(int contractId, decimal amount, string date)
        {
            using var conn = new SQLiteConnection(ConnectionString);
            conn.Open();
            // Pay writes every sync column itself: a new Uuid, a LastModified stamp and IsDeleted
            // 0.
            using var insert = new SQLiteCommand(@"
                INSERT INTO ClientPayments
                    (ContractId, PaymentDate, Amount, Method, Reference, Notes, CreatedAt, Uuid, LastModified, IsDeleted)
                VALUES (@ContractId, @PaymentDate, @Amount, 'Bank Transfer', 'TRF-1', NULL, @CreatedAt, @Uuid, @LastModified, 0);", conn);
            insert.Parameters.AddWithValue("@ContractId", contractId);
            insert.Parameters.AddWithValue("@PaymentDate", date);
            insert.Parameters.AddWithValue("@Amount", amount);
            // CreatedAt is local time and LastModified is UTC, both rendered with the current
            // culture's calendar, which the module initializer sets to invariant.
            insert.Parameters.AddWithValue("@CreatedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            insert.Parameters.AddWithValue("@Uuid", Guid.NewGuid().ToString());
            insert.Parameters.AddWithValue("@LastModified", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
            insert.ExecuteNonQuery();
            // The invoice number needs the row id, known only after the insert: id 3 gives INV-3.
            var id = conn.LastInsertRowId;
            using var invoice = new SQLiteCommand("UPDATE ClientPayments SET InvoiceNumber = @Inv WHERE Id = @Id;", conn);
            invoice.Parameters.AddWithValue("@Inv", $"INV-{id}");
            invoice.Parameters.AddWithValue("@Id", id);
            invoice.ExecuteNonQuery();
            return (int)id;
        }
    }
}
