/*
 * Shows sales contracts in a grid filtered by date range, status, plan type and free-text search,
 * with four summary totals. LoadContracts pulls the full list from the database into
 * _allContracts, and every filter or search change re-queries that in-memory list, not the
 * database. ApplyFiltersAndSearch feeds the grid, while UpdateTotals works out the totals from the
 * date range alone. The quick-range combo writes dates into the two date pickers through
 * SetQuickRange, and both methods then read the date range from those pickers.
 */
namespace IxlaVel.Desktop.Pages
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using IxlaVel.Desktop.Data;

    public partial class SalesAndAssignmentsPage : Page
    {
        /// <summary>
        /// Full unfiltered result of the last database load; filtering never changes it, so
        /// clearing a filter brings rows back without reloading.
        /// </summary>
        private List<SalesContractDto> _allContracts = new List<SalesContractDto>();

        public SalesAndAssignmentsPage()
        {
            InitializeComponent();
            Loaded += SalesAndAssignmentsPage_Loaded;
        }

        private void SalesAndAssignmentsPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing makes the default range and first load run only once, even if the page
            // raises Loaded again later.
            Loaded -= SalesAndAssignmentsPage_Loaded;

            // Named controls are checked for null here and in the other methods, so a handler
            // never touches a control that is not yet assigned.
            if (DpStart == null || DpEnd == null || ContractsGrid == null)
                return;

            // Default: Today
            SetQuickRange("TODAY");
            // The range is set before loading, so the first grid fill and the first totals already
            // use today's dates.
            LoadContracts();
        }

        // ---------- Loading and filtering ----------

        private void LoadContracts()
        {
            // Replaces the cached list as a whole; the grid and totals are then both worked out
            // again from it.
            _allContracts = Database.GetSalesContracts();
            ApplyFiltersAndSearch();
            UpdateTotals();
        }

        private void ApplyFiltersAndSearch()
        {
            if (ContractsGrid == null ||
                CmbStatusFilter == null ||
                CmbPlanTypeFilter == null ||
                TxtSearch == null)
                return;

            if (_allContracts == null)
            {
                ContractsGrid.ItemsSource = null;
                return;
            }

            // Each filter below wraps the query lazily, and nothing runs until ToList at the end.
            IEnumerable<SalesContractDto> query = _allContracts.AsEnumerable();

            // Date range
            DateTime? start = DpStart?.SelectedDate;
            DateTime? end = DpEnd?.SelectedDate;

            // Comparing on .Date makes both bounds inclusive whole days: with end set to 5 March,
            // a contract created on 5 March at 18:30 still matches.
            if (start.HasValue)
                query = query.Where(c => c.CreatedAt.Date >= start.Value.Date);

            if (end.HasValue)
                query = query.Where(c => c.CreatedAt.Date <= end.Value.Date);

            // Status filter
            if (CmbStatusFilter.SelectedItem is ComboBoxItem statusItem)
            {
                // A missing Tag falls back to ALL, which skips the filter; otherwise the match
                // ignores case.
                string? statusTag = statusItem.Tag?.ToString() ?? "ALL";
                if (statusTag != "ALL")
                {
                    query = query.Where(c =>
                        string.Equals(c.Status, statusTag, StringComparison.OrdinalIgnoreCase));
                }
            }

            // Plan type filter
            if (CmbPlanTypeFilter.SelectedItem is ComboBoxItem planItem)
            {
                string? planTag = planItem.Tag?.ToString() ?? "ALL";
                if (planTag != "ALL")
                {
                    query = query.Where(c =>
                        string.Equals(c.PlanType, planTag, StringComparison.OrdinalIgnoreCase));
                }
            }

            // Search by client name or plot
            string? search = TxtSearch.Text?.Trim().ToLower() ?? "";
            // Both sides are lowercased and the search matches a substring of client name, area
            // name or plot code; a null field counts as empty, and whitespace-only input leaves
            // the query unfiltered.
            if (!string.IsNullOrWhiteSpace(search))
            {
                query = query.Where(c =>
                    (c.ClientName ?? "").ToLower().Contains(search) ||
                    (c.AreaName ?? "").ToLower().Contains(search) ||
                    (c.PlotCode ?? "").ToLower().Contains(search));
            }

            // Newest contracts come first; ToList hands the grid a fixed list, so each later
            // filter change assigns a new one.
            ContractsGrid.ItemsSource = query
                .OrderByDescending(c => c.CreatedAt)
                .ToList();
        }

        private void UpdateTotals()
        {
            if (TxtTotalContracts == null || TxtTotalValue == null ||
                TxtTotalPaid == null || TxtTotalOutstanding == null)
                return;

            // With nothing loaded, all four totals show zero.
            if (_allContracts == null || _allContracts.Count == 0)
            {
                TxtTotalContracts.Text = "0";
                TxtTotalValue.Text = "₦0.00";
                TxtTotalPaid.Text = "₦0.00";
                TxtTotalOutstanding.Text = "₦0.00";
                return;
            }

            // Totals follow the date range only
            DateTime? start = DpStart?.SelectedDate;
            DateTime? end = DpEnd?.SelectedDate;

            IEnumerable<SalesContractDto> query = _allContracts.AsEnumerable();

            if (start.HasValue)
                query = query.Where(c => c.CreatedAt.Date >= start.Value.Date);

            if (end.HasValue)
                query = query.Where(c => c.CreatedAt.Date <= end.Value.Date);

            // Status, plan type and search are ignored here, so the totals can cover more
            // contracts than the grid lists.
            var filtered = query.ToList();

            int count = filtered.Count;
            decimal finalSum = filtered.Sum(c => c.FinalPrice);
            decimal paidSum = filtered.Sum(c => c.AmountPaid);
            decimal outstandingSum = filtered.Sum(c => c.Outstanding);

            TxtTotalContracts.Text = count.ToString();
            // N2 uses the current culture's grouping: 1234567.5 shows as ₦1,234,567.50 under an
            // English culture.
            TxtTotalValue.Text = $"₦{finalSum:N2}";
            TxtTotalPaid.Text = $"₦{paidSum:N2}";
            TxtTotalOutstanding.Text = $"₦{outstandingSum:N2}";
        }

        // ---------- Date & filter events ----------

        private void CmbQuickRange_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            // Only items whose Tag is a string change the range; other selections do nothing.
            if (CmbQuickRange?.SelectedItem is ComboBoxItem item &&
                item.Tag is string tag)
            {
                SetQuickRange(tag);
                ApplyFiltersAndSearch();
                UpdateTotals();
            }
        }

        private void SetQuickRange(string tag)
        {
            if (DpStart == null || DpEnd == null)
                return;

            DateTime today = DateTime.Today;
            // Both stay null unless a case sets them, and a null date clears its picker and
            // removes that bound.
            DateTime? start = null;
            DateTime? end = null;

            switch (tag)
            {
                case "TODAY":
                    start = end = today;
                    break;

                case "YESTERDAY":
                    start = end = today.AddDays(-1);
                    break;

                case "THIS_WEEK":
                    // Shifts DayOfWeek so Monday is 0 and Sunday is 6: on a Wednesday (3) this
                    // gives 2, so the week starts two days back, on Monday.
                    int dowThis = ((int)today.DayOfWeek + 6) % 7;
                    start = today.AddDays(-dowThis);
                    end = today;
                    break;

                case "LAST_WEEK":
                    int dowLast = ((int)today.DayOfWeek + 6) % 7;
                    // Goes back to this week's Monday and then seven days more, ending six days
                    // later on that week's Sunday.
                    start = today.AddDays(-dowLast - 7);
                    end = start.Value.AddDays(6);
                    break;

                case "THIS_MONTH":
                    start = new DateTime(today.Year, today.Month, 1);
                    // The first of next month minus one day gives this month's last day, for
                    // example 29 February in 2024.
                    end = start.Value.AddMonths(1).AddDays(-1);
                    break;

                case "LAST_MONTH":
                    // AddMonths clamps the day, so 31 March 2024 gives 29 February and stays in
                    // the right month; only its year and month are used.
                    DateTime lastMonthDate = today.AddMonths(-1);
                    start = new DateTime(lastMonthDate.Year, lastMonthDate.Month, 1);
                    end = start.Value.AddMonths(1).AddDays(-1);
                    break;

                case "THIS_YEAR":
                    start = new DateTime(today.Year, 1, 1);
                    end = new DateTime(today.Year, 12, 31);
                    break;

                case "LAST_YEAR":
                    start = new DateTime(today.Year - 1, 1, 1);
                    end = new DateTime(today.Year - 1, 12, 31);
                    break;

                case "ALL_TIME":
                    start = null;
                    end = null;
                    break;

                case "CUSTOM":
                default:
                    // CUSTOM and unknown tags leave the pickers as they are, which keeps dates the
                    // user picked by hand.
                    return;
            }

            DpStart.SelectedDate = start;
            DpEnd.SelectedDate = end;
        }

        private void DatePicker_Changed(
            object sender,
            SelectionChangedEventArgs e)
        {
            ApplyFiltersAndSearch();
            UpdateTotals();
        }

        private void Filter_Changed(
            object sender,
            SelectionChangedEventArgs e)
        {
            ApplyFiltersAndSearch();
            UpdateTotals();
        }

        private void TxtSearch_TextChanged(
            object sender,
            TextChangedEventArgs e)
        {
            ApplyFiltersAndSearch();
            UpdateTotals();
        }

        private void BtnRefresh_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Reloads from the database, so any database changes since the last load show up in
            // both the grid and the totals.
            LoadContracts();
        }
    }
}
