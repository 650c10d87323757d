/*
 * Records one payment against one client contract in a modal dialog. The constructor loads the
 * contract's price, status and client details plus the sum of its non-deleted payments. It clears
 * CanOpen when the contract is missing, already completed or fails to load. While the amount is
 * typed, the text is regrouped with thousands separators and spelled out in naira and kobo, and it
 * turns red above the outstanding balance. Saving inserts the payment, stamps an invoice number
 * and, once the price is reached, marks the contract Completed, all in one transaction. It then
 * posts a receipt request to the portal and closes with DialogResult true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Reflection;
using System.Text;
using System.Data.SQLite;
using System.Net.Http;
using System.Text.Json;

namespace IxlaVel.Desktop.Windows
{
    public partial class RecordPaymentWindow : Window
    {
        /// <summary>
        /// Identifiers passed in by the caller; _contractId keys every query and write in this
        /// window.
        /// </summary>
        private readonly int _clientId;
        private readonly int _contractId;
        private readonly string _clientName;
        /// <summary>
        /// These are loaded once by LoadContractDetails and not re-read at save time, so the totals
        /// written and shown after a save are derived from these values.
        /// </summary>
        private decimal _finalPrice;
        private decimal _totalPaid;
        /// <summary>
        /// This is kept at zero or more. Both the live overpayment warning and the save-time
        /// overpayment prompt compare against it.
        /// </summary>
        private decimal _outstanding;
        private string _contractStatus;
        /// <summary>
        /// These strings only feed the receipt request body and are empty when their column is
        /// null.
        /// </summary>
        private string _clientCode;
        private string _clientEmail;
        private string _clientPhone;
        private string _contractCode;
        private string _areaName;
        private string _plotCode;

        // Flag to check if window can open
        public bool CanOpen { get; private set; } = true;

        /// <summary>
        /// InitializeComponent must run before any named control is touched. The load runs last so
        /// the summary text blocks it fills already exist. When the load fails, the window is still
        /// constructed and only CanOpen reports it.
        /// </summary>
        public RecordPaymentWindow(int clientId, int contractId, string clientName)
        {
            _clientId = clientId;
            _contractId = contractId;
            _clientName = clientName;

            InitializeComponent();

            TxtHeader.Text = "Record Payment";
            TxtSubtitle.Text = "Client: " + _clientName;

            DpPaymentDate.SelectedDate = DateTime.Today;
            CmbMethod.SelectedIndex = 0;

            LoadContractDetails();
        }

        private void LoadContractDetails()
        {
            try
            {
                // The connection string is read through reflection from a non-public static field
                // named ConnectionString on the Database class, and the result is null if that
                // field is absent. BtnSave_Click repeats the same lookup.
                var connectionString = typeof(IxlaVel.Desktop.Data.Database)
                    .GetField("ConnectionString",
                              BindingFlags.NonPublic | BindingFlags.Static)?
                    .GetValue(null)?.ToString();

                using var conn = new SQLiteConnection(connectionString);
                conn.Open();

                // Get contract details
                using var contractCmd = new SQLiteCommand(@"
            SELECT 
                c.FinalPrice,
                c.Status,
                c.ContractId,
                cl.ClientId AS ClientCode,
                cl.Email    AS ClientEmail,
                cl.Phone    AS ClientPhone,
                p.Code      AS PlotCode,
                a.Name      AS AreaName
            FROM ClientContracts c
            JOIN Clients cl ON c.ClientId = cl.Id
            JOIN Plots   p  ON c.PlotId   = p.Id
            JOIN Areas   a  ON p.AreaId   = a.Id
            WHERE c.Id = @ContractId;", conn);

                contractCmd.Parameters.AddWithValue("@ContractId", _contractId);

                using var reader = contractCmd.ExecuteReader();
                // No row means the id matches no contract, or the contract's client, plot or area
                // row is missing, since all three are inner joins.
                if (!reader.Read())
                {
                    MessageBox.Show("Contract not found.", "Error",
                                    MessageBoxButton.OK, MessageBoxImage.Error);
                    CanOpen = false;
                    return;
                }

                // The invariant culture applies if the stored price comes back as text, keeping
                // the result independent of the user's locale.
                _finalPrice = Convert.ToDecimal(reader["FinalPrice"],
                    System.Globalization.CultureInfo.InvariantCulture);

                _contractStatus = reader["Status"]?.ToString() ?? "Active";

                // The contract code is used only when the column holds text. Any other value,
                // including a database null, falls back to the numeric id.
                _contractCode = reader["ContractId"] as string ?? _contractId.ToString();
                _clientCode = reader["ClientCode"]?.ToString() ?? "";
                _clientEmail = reader["ClientEmail"]?.ToString() ?? "";
                _clientPhone = reader["ClientPhone"]?.ToString() ?? "";
                _plotCode = reader["PlotCode"]?.ToString() ?? "";
                _areaName = reader["AreaName"]?.ToString() ?? "";

                // The reader is closed before the next command runs on the same connection.
                reader.Close();

                // Get total paid so far
                using var paidCmd = new SQLiteCommand(@"
            SELECT IFNULL(SUM(Amount), 0)
            FROM ClientPayments
            WHERE ContractId = @ContractId AND IsDeleted = 0;", conn);

                paidCmd.Parameters.AddWithValue("@ContractId", _contractId);

                var result = paidCmd.ExecuteScalar();
                _totalPaid = result == null
                    ? 0
                    : Convert.ToDecimal(result,
                        System.Globalization.CultureInfo.InvariantCulture);

                // Example: a price of 1,000,000 with 1,050,000 paid gives -50,000, which is
                // clamped to 0, so the next check shows the fully paid message.
                _outstanding = _finalPrice - _totalPaid;
                if (_outstanding < 0) _outstanding = 0;

                // Check if contract is already complete
                if (_contractStatus == "Completed" || _outstanding <= 0)
                {
                    // A contract whose status is already Completed is blocked here even if its
                    // payments fall short of the price.
                    MessageBox.Show(
                        $"This contract is already fully paid.\n\n" +
                        $"Final Price: ₦{_finalPrice:N2}\n" +
                        $"Total Paid: ₦{_totalPaid:N2}\n\n" +
                        $"No additional payments can be recorded.",
                        "Payment Completed",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    CanOpen = false;
                    return;
                }

                // Update UI with contract details
                TxtFinalPrice.Text = $"₦{_finalPrice:N2}";
                TxtTotalPaid.Text = $"₦{_totalPaid:N2}";
                TxtOutstanding.Text = $"₦{_outstanding:N2}";
                TxtMaxPaymentHint.Text = $"Maximum allowed: ₦{_outstanding:N2}";
            }
            catch (Exception ex)
            {
                // Any failure during the load, such as a bad connection string or an unconvertible
                // price, leaves CanOpen false.
                MessageBox.Show("Error loading contract details: " + ex.Message,
                                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                CanOpen = false;
            }
        }

        /// <summary>
        /// Reformats the amount in place as the user types and refreshes the words line beneath the
        /// box.
        /// </summary>
        private void TxtAmount_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Prevent recursive calls
            TxtAmount.TextChanged -= TxtAmount_TextChanged;

            // The finally block re-attaches the handler on every path, including the early return
            // for blank text. Because the handler is detached while it runs, setting Text below
            // cannot re-enter this method.
            try
            {
                // Remove formatting
                string text = TxtAmount.Text.Replace(",", "").Replace("₦", "").Trim();

                if (string.IsNullOrWhiteSpace(text))
                {
                    TxtAmountInWords.Text = "";
                    return;
                }

                // Negative or unparsable text only clears the words line and leaves the typed text
                // as it is.
                if (decimal.TryParse(text, out decimal amount) && amount >= 0)
                {
                    // Store how many characters, commas aside, stand after the cursor
                    int fromEnd = TxtAmount.Text.Substring(TxtAmount.CaretIndex).Replace(",", "").Length;

                    // Format the whole part with commas, keeping the decimals as typed
                    int dot = text.IndexOf('.');
                    // Only the whole part is grouped and the typed fraction is appended unchanged.
                    // So 1234.50 becomes 1,234.50, and a trailing dot such as in 1234. survives
                    // while the user is still typing.
                    string formatted = decimal.Truncate(amount).ToString("N0") + (dot >= 0 ? text.Substring(dot) : "");
                    TxtAmount.Text = formatted;

                    // Restore cursor position before the same characters
                    int cursorPos = formatted.Length;
                    // This walks back from the end, counting only non-comma characters. Example:
                    // 1,234 with the caret after 1,2 and a 9 typed gives 1,2934, where 34 stands
                    // after the caret, so fromEnd is 2. The text becomes 12,934, and the loop
                    // stops at index 4, leaving the caret right after the 9.
                    for (int left = fromEnd; left > 0 && cursorPos > 0; cursorPos--)
                        if (formatted[cursorPos - 1] != ',') left--;
                    TxtAmount.CaretIndex = cursorPos;

                    // Show amount in words
                    TxtAmountInWords.Text = ConvertToWords(amount);

                    // Validate against outstanding balance with red highlighting
                    if (_outstanding > 0 && amount > _outstanding)
                    {
                        // The red warning replaces the spelled-out words, and green is restored as
                        // soon as the amount drops back within the balance.
                        TxtAmountInWords.Foreground = System.Windows.Media.Brushes.Red;
                        TxtAmountInWords.Text = $"⚠️ OVERPAYMENT! Maximum allowed is ₦{_outstanding:N2}";
                    }
                    else
                    {
                        TxtAmountInWords.Foreground = System.Windows.Media.Brushes.Green;
                    }
                }
                else
                {
                    TxtAmountInWords.Text = "";
                }
            }
            finally
            {
                // Re-enable event handler
                TxtAmount.TextChanged += TxtAmount_TextChanged;
            }
        }

        /// <summary>
        /// Splits the amount into whole naira and kobo rounded to two places. For example, 1234.567
        /// gives 1234 naira and 57 kobo, spelled One Thousand Two Hundred and Thirty Four Naira and
        /// Fifty Seven Kobo.
        /// </summary>
        private string ConvertToWords(decimal amount)
        {
            if (amount == 0)
                return "Zero Naira";

            long naira = (long)Math.Floor(amount);
            // Math.Round with no mode rounds halves to even, so a fraction of 0.125 becomes 12
            // kobo, not 13.
            int kobo = (int)Math.Round((amount - naira) * 100);

            string words = ConvertNumberToWords(naira) + " Naira";

            // The kobo clause is omitted when the fraction rounds to zero.
            if (kobo > 0)
            {
                words += " and " + ConvertNumberToWords(kobo) + " Kobo";
            }

            return words;
        }

        /// <summary>
        /// Spells a non-negative whole number in English. Below 1000 it builds the words from the
        /// tables. Larger numbers are split at the largest power of 1000 not above them, and the
        /// quotient and remainder are spelled recursively.
        /// </summary>
        private string ConvertNumberToWords(long number)
        {
            // Zero is spelled only at the top level. Recursive calls never pass 0, because each
            // branch checks that the remainder is positive first.
            if (number == 0) return "Zero";

            string[] ones = { "", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine" };
            string[] teens = { "Ten", "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen" };
            string[] tens = { "", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety" };
            string[] thousands = { "", "Thousand", "Million", "Billion" };

            if (number < 10)
                return ones[number];

            if (number < 20)
                return teens[number - 10];

            if (number < 100)
                return tens[number / 10] + (number % 10 > 0 ? " " + ones[number % 10] : "");

            // For example, 305 gives Three Hundred and Five and 300 gives Three Hundred. The
            // hundreds digit is always 1 to 9 here, so it indexes ones directly.
            if (number < 1000)
                return ones[number / 100] + " Hundred" + (number % 100 > 0 ? " and " + ConvertNumberToWords(number % 100) : "");

            // Example for 1,250,500: the Billion divisor is skipped and Million matches, giving
            // One Million. The remainder 250,500 then matches Thousand, giving Two Hundred and
            // Fifty Thousand followed by Five Hundred.
            for (int i = thousands.Length - 1; i >= 0; i--)
            {
                long divisor = (long)Math.Pow(1000, i);
                if (number >= divisor)
                {
                    return ConvertNumberToWords(number / divisor) + " " + thousands[i] +
                           (number % divisor > 0 ? " " + ConvertNumberToWords(number % divisor) : "");
                }
            }

            // This is not reached for non-negative input, as every number of 1000 or more matches
            // the Thousand divisor or a higher one.
            return "";
        }

        /// <summary>
        /// Closing with DialogResult false tells the caller that nothing was recorded.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Validates the form and writes the payment, plus any contract completion, inside one
        /// transaction. It then sends the receipt request and closes.
        /// </summary>
        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // 1) Validate basic inputs
            if (DpPaymentDate.SelectedDate == null)
            {
                MessageBox.Show("Select payment date.", "Validation",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // This strips the same grouping and currency characters that TxtAmount_TextChanged may
            // have added, so 12,500.00 parses as 12500.00.
            string amtText = TxtAmount.Text.Replace(",", "").Replace("₦", "").Trim();
            if (!decimal.TryParse(amtText, out decimal amount) || amount <= 0)
            {
                MessageBox.Show("Enter a valid amount greater than zero.", "Validation",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Validate against outstanding balance
            if (amount > _outstanding)
            {
                // An overpayment goes ahead only after a Yes, and the payment is then saved at the
                // full entered amount.
                var result = MessageBox.Show(
                    $"The payment amount (₦{amount:N2}) exceeds the outstanding balance (₦{_outstanding:N2}).\n\n" +
                    $"Overpayment: ₦{(amount - _outstanding):N2}\n\n" +
                    $"Do you want to proceed? This will mark the contract as fully paid.",
                    "Overpayment Warning",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result == MessageBoxResult.No)
                    return;
            }

            var methodItem = CmbMethod.SelectedItem as ComboBoxItem;
            // The method is the text content of the selected ComboBoxItem. Anything else, or no
            // selection, falls back to Other.
            string method = methodItem?.Content?.ToString() ?? "Other";
            string reference = TxtReference.Text.Trim();
            string notes = TxtNotes.Text.Trim();

            long newPaymentId = 0;
            string invoiceNumber = string.Empty;
            // The new total is derived from the total loaded when the window opened. For example,
            // 600,000 already paid plus 150,000 gives 750,000.
            var newTotalPaid = _totalPaid + amount;
            decimal newOutstanding = 0;

            try
            {
                var connectionString = typeof(IxlaVel.Desktop.Data.Database)
                    .GetField("ConnectionString",
                              System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?
                    .GetValue(null)?.ToString();

                using var conn = new SQLiteConnection(connectionString);
                conn.Open();

                // The insert, the invoice stamp and the contract completion commit together. The
                // catch below rolls them back if any step fails before Commit.
                using var tran = conn.BeginTransaction();
                try
                {
                    // Prepare sync fields
                    string uuid = Guid.NewGuid().ToString();
                    // The payment rows' LastModified uses UTC time, while CreatedAt below uses
                    // local time.
                    string utcNow = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

                    string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                    // 2) Insert ClientPayment WITH SYNC FIELDS
                    using var insertCmd = new SQLiteCommand(@"
                INSERT INTO ClientPayments 
                    (ContractId, PaymentDate, Amount, Method, Reference, Notes, CreatedAt,
                     Uuid, LastModified, IsDeleted)
                VALUES 
                    (@ContractId, @PaymentDate, @Amount, @Method, @Reference, @Notes, @CreatedAt,
                     @Uuid, @LastModified, 0);", conn, tran);

                    insertCmd.Parameters.AddWithValue("@ContractId", _contractId);
                    insertCmd.Parameters.AddWithValue("@PaymentDate",
                        DpPaymentDate.SelectedDate.Value.ToString("yyyy-MM-dd"));
                    insertCmd.Parameters.AddWithValue("@Amount", amount);
                    insertCmd.Parameters.AddWithValue("@Method", method);
                    insertCmd.Parameters.AddWithValue("@Reference",
                        string.IsNullOrWhiteSpace(reference) ? (object)DBNull.Value : reference);
                    insertCmd.Parameters.AddWithValue("@Notes",
                        string.IsNullOrWhiteSpace(notes) ? (object)DBNull.Value : notes);
                    insertCmd.Parameters.AddWithValue("@CreatedAt", now);

                    insertCmd.Parameters.AddWithValue("@Uuid", uuid);
                    insertCmd.Parameters.AddWithValue("@LastModified", utcNow);

                    insertCmd.ExecuteNonQuery();

                    // The new row's id is read from this connection right after the insert, inside
                    // the same transaction.
                    newPaymentId = conn.LastInsertRowId;

                    // 3) Update invoice number
                    invoiceNumber = $"INV-{newPaymentId}";

                    // The invoice number depends on the generated id, so a second statement sets
                    // it after the insert. For example, id 42 gives INV-42.
                    using var updateInvCmd = new SQLiteCommand(@"
                UPDATE ClientPayments
                SET InvoiceNumber = @InvoiceNumber,
                    LastModified = @LastModified
                WHERE Id = @Id;", conn, tran);

                    updateInvCmd.Parameters.AddWithValue("@InvoiceNumber", invoiceNumber);
                    updateInvCmd.Parameters.AddWithValue("@LastModified", utcNow);
                    updateInvCmd.Parameters.AddWithValue("@Id", newPaymentId);

                    updateInvCmd.ExecuteNonQuery();

                    // 4) Recalculate outstanding balance
                    newOutstanding = _finalPrice - newTotalPaid;
                    // Example: a price of 1,000,000 with a new total of 1,050,000 gives 0 here,
                    // and the completion update below runs.
                    if (newOutstanding < 0)
                        newOutstanding = 0;

                    // 5) Handle completion if fully paid
                    if (newTotalPaid >= _finalPrice)
                    {
                        // Auto-complete contract
                        using var updateContractCmd = new SQLiteCommand(@"
                    UPDATE ClientContracts
                    SET Status = 'Completed',
                        ClientContractsLastModified = @LastModified
                    WHERE Id = @ContractId;", conn, tran);

                        updateContractCmd.Parameters.AddWithValue("@ContractId", _contractId);
                        // The contract's LastModified is written in a different text layout from
                        // the payment rows' LastModified.
                        updateContractCmd.Parameters.AddWithValue("@LastModified", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture));
                        updateContractCmd.ExecuteNonQuery();

                        // The commit comes before the message box, so the rows are stored however
                        // the message is dismissed.
                        tran.Commit();

                        // Show completion notification
                        MessageBox.Show(
                            $"Payment recorded successfully!\n\n" +
                            $"Invoice: {invoiceNumber}\n" +
                            $"Amount Paid: ₦{amount:N2}\n" +
                            $"Total Paid: ₦{newTotalPaid:N2}\n" +
                            $"Final Price: ₦{_finalPrice:N2}\n\n" +
                            $"✅ CONTRACT FULLY PAID - Status updated to 'Completed'",
                            "Payment Complete",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                    else
                    {
                        tran.Commit();

                        MessageBox.Show(
                            $"Payment recorded successfully!\n\n" +
                            $"Invoice: {invoiceNumber}\n" +
                            $"Amount Paid: ₦{amount:N2}\n" +
                            $"Total Paid: ₦{newTotalPaid:N2}\n" +
                            $"Remaining Balance: ₦{newOutstanding:N2}",
                            "Success",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }

                    // 6) Send receipt email AFTER commit (Save stays off while it is sent)
                    if (sender is Button saveButton) saveButton.IsEnabled = false;
                    // The receipt request carries payment, client and contract details as JSON.
                    // Any failure here, including a network error, is swallowed and the response
                    // status is not checked, so the dialog still closes as a success.
                    try
                    {
                        var emailData = new
                        {
                            payment = new
                            {
                                id = (int)newPaymentId,
                                invoice_number = invoiceNumber,
                                amount = amount,
                                date = DpPaymentDate.SelectedDate.Value.ToString("yyyy-MM-dd"),
                                method = method,
                                reference = reference
                            },
                            client = new
                            {
                                client_id = _clientCode,
                                full_name = _clientName,
                                email = _clientEmail,
                                phone = _clientPhone
                            },
                            contract = new
                            {
                                contract_id = _contractCode,
                                area_name = _areaName,
                                plot_code = _plotCode,
                                final_price = _finalPrice,
                                total_paid = newTotalPaid,
                                outstanding = newOutstanding
                            }
                        };

                        string jsonData = JsonSerializer.Serialize(emailData);

                        using var client = new HttpClient();
                        var content = new StringContent(jsonData, Encoding.UTF8, "application/json");

                        string endpoint = IxlaVel.Desktop.Data.Database.PortalBaseUrl + "/api/send_payment_recorded_emails.php";
                        await client.PostAsync(endpoint, content);
                    }
                    catch
                    {
                        // ignored – payment still saved even if email fails
                    }

                    // Reached only after a commit, whether or not the receipt request went
                    // through.
                    DialogResult = true;
                    Close();
                }
                catch
                {
                    // The error is rethrown so the outer catch reports it, and the window stays
                    // open because Close is never reached.
                    tran.Rollback();
                    throw;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to save payment: " + ex.Message,
                                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
