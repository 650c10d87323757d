/*
 * Shows every plot of one area as a tile, with its latest contract, buyer and payment totals, and
 * opens a detail dialog when a tile is clicked. The constructor binds the tile collection to the
 * items control and calls LoadTiles, which the Refresh button also calls. LoadTiles rebuilds the
 * collection from the database, then updates the summary texts and the empty-state panel from the
 * finished tiles. SelectedPlotDetail raises PropertyChanged so that bindings on the window, which
 * is its own DataContext, follow the last opened plot.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static IxlaVel.Desktop.Data.Database;

namespace IxlaVel.Desktop
{
    public partial class AreaPlotsWindow : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// View model for one tile: the plot row plus figures from its most recent contract and
        /// payments. LoadTiles fills it once, and bindings and UpdateStatistics read it.
        /// </summary>
        public class PlotTile
        {
            public Data.PlotDto Plot { get; set; }
            /// <summary>
            /// Code, PriceDisplay and StatusDisplay all read through Plot, so Plot must be set
            /// before any of them is read.
            /// </summary>
            public string Code => Plot.Code;
            /// <summary>
            /// Formats the plot's list price, not the contract's FinalPrice, with no decimals in
            /// the current culture; 2500000 shows as ₦2,500,000 under an en-US culture.
            /// </summary>
            public string PriceDisplay => $"₦{Plot.FullPrice:N0}";
            public string StatusDisplay => Plot.Status.ToString();
            public Brush TileBrush { get; set; } = Brushes.Gray;
            public Brush StatusForeground { get; set; } = Brushes.Black;
            public int? ContractId { get; set; }
            public decimal FinalPrice { get; set; }
            public decimal TotalPaid { get; set; }
            /// <summary>
            /// Clamped at zero so an overpaid contract shows nothing owed: FinalPrice 500000 and
            /// TotalPaid 600000 give 0, not -100000. Because UpdateStatistics sums this per tile,
            /// one tile's overpayment never reduces another tile's balance.
            /// </summary>
            public decimal Outstanding => (FinalPrice - TotalPaid) < 0 ? 0 : (FinalPrice - TotalPaid);
            public string PlanType { get; set; } = "-";
            public int PlanMonths { get; set; }
            public decimal MonthlyAmount { get; set; }
            public string BuyerName { get; set; } = "Not Assigned";
        }

        private readonly int _areaId;
        private readonly string _areaName;
        /// <summary>
        /// Bound as ItemsSource in the constructor; LoadTiles clears and refills this same instance
        /// so the bound control sees each change.
        /// </summary>
        private readonly ObservableCollection<PlotTile> _tiles = new ObservableCollection<PlotTile>();

        private Data.PlotDetailDto _selectedPlotDetail;
        public Data.PlotDetailDto SelectedPlotDetail
        {
            get => _selectedPlotDetail;
            set
            {
                _selectedPlotDetail = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// DataContext and ItemsSource are set before LoadTiles runs, so the first load appears in
        /// the bound controls without any later rebinding.
        /// </summary>
        public AreaPlotsWindow(int areaId, string areaName)
        {
            InitializeComponent();
            DataContext = this;
            _areaId = areaId;
            _areaName = areaName;
            TxtTitle.Text = "Plots - " + areaName;
            PlotsItemsControl.ItemsSource = _tiles;
            LoadTiles();
        }

        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove only works while the left button is held down, so the check keeps it from
            // being called in any other state.
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
                DragMove();
        }

        private void LoadTiles()
        {
            _tiles.Clear();
            var plots = Data.Database.GetPlotsByArea(_areaId);

            // One connection stays open for the whole loop and serves the up to three per-plot
            // queries below.
            using (var conn = new SQLiteConnection(GetConnectionString()))
            {
                conn.Open();

                foreach (var p in plots)
                {
                    int? contractId = null;
                    // These defaults describe a plot with no contract: the plot's own FullPrice as
                    // final price, no plan, no buyer and nothing paid.
                    decimal finalPrice = p.FullPrice;
                    string planType = "-";
                    int planMonths = 0;
                    decimal monthly = 0m;
                    decimal totalPaid = 0m;
                    string buyerName = "Not Assigned";

                    // ── Load the MOST RECENT contract for this plot ───────────
                    using (var cmd = conn.CreateCommand())
                    {
                        // Ordering by Id descending and taking one row picks the contract with the
                        // highest Id, so any older contracts on the same plot are ignored.
                        cmd.CommandText = @"
            SELECT Id, FinalPrice, PlanType, PlanMonths, MonthlyAmount
            FROM ClientContracts
            WHERE PlotId = @PlotId
            ORDER BY Id DESC
            LIMIT 1;";
                        cmd.Parameters.AddWithValue("@PlotId", p.Id);

                        using (var rdr = cmd.ExecuteReader())
                        {
                            if (rdr.Read())
                            {
                                contractId = rdr.GetInt32(0);
                                // Each column is checked for NULL separately; a NULL FinalPrice or
                                // MonthlyAmount keeps the default above instead of failing in the
                                // conversion.
                                if (!rdr.IsDBNull(1))
                                    finalPrice = Convert.ToDecimal(rdr["FinalPrice"], CultureInfo.InvariantCulture);
                                planType = rdr.IsDBNull(2) ? "-" : rdr["PlanType"]?.ToString() ?? "-";
                                planMonths = rdr.IsDBNull(3) ? 0 : Convert.ToInt32(rdr["PlanMonths"], CultureInfo.InvariantCulture);
                                if (!rdr.IsDBNull(4))
                                    monthly = Convert.ToDecimal(rdr["MonthlyAmount"], CultureInfo.InvariantCulture);
                            }
                        }
                    }

                    // ── Get client/buyer name ────────────────────────────────
                    if (p.ClientId.HasValue)
                    {
                        // A linked client wins over the name stored on the plot. If the client row
                        // is missing or its name is NULL, the name stays Not Assigned and the
                        // plot's BuyerName is not used.
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = @"
            SELECT FullName
            FROM Clients
            WHERE Id = @ClientId
            LIMIT 1;";
                            cmd.Parameters.AddWithValue("@ClientId", p.ClientId.Value);

                            object result = cmd.ExecuteScalar();
                            if (result != null && result != DBNull.Value)
                                buyerName = result.ToString();
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(p.BuyerName))
                    {
                        buyerName = p.BuyerName;
                    }

                    // ── TotalPaid: sum ALL payments linked to this contract, deleted ones aside ──
                    if (contractId.HasValue)
                    {
                        using (var cmd = conn.CreateCommand())
                        {
                            // IFNULL turns the SUM over no matching rows, which is NULL, into 0.
                            // Soft-deleted payments are left out, and only payments on the latest
                            // contract are counted.
                            cmd.CommandText = @"
            SELECT IFNULL(SUM(Amount), 0)
            FROM ClientPayments
            WHERE ContractId = @ContractId AND IsDeleted = 0;";
                            cmd.Parameters.AddWithValue("@ContractId", contractId.Value);

                            object result = cmd.ExecuteScalar();
                            if (result != null && result != DBNull.Value)
                                totalPaid = Convert.ToDecimal(result, CultureInfo.InvariantCulture);
                        }
                    }

                    _tiles.Add(new PlotTile
                    {
                        Plot = p,
                        TileBrush = GetBrushForStatus(p.Status),
                        StatusForeground = GetStatusForegroundBrush(p.Status),
                        ContractId = contractId,
                        FinalPrice = finalPrice,
                        TotalPaid = totalPaid,
                        PlanType = planType,
                        PlanMonths = planMonths,
                        MonthlyAmount = monthly,
                        BuyerName = buyerName
                    });
                }

                // Both run after the loop so they see the finished collection; they read only
                // _tiles and do not use the open connection.
                UpdateStatistics();
                UpdateEmptyState();
            }
        }

        private string GetConnectionString()
        {
            // Reads the non-public static ConnectionString field of Data.Database through
            // reflection; a missing field and a null value both end in the exception below.
            var connString = typeof(Data.Database)
                .GetField("ConnectionString", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                ?.GetValue(null)?.ToString();

            if (connString == null)
            {
                throw new InvalidOperationException("Database connection string not found.");
            }

            return connString;
        }

        private void UpdateStatistics()
        {
            int totalPlots = _tiles.Count;
            // Total counts every tile, while each of these three counts only tiles with that exact
            // status.
            int availablePlots = _tiles.Count(t => t.Plot.Status == Data.Database.PlotStatus.Available);
            int soldPlots = _tiles.Count(t => t.Plot.Status == Data.Database.PlotStatus.Sold);
            int pendingPlots = _tiles.Count(t => t.Plot.Status == Data.Database.PlotStatus.Pending);

            TotalPlotsText.Text = $"Total: {totalPlots}";
            AvailablePlotsText.Text = $"Available: {availablePlots}";
            SoldPlotsText.Text = $"Sold: {soldPlots}";
            PendingPlotsText.Text = $"Pending: {pendingPlots}";

            // Expected revenue includes plots without a contract at their list FullPrice, since
            // LoadTiles uses that as FinalPrice's default.
            decimal totalExpectedRevenue = _tiles.Sum(t => t.FinalPrice);
            decimal totalRevenue = _tiles.Sum(t => t.TotalPaid);
            decimal totalOutstanding = _tiles.Sum(t => t.Outstanding);

            RevenueText.Text = $"Revenue: ₦{totalRevenue:N2}";
            ExpectedText.Text = $"Expected: ₦{totalExpectedRevenue:N2}";
            OutstandingText.Text = $"Outstanding: ₦{totalOutstanding:N2}";
        }

        private void UpdateEmptyState()
        {
            // An area with no plots hides the items control and shows the empty-state panel in its
            // place.
            if (_tiles.Count == 0)
            {
                EmptyStatePanel.Visibility = Visibility.Visible;
                PlotsItemsControl.Visibility = Visibility.Collapsed;
            }
            else
            {
                EmptyStatePanel.Visibility = Visibility.Collapsed;
                PlotsItemsControl.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// A new brush is created on each call, so each tile holds its own instance.
        /// </summary>
        private Brush GetBrushForStatus(Data.Database.PlotStatus status)
        {
            switch (status)
            {
                case Data.Database.PlotStatus.Sold: return new SolidColorBrush(Color.FromRgb(76, 175, 80));   // Green
                case Data.Database.PlotStatus.Pending: return new SolidColorBrush(Color.FromRgb(244, 67, 54));    // Red
                default: return new SolidColorBrush(Color.FromRgb(96, 125, 139));   // Gray/Blue
            }
        }

        /// <summary>
        /// Uses the same colours as the tile background for each status, with every other status
        /// falling to the default.
        /// </summary>
        private Brush GetStatusForegroundBrush(Data.Database.PlotStatus status)
        {
            switch (status)
            {
                case Data.Database.PlotStatus.Sold: return new SolidColorBrush(Color.FromRgb(76, 175, 80));
                case Data.Database.PlotStatus.Pending: return new SolidColorBrush(Color.FromRgb(244, 67, 54));
                default: return new SolidColorBrush(Color.FromRgb(96, 125, 139));
            }
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            LoadTiles();
            // The count is read after the reload, so it matches the tiles now on screen.
            MessageBox.Show($"Plot data refreshed successfully.\n\nShowing {_tiles.Count} plot(s) in {_areaName}.",
                "Data Refreshed", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void PlotTile_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The tile's DataContext is its PlotTile from the item template; clicks from elements
            // bound to anything else are ignored.
            if (sender is FrameworkElement fe && fe.DataContext is PlotTile tile)
            {
                // The detail is fetched fresh by plot Id on each click rather than built from the
                // figures already loaded into the tile.
                var detail = Data.Database.GetPlotDetail(tile.Plot.Id);
                if (detail == null)
                {
                    MessageBox.Show($"No detail found for plot {tile.Plot.Code} (Id={tile.Plot.Id}).");
                    return;
                }
                // Set before the dialog opens so bindings on this window show the chosen plot
                // while it is open. ShowDialog blocks until the detail window closes, and the
                // tiles are not reloaded afterwards.
                SelectedPlotDetail = detail;
                var win = new PlotDetailWindow(detail) { Owner = this };
                win.ShowDialog();
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
