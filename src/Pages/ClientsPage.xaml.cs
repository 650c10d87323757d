/*
 * Lists clients in pages of five, filters them in memory from a search box, and shows the selected
 * client's financial summary, plots and paged payments. LoadClients fills _allClients from
 * Database, the search handler narrows it into _filteredClients, and RefreshClientsPage slices out
 * the current page. Selecting a row sets _selectedClient, which the detail loaders, the payment
 * dialog and the receipt and report builders all read. Receipts and reports fill an HTML template
 * with a logo URI and a JSON object inserted before </head>, write the result to a temp file and
 * open it through the shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using IxlaVel.Desktop.Data;
using IxlaVel.Desktop.Windows;

namespace IxlaVel.Desktop.Pages
{
    /// <summary>
    /// Carries one client's plot count, money totals and instalment plan. PlanType is "Full" unless
    /// something sets it.
    /// </summary>
    public class ClientFinancialSummaryDto
    {
        public int TotalPlots { get; set; }
        public decimal TotalValue { get; set; }
        public decimal AmountPaid { get; set; }
        public decimal Outstanding { get; set; }
        public string PlanType { get; set; } = "Full";
        /// <summary>
        /// The page shows a plan duration and monthly amount only when the months value is above
        /// zero; otherwise it shows placeholders.
        /// </summary>
        public int PlanMonths { get; set; }
        public decimal MonthlyAmount { get; set; }
    }

    public partial class ClientsPage : Page
    {
        /// <summary>
        /// Null means no row is selected. The detail methods then reset their panels instead of
        /// querying the database.
        /// </summary>
        private ClientSummaryDto? _selectedClient;
        /// <summary>
        /// Shared by client paging and payment paging, so changing it resizes both grids.
        /// </summary>
        private const int PageSize = 5;
        /// <summary>
        /// Passed on to ClientDetailsWindow when a client's details are opened.
        /// </summary>
        private readonly UserDto _currentUser;

        // Helper method to get base application directory
        private static string GetBaseDir() => AppDomain.CurrentDomain.BaseDirectory;
        
        // Helper methods for template and asset paths
        private static string GetTemplatesDir() => Path.Combine(GetBaseDir(), "Templates");
        /// <summary>
        /// Holds the logo that both the receipt and the report reference by file URI.
        /// </summary>
        private static string GetAssetsDir() => Path.Combine(GetBaseDir(), "Assets");

        /// <summary>
        /// Holds the last result of Database.GetClients. When the search box is empty,
        /// _filteredClients refers to this same list instance.
        /// </summary>
        private List<ClientSummaryDto> _allClients = new List<ClientSummaryDto>();
        private List<ClientSummaryDto> _filteredClients = new List<ClientSummaryDto>();
        /// <summary>
        /// Zero-based index into _filteredClients pages. RefreshClientsPage clamps it into the
        /// valid range.
        /// </summary>
        private int _clientPageIndex = 0;

        /// <summary>
        /// InitializeComponent must run before LoadClients, because LoadClients writes to the named
        /// grid and text controls.
        /// </summary>
        public ClientsPage(UserDto currentUser)
        {
            InitializeComponent();
            _currentUser = currentUser;
            LoadClients();
        }

        /// <summary>
        /// Chains to the main constructor with a default-constructed UserDto, so any details window
        /// opened from this page receives that empty user.
        /// </summary>
        public ClientsPage() : this(new UserDto())
        {
        }

        /// <summary>
        /// Any search string goes to the database query. The current search box text is not
        /// re-applied here, so callers that need the filter must run the search handler afterwards,
        /// as BtnAddClient_Click does.
        /// </summary>
        private void LoadClients(string? search = null)
        {
            _allClients = Database.GetClients(search);
            _filteredClients = _allClients;
            _clientPageIndex = 0;
            RefreshClientsPage();
            UpdateClientCount();
        }

        private void RefreshClientsPage()
        {
            var total = _filteredClients.Count;
            // The page count is at least one. For example, 12 clients give ceil(2.4) = 3 pages,
            // and 0 clients give 1 page, so the index clamps to 0.
            var totalPages = Math.Max(1, (int)Math.Ceiling(total / (double)PageSize));
            if (_clientPageIndex < 0) _clientPageIndex = 0;
            if (_clientPageIndex > totalPages - 1) _clientPageIndex = totalPages - 1;

            // On page index 2, the code skips 10 items and takes up to 5, which shows clients 11
            // and 12 out of 12.
            var pageItems = _filteredClients.Skip(_clientPageIndex * PageSize).Take(PageSize).ToList();
            ClientsGrid.ItemsSource = pageItems;

            if (total == 0)
            {
                TxtClientPageInfo.Text = "No clients";
            }
            else
            {
                TxtClientPageInfo.Text = $"Page {_clientPageIndex + 1} of {totalPages}";
            }
        }

        private void UpdateClientCount()
        {
            var count = _filteredClients.Count;
            // Uses the singular only for exactly one client.
            ClientCountText.Text = count == 1 ? "1 client" : $"{count} clients";
        }

        private void TxtSearchClient_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Trims and lowercases the text, and falls back to an empty string when Text is null,
            // so whitespace-only input shows every client.
            var searchText = TxtSearchClient.Text?.Trim().ToLower() ?? "";
            if (string.IsNullOrWhiteSpace(searchText))
            {
                _filteredClients = _allClients;
            }
            else
            {
                // The match is case-insensitive because both sides are lowercased. A client stays
                // in the list if its client id, name, phone or email contains the text. The client
                // id is tested only when it is non-empty.
                _filteredClients = _allClients.Where(c =>
                    (!string.IsNullOrEmpty(c.ClientId) && c.ClientId.ToLower().Contains(searchText)) ||
                    c.FullName.ToLower().Contains(searchText) ||
                    c.Phone.ToLower().Contains(searchText) ||
                    c.Email.ToLower().Contains(searchText))
                .ToList();
            }
            // Goes back to page one, because the old index may point past the end of the new,
            // shorter list.
            _clientPageIndex = 0;
            RefreshClientsPage();
            UpdateClientCount();
        }

        private void TxtSearchClient_GotFocus(object sender, RoutedEventArgs e) { }
        private void TxtSearchClient_LostFocus(object sender, RoutedEventArgs e) { }

        /// <summary>
        /// Does nothing on the first page, so the index never goes below zero.
        /// </summary>
        private void BtnClientsPrev_Click(object sender, RoutedEventArgs e)
        {
            if (_clientPageIndex > 0)
            {
                _clientPageIndex--;
                RefreshClientsPage();
            }
        }

        private void BtnClientsNext_Click(object sender, RoutedEventArgs e)
        {
            var total = _filteredClients.Count;
            // Uses the same page-count formula as RefreshClientsPage. Next stops at the last page,
            // which for an empty list is page one.
            var totalPages = Math.Max(1, (int)Math.Ceiling(total / (double)PageSize));
            if (_clientPageIndex < totalPages - 1)
            {
                _clientPageIndex++;
                RefreshClientsPage();
            }
        }

        /// <summary>
        /// Paging replaces ItemsSource, which can drop the selection to null. In that case every
        /// detail panel below is cleared.
        /// </summary>
        private void ClientsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _selectedClient = ClientsGrid.SelectedItem as ClientSummaryDto;
            UpdateClientSummary();
            LoadClientPlots();
            LoadClientPayments();
        }

        private void UpdateClientSummary()
        {
            // Resets every summary field to its placeholder and skips the database call.
            if (_selectedClient == null)
            {
                TxtClientName.Text = "No client selected";
                TxtClientContact.Text = "Select a client from the list above to view details";
                TxtTotalPlots.Text = "0";
                TxtTotalValue.Text = "₦0.00";
                TxtAmountPaid.Text = "₦0.00";
                TxtOutstanding.Text = "₦0.00";
                TxtPlanType.Text = "-";
                TxtPlanDuration.Text = "-";
                TxtMonthlyAmount.Text = "₦0.00";
                return;
            }

            TxtClientName.Text = _selectedClient.FullName;
            TxtClientContact.Text = $"📞 {_selectedClient.Phone}  •  📧 {_selectedClient.Email}";

            // Fetched fresh on each selection, so the figures reflect payments recorded since the
            // list was loaded.
            var summary = Database.GetClientFinancialSummary(_selectedClient.Id);
            
            TxtTotalPlots.Text = summary.TotalPlots.ToString();
            TxtTotalValue.Text = $"₦{summary.TotalValue:N2}";
            TxtAmountPaid.Text = $"₦{summary.AmountPaid:N2}";
            TxtOutstanding.Text = $"₦{summary.Outstanding:N2}";
            TxtPlanType.Text = summary.PlanType;
            // When months is zero, the monthly amount shows ₦0.00 whatever value MonthlyAmount
            // holds.
            TxtPlanDuration.Text = summary.PlanMonths > 0 ? $"{summary.PlanMonths} months" : "-";
            TxtMonthlyAmount.Text = summary.PlanMonths > 0 ? $"₦{summary.MonthlyAmount:N2}" : "₦0.00";
        }

        /// <summary>
        /// Binds the grid straight to the database list for the selected client, with no paging.
        /// </summary>
        private void LoadClientPlots()
        {
            if (_selectedClient == null)
            {
                PlotsGrid.ItemsSource = null;
                return;
            }

            var plots = Database.GetClientPlots(_selectedClient.Id);
            PlotsGrid.ItemsSource = plots;
        }

        /// <summary>
        /// These payments are sorted newest first. They are paged with the same PageSize as the
        /// client list.
        /// </summary>
        private List<ClientPaymentDto> _allClientPayments = new List<ClientPaymentDto>();
        private int _paymentsPageIndex = 0;

        private void LoadClientPayments()
        {
            // Clears the stored list as well as the grid, so the Prev and Next buttons see zero
            // payments.
            if (_selectedClient == null)
            {
                PaymentsGrid.ItemsSource = null;
                _allClientPayments = new List<ClientPaymentDto>();
                TxtPaymentsPageInfo.Text = "No payments";
                return;
            }

            // Sorts newest first before paging, and always starts again at the first page for a
            // newly selected client.
            _allClientPayments = Database.GetClientPayments(_selectedClient.Id).OrderByDescending(p => p.PaymentDate).ToList();
            _paymentsPageIndex = 0;
            RefreshPaymentsPage();
        }

        /// <summary>
        /// Works like RefreshClientsPage: it clamps the index, then shows at most PageSize payments
        /// starting at index times PageSize.
        /// </summary>
        private void RefreshPaymentsPage()
        {
            var total = _allClientPayments.Count;
            var totalPages = Math.Max(1, (int)Math.Ceiling(total / (double)PageSize));
            if (_paymentsPageIndex < 0) _paymentsPageIndex = 0;
            if (_paymentsPageIndex > totalPages - 1) _paymentsPageIndex = totalPages - 1;

            var pageItems = _allClientPayments.Skip(_paymentsPageIndex * PageSize).Take(PageSize).ToList();
            PaymentsGrid.ItemsSource = pageItems;

            if (total == 0)
            {
                TxtPaymentsPageInfo.Text = "No payments";
            }
            else
            {
                TxtPaymentsPageInfo.Text = $"Page {_paymentsPageIndex + 1} of {totalPages}";
            }
        }

        private void BtnPaymentsPrev_Click(object sender, RoutedEventArgs e)
        {
            if (_paymentsPageIndex > 0)
            {
                _paymentsPageIndex--;
                RefreshPaymentsPage();
            }
        }

        private void BtnPaymentsNext_Click(object sender, RoutedEventArgs e)
        {
            // Next stops at the last page, with the page count worked out the same way as in
            // RefreshPaymentsPage.
            var total = _allClientPayments.Count;
            var totalPages = Math.Max(1, (int)Math.Ceiling(total / (double)PageSize));
            if (_paymentsPageIndex < totalPages - 1)
            {
                _paymentsPageIndex++;
                RefreshPaymentsPage();
            }
        }

        /// <summary>
        /// Opens the add dialog modally, owned by this page's window.
        /// </summary>
        private void BtnAddClient_Click(object sender, RoutedEventArgs e)
        {
            var window = new Windows.AddClientWindow
            {
                Owner = Window.GetWindow(this)
            };
            if (window.ShowDialog() == true)
            {
                LoadClients();
                // Re-runs the text filter over the reloaded list, so the current search text still
                // applies. The handler never reads its event args, so passing null is harmless
                // there.
                TxtSearchClient_TextChanged(TxtSearchClient, null!);
            }
        }

        private void BtnRecordPayment_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedClient == null)
            {
                MessageBox.Show("Please select a client first.", "No Client Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Payments are always recorded against the client's latest active contract. A client
            // with none cannot record a payment.
            var contractId = Database.GetLatestActiveContractIdForClient(_selectedClient.Id);
            if (contractId == null)
            {
                MessageBox.Show("This client has no active contract to record a payment against.\n\nPlease assign a plot to this client first.", "No Active Contract", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var window = new Windows.RecordPaymentWindow(_selectedClient.Id, contractId.Value, _selectedClient.FullName)
            {
                Owner = Window.GetWindow(this)
            };
            // The dialog is shown only when CanOpen is true. After a confirmed payment, the
            // summary and payments are reloaded, but the plots and the client list are not.
            if (window.CanOpen && window.ShowDialog() == true)
            {
                UpdateClientSummary();
                LoadClientPayments();
            }
        }

        private void BtnViewDetails_Click(object sender, RoutedEventArgs e)
        {
            // Reads the client from the clicked row's DataContext rather than _selectedClient, so
            // the details open even for a row that is not selected.
            if (!(sender is Button btn) || !(btn.DataContext is ClientSummaryDto client))
            {
                MessageBox.Show("Unable to load client details.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var window = new ClientDetailsWindow(client.Id, _currentUser)
            {
                Owner = Window.GetWindow(this)
            };
            window.ShowDialog();
        }

        private void BtnPrintReceipt_Click(object sender, RoutedEventArgs e)
        {
            // A receipt needs both a selected client and the payment bound to the clicked row.
            if (_selectedClient == null || !(sender is Button btn) || !(btn.DataContext is ClientPaymentDto payment))
            {
                MessageBox.Show("Unable to print receipt.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            OpenReceiptInBrowser(payment);
        }

        private void BtnPrintSummary_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedClient == null)
            {
                MessageBox.Show("Please select a client first.", "No Client Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            OpenReportInBrowser();
        }




        /// <summary>
        /// Builds a receipt from the selected client, the given payment and database totals, then
        /// opens it in the default HTML handler.
        /// </summary>
        private void OpenReceiptInBrowser(ClientPaymentDto payment)
        {
            try
            {
                if (_selectedClient == null)
                {
                    MessageBox.Show("No client selected for this receipt.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                
                var summary = Database.GetClientFinancialSummary(_selectedClient.Id);
                var contractId = Database.GetLatestActiveContractIdForClient(_selectedClient.Id);
                // Takes the contract number from the latest active contract at print time. For
                // example, id 42 becomes CON-00000042.
                var contractNo = contractId != null ? $"CON-{contractId.Value:D8}" : "N/A";
                
                var amountPaidBefore = Database.GetTotalPaidBeforePayment(payment.Id);
                // Example: a total of 1,000,000, 300,000 paid before and a payment of 200,000
                // leave 500,000. A negative result is shown as 0.
                var balanceAfter = summary.TotalValue - (amountPaidBefore + payment.Amount);
                if (balanceAfter < 0) balanceAfter = 0;

                var plots = Database.GetClientPlots(_selectedClient.Id);
                var plotsList = plots.Select(p => new
                {
                    p.AreaName,
                    p.PlotCode,
                    Price = p.Price.ToString("N2"),
                    p.Status
                }).ToList();
                
                // The receipt number combines the payment date with the zero-padded payment id; id
                // 7 gives the suffix -0007. With no client id, database id 15 falls back to
                // CLI-000015.
                var data = new
                {
                    ReceiptNo = $"REC-{payment.PaymentDate:yyyyMMdd}-{payment.Id:D4}",
                    GeneratedAt = DateTime.Now.ToString("dd MMMM yyyy, hh:mm tt"),
                    ClientId = _selectedClient.ClientId ?? $"CLI-{_selectedClient.Id:D6}",
                    ContractNo = contractNo,
                    ClientName = _selectedClient.FullName,
                    Phone = _selectedClient.Phone,
                    Email = _selectedClient.Email,
                    PaymentDate = payment.PaymentDate.ToString("dd MMMM yyyy"),
                    PaymentMethod = payment.Method,
                    Reference = payment.Reference,
                    Notes = string.IsNullOrWhiteSpace(payment.Notes) ? "None" : payment.Notes,
                    Amount = $"₦{payment.Amount:N2}",
                    TotalValue = $"₦{summary.TotalValue:N2}",
                    TotalPaid = $"₦{summary.AmountPaid:N2}",
                    PaidBefore = $"₦{amountPaidBefore:N2}",
                    BalanceAfter = $"₦{balanceAfter:N2}",
                    Plots = plotsList
                };

                var templatesDir = GetTemplatesDir();
                var templatePath = Path.Combine(templatesDir, "receipt.html");
                // A missing template shows the expected path and stops before any temp file is
                // written.
                if (!File.Exists(templatePath))
                {
                    MessageBox.Show(
                        $"Receipt template not found at:\n{templatePath}\n\nPlease ensure receipt.html exists in the Templates folder.",
                        "Template Not Found",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                    );
                    return;
                }

                var html = File.ReadAllText(templatePath);

                var assetsDir = GetAssetsDir();
                var logoFilePath = Path.Combine(assetsDir, "ixlavel-logo.png");
                // Turns the local path into a file URI, so the page opened from the temp folder
                // can still load the logo from the application folder.
                var logoUriPath = new Uri(logoFilePath).AbsoluteUri;

                // string.Replace swaps every {{LOGO_PATH}} occurrence in the template.
                html = html.Replace("{{LOGO_PATH}}", logoUriPath);

                var jsonData = JsonSerializer.Serialize(data);
                var scriptTag = $@"
    <script>
        window.RECEIPT_DATA = {jsonData};
    </script>
</head>";

                // Every </head> is replaced, so the data script sits in the head and
                // window.RECEIPT_DATA exists before any body script reads it.
                var htmlWithData = html.Replace("</head>", scriptTag);

                // A GUID keeps each receipt's file name unique. Nothing here deletes these temp
                // files.
                var tempPath = Path.Combine(Path.GetTempPath(), $"receipt_{Guid.NewGuid()}.html");
                File.WriteAllText(tempPath, htmlWithData);

                // UseShellExecute makes the operating system open the .html file with its default
                // handler, usually the browser.
                var psi = new ProcessStartInfo
                {
                    FileName = tempPath,
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening receipt:\n\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Relies on BtnPrintSummary_Click having checked _selectedClient for null, hence the
        /// null-forgiving operator.
        /// </summary>
        private void OpenReportInBrowser()
        {
            try
            {
                var summary = Database.GetClientFinancialSummary(_selectedClient!.Id);
                var plots = Database.GetClientPlots(_selectedClient.Id);
                // Unlike the payments grid, these payments are not re-sorted; they stay in the
                // order the database returns.
                var payments = Database.GetClientPayments(_selectedClient.Id);
                
                var plotsList = plots.Select(p => new
                {
                    p.AreaName,
                    p.PlotCode,
                    Price = p.Price.ToString("N2"),
                    p.Status
                }).ToList();

                var paymentsList = payments.Select(p => new
                {
                    PaymentDate = p.PaymentDate.ToString("dd MMM yyyy"),
                    Amount = p.Amount.ToString("N2"),
                    p.Method,
                    p.Reference
                }).ToList();
                
                var data = new
                {
                    ReportNo = $"REP-{DateTime.Now:yyyyMMdd}-{new Random().Next(1000, 9999)}",
                    GeneratedAt = DateTime.Now.ToString("dd MMMM yyyy, hh:mm tt"),
                    ClientId = _selectedClient.ClientId ?? $"CLI-{_selectedClient.Id:D6}",
                    ClientName = _selectedClient.FullName,
                    Phone = _selectedClient.Phone,
                    Email = _selectedClient.Email,
                    ClientSince = _selectedClient.CreatedAt.ToString("dd MMMM yyyy"),
                    TotalPlots = summary.TotalPlots.ToString(),
                    TotalValue = $"₦{summary.TotalValue:N2}",
                    AmountPaid = $"₦{summary.AmountPaid:N2}",
                    Outstanding = $"₦{summary.Outstanding:N2}",
                    PlanType = summary.PlanType,
                    PlanDuration = summary.PlanMonths > 0 ? $"{summary.PlanMonths} months" : "N/A",
                    MonthlyAmount = summary.PlanMonths > 0 ? $"₦{summary.MonthlyAmount:N2}" : "N/A",
                    Plots = plotsList,
                    Payments = paymentsList
                };

                var templatesDir = GetTemplatesDir();
                var templatePath = Path.Combine(templatesDir, "report.html");
                if (!File.Exists(templatePath))
                {
                    MessageBox.Show(
                        $"Report template not found at:\n{templatePath}\n\nPlease ensure report.html exists in the Templates folder.",
                        "Template Not Found",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                    );
                    return;
                }

                var html = File.ReadAllText(templatePath);

                var assetsDir = GetAssetsDir();
                var logoFilePath = Path.Combine(assetsDir, "ixlavel-logo.png");
                var logoUriPath = new Uri(logoFilePath).AbsoluteUri;

                html = html.Replace("{{LOGO_PATH}}", logoUriPath);

                // The serialized object becomes window.REPORT_DATA. This mirrors the receipt path,
                // but with the report template and its own temp file prefix.
                var jsonData = JsonSerializer.Serialize(data);
                var scriptTag = $@"
    <script>
        window.REPORT_DATA = {jsonData};
    </script>
</head>";

                var htmlWithData = html.Replace("</head>", scriptTag);

                var tempPath = Path.Combine(Path.GetTempPath(), $"report_{Guid.NewGuid()}.html");
                File.WriteAllText(tempPath, htmlWithData);

                var psi = new ProcessStartInfo
                {
                    FileName = tempPath,
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening report:\n\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
