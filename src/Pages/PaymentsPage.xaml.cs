/*
 * Shows a filterable list of payments with running totals, and opens a printable receipt for a
 * chosen payment. LoadPayments fills _allPayments, the in-memory list that ApplyFilters and
 * UpdateTotals both read. ApplyFilters never goes back to the database, but UpdateTotals
 * re-queries the expected and outstanding totals on every call. Quick-range picks, date changes
 * and search edits each re-run ApplyFilters and then UpdateTotals. A receipt merges payment and
 * client data into an HTML template, writes it to a temporary file, and hands that file to the
 * shell to open.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using IxlaVel.Desktop.Data;

namespace IxlaVel.Desktop.Pages
{
    public partial class PaymentsPage : Page
    {
        // Resolve paths relative to the application output directory
        private static string GetBaseDir() => AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Both folders are rebuilt from the output directory on every call, so templates and
        /// assets must ship beside the executable.
        /// </summary>
        private static string GetTemplatesDir() => Path.Combine(GetBaseDir(), "Templates");
        private static string GetAssetsDir() => Path.Combine(GetBaseDir(), "Assets");
        /// <summary>
        /// Starts empty rather than null so the filters have something to enumerate before the
        /// first load; it is replaced wholesale on each load.
        /// </summary>
        private List<PaymentRowDto> _allPayments = new();

        public PaymentsPage()
        {
            InitializeComponent();
            Loaded += PaymentsPage_Loaded;
        }

        private void PaymentsPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Prevent firing multiple times
            Loaded -= PaymentsPage_Loaded;
            
            // Ensure controls are initialized before using them
            if (DpStart == null || DpEnd == null || PaymentsGrid == null)
                return;
                
            // The range is set before loading so the first grid fill is already limited to today.
            SetQuickRange("TODAY");
            LoadPayments();
        }

        private void LoadPayments()
        {
            // Replaces the whole cached list; the filters then work only on this snapshot until
            // the next load or Refresh.
            _allPayments = Database.GetPaymentsWithDetails();
            ApplyFilters();
            UpdateTotals();
        }

        private void ApplyFilters()
        {
            if (PaymentsGrid == null || _allPayments == null) return;

            DateTime? start = DpStart?.SelectedDate;
            DateTime? end = DpEnd?.SelectedDate;
            // A missing search box or blank text gives an empty term, which skips the text filter
            // entirely.
            string term = TxtSearch?.Text?.Trim().ToLower() ?? string.Empty;

            IEnumerable<PaymentRowDto> filtered = _allPayments.AsEnumerable();

            // Both sides are cut to .Date, so the end day is inclusive: a payment late in the
            // evening of the end date still passes.
            if (start.HasValue)
                filtered = filtered.Where(p => p.PaymentDate.Date >= start.Value.Date);
            if (end.HasValue)
                filtered = filtered.Where(p => p.PaymentDate.Date <= end.Value.Date);

            if (!string.IsNullOrWhiteSpace(term))
            {
                // A row matches if any one of the five fields contains the term; empty or null
                // fields are skipped so ToLower is never called on null.
                filtered = filtered.Where(p =>
                    (!string.IsNullOrEmpty(p.InvoiceNumber) && p.InvoiceNumber.ToLower().Contains(term)) ||
                    (!string.IsNullOrEmpty(p.ClientName) && p.ClientName.ToLower().Contains(term)) ||
                    (!string.IsNullOrEmpty(p.AreaName) && p.AreaName.ToLower().Contains(term)) ||
                    (!string.IsNullOrEmpty(p.PlotCode) && p.PlotCode.ToLower().Contains(term)) ||
                    (!string.IsNullOrEmpty(p.Reference) && p.Reference.ToLower().Contains(term)));
            }

            // Newest payments come first, and ToList gives the grid a fixed list rather than a
            // query that would re-run on each enumeration.
            PaymentsGrid.ItemsSource = filtered.OrderByDescending(p => p.PaymentDate).ToList();
        }

        private void UpdateTotals()
        {
            if (TxtTotalReceived == null || TxtTotalExpected == null || TxtTotalOutstanding == null)
                return;

            if (_allPayments == null)
            {
                TxtTotalReceived.Text = "₦0.00";
                TxtTotalExpected.Text = "₦0.00";
                TxtTotalOutstanding.Text = "₦0.00";
                return;
            }

            // Total Received: Sum of Amount for payments in selected date range
            DateTime? start = DpStart?.SelectedDate;
            DateTime? end = DpEnd?.SelectedDate;

            // Only the date range is applied here, not the search term, so Total Received can
            // include rows the search hides from the grid.
            IEnumerable<PaymentRowDto> filtered = _allPayments.AsEnumerable();
            if (start.HasValue)
                filtered = filtered.Where(p => p.PaymentDate.Date >= start.Value.Date);
            if (end.HasValue)
                filtered = filtered.Where(p => p.PaymentDate.Date <= end.Value.Date);

            // An empty range sums to 0.
            decimal totalReceived = filtered.Sum(p => p.Amount);

            // Database totals (not affected by date filters)
            decimal totalExpected = Database.GetTotalContractsFinalPrice(); // Sum of FinalPrice from contracts
            decimal totalPaidAll = Database.GetTotalPaymentsAmount(); // Sum of ALL payment amounts, deleted ones aside
            // Overpayment is clamped: with 1,000 expected and 1,200 paid, the difference of -200
            // shows as 0.00.
            decimal totalOutstanding = Math.Max(0, totalExpected - totalPaidAll); // Can't be negative

            TxtTotalReceived.Text = $"₦{totalReceived:N2}";
            TxtTotalExpected.Text = $"₦{totalExpected:N2}";
            TxtTotalOutstanding.Text = $"₦{totalOutstanding:N2}";
        }

        private void CmbQuickRange_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only items whose Tag is a string change the range; anything else is ignored.
            if (CmbQuickRange?.SelectedItem is ComboBoxItem item &&
                item.Tag is string tag)
            {
                SetQuickRange(tag);
                ApplyFilters();
                UpdateTotals();
            }
        }

        /// <summary>
        /// An unrecognised tag returns before the pickers are touched, leaving the current range in
        /// place.
        /// </summary>
        private void SetQuickRange(string tag)
        {
            if (DpStart == null || DpEnd == null) return;

            DateTime today = DateTime.Today;
            DateTime start, end;

            switch (tag)
            {
                case "TODAY":
                    start = end = today;
                    break;
                case "YESTERDAY":
                    start = end = today.AddDays(-1);
                    break;
                // Six days back plus today gives seven days inclusive.
                case "LAST7":
                    start = today.AddDays(-6);
                    end = today;
                    break;
                case "THIS_MONTH":
                    start = new DateTime(today.Year, today.Month, 1);
                    // Going to the first of the next month and stepping back one day lands on the
                    // month's last day, whether it has 28, 29, 30 or 31 days.
                    end = start.AddMonths(1).AddDays(-1);
                    break;
                case "LAST_MONTH":
                    // AddMonths handles the year change, so in January this lands in December of
                    // the previous year.
                    var lastMonth = today.AddMonths(-1);
                    start = new DateTime(lastMonth.Year, lastMonth.Month, 1);
                    end = start.AddMonths(1).AddDays(-1);
                    break;
                case "THIS_YEAR":
                    start = new DateTime(today.Year, 1, 1);
                    end = new DateTime(today.Year, 12, 31);
                    break;
                case "LAST_YEAR":
                    start = new DateTime(today.Year - 1, 1, 1);
                    end = new DateTime(today.Year - 1, 12, 31);
                    break;
                default:
                    return;
            }

            DpStart.SelectedDate = start;
            DpEnd.SelectedDate = end;
        }

        /// <summary>
        /// Grid and totals are both refreshed, because the received total depends on the dates.
        /// </summary>
        private void DatePicker_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Update totals when date range changes
            ApplyFilters();
            UpdateTotals();
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            // Refresh re-reads from the database; the search and date filters are kept and
            // reapplied inside LoadPayments.
            LoadPayments();
        }

        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Update totals when search filters change (date range might still apply)
            ApplyFilters();
            UpdateTotals();
        }

        private void BtnViewInvoice_Click(object sender, RoutedEventArgs e)
        {
            // This handler acts only when the clicked row's DataContext is not a payment row.
            if (!(sender is FrameworkElement fe &&
                fe.DataContext is PaymentRowDto))
            {
                MessageBox.Show("Unable to load invoice details.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnViewReceipt_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe &&
                fe.DataContext is PaymentRowDto row)
            {
                OpenReceiptForPayment(row);
            }
            else
            {
                MessageBox.Show("Unable to load receipt.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OpenReceiptForPayment(PaymentRowDto row)
        {
            try
            {
                // A null result means no receipt data exists for this payment id, and the method
                // stops before building anything.
                var info = Database.GetPaymentReceiptInfo(row.Id);
                if (info == null)
                {
                    MessageBox.Show("Payment details not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                var summary = Database.GetClientFinancialSummary(info.ClientId);
                // With no stored client code, one is derived from the id: ClientId 57 gives
                // CLI-000057.
                string clientCode = !string.IsNullOrWhiteSpace(info.ClientCode)
                    ? info.ClientCode
                    : $"CLI-{info.ClientId:D6}";

                // A ContractId of zero or below shows as N/A; ContractId 12 gives CON-00000012.
                string contractCode = info.ContractId > 0
                    ? $"CON-{info.ContractId:D8}"
                    : "N/A";
                
                // The receipt number combines the payment date and a zero-padded id: id 42 becomes
                // 0042, while ids above 9999 keep all their digits.
                string paymentId = $"REC-{row.PaymentDate:yyyyMMdd}-{row.Id:D4}";
                // The issue time is the moment the receipt is generated, not the payment date.
                string issuedDate = DateTime.Now.ToString("dd MMMM yyyy, hh:mm tt");

                // Create receipt data
                var receipt = new
                {
                    paymentId = paymentId,
                    issuedDate = issuedDate,
                    clientCode = clientCode,
                    contractCode = contractCode,
                    clientName = string.IsNullOrWhiteSpace(info.ClientName) ? row.ClientName : info.ClientName,
                    clientPhone = info.ClientPhone,
                    clientEmail = info.ClientEmail,
                    paymentDate = row.PaymentDate.ToString("dd MMMM yyyy"),
                    paymentMethod = info.Method,
                    reference = info.Reference,
                    paymentNotes = string.IsNullOrWhiteSpace(info.Notes) ? "None" : info.Notes,
                    amountPaid = $"₦{row.Amount:N2}",
                    totalValue = $"₦{summary.TotalValue:N2}",
                    totalPaid = $"₦{summary.AmountPaid:N2}",
                    balanceRemaining = $"₦{summary.Outstanding:N2}"
                };

                // Load template from the Templates folder
                string templatesDir = GetTemplatesDir();
                string templatePath = Path.Combine(templatesDir, "receipt.html");

                // A missing template ends the method with a message showing the full path that was
                // checked.
                if (!File.Exists(templatePath))
                {
                    MessageBox.Show(
                        "Receipt template not found at:\n" + templatePath + "\n\nPlease ensure receipt.html exists in the Templates folder.",
                        "Template Not Found", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                string html = File.ReadAllText(templatePath);

                // Load logo from the Assets folder
                string assetsDir = GetAssetsDir();
                string logoPath = Path.Combine(assetsDir, "ixlavel-logo.png");
                // An absolute file URI lets the page find the logo even though the HTML is opened
                // from the temp folder.
                string logoUri = new Uri(logoPath).AbsoluteUri;

                // Replace placeholders in template
                html = html.Replace("{{LOGO_PATH}}", logoUri);

                // Inject JSON data as a JavaScript variable in the head
                const string scriptInjection = @"
    <script>
        window.RECEIPT_DATA = {0};
    </script>
</head>";

                // The anonymous object's property names become the JSON keys, so the template's
                // script must use these exact names.
                string receiptJson = JsonSerializer.Serialize(receipt);
                string scriptBlock = scriptInjection.Replace("{0}", receiptJson);

                // Every "</head>" in the template is replaced; a template without one gets no
                // RECEIPT_DATA at all.
                html = html.Replace("</head>", scriptBlock);

                // Save to temporary file
                string tempPath = Path.Combine(
                    Path.GetTempPath(),
                    $"receipt_{Guid.NewGuid()}.html");
                // A GUID in the file name gives each receipt its own file, so opening several
                // receipts never overwrites an earlier one.
                File.WriteAllText(tempPath, html);

                // Open in default browser
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = tempPath,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // Any failure along the way, whether database, file, JSON or process launch, ends
                // here as a single message box.
                MessageBox.Show("Error opening receipt:\n\n" + ex.Message,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
