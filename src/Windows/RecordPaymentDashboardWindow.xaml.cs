/*
 * Records a payment against a client contract stored in a local SQLite database. A contract is
 * first looked up by numeric row id or by contract code. The lookup fills the instance fields with
 * prices, the sum of earlier non-deleted payments and the outstanding balance, then turns on the
 * entry controls; a contract that is Completed or has nothing outstanding is refused and cleared.
 * As the amount is typed, it is regrouped with thousand separators and spelled out in Naira and
 * Kobo, or flagged when it exceeds the balance. Saving inserts the payment, stamps an invoice
 * number from its new row id and, once the total reaches the final price, marks the contract
 * Completed, all in one transaction. It then posts a summary to the portal's email endpoint and
 * closes with DialogResult true.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxlaVel.Desktop.Data;

namespace IxlaVel.Desktop.Windows
{
    public partial class RecordPaymentDashboardWindow : Window
    {
        /// <summary>
        /// Row id of the loaded contract. Null means nothing is loaded, and BtnSave_Click refuses
        /// to save in that state. It is set by LoadContractByInput and reset by ClearDetails.
        /// </summary>
        private int? _contractId;
        private int? _clientId;
        /// <summary>
        /// Money values captured at load time. _outstanding is FinalPrice minus the sum of
        /// non-deleted payments, clamped at zero, and it is the limit the amount box warns against.
        /// </summary>
        private decimal _originalPrice;
        private decimal _finalPrice;
        /// <summary>
        /// BtnSave_Click reuses this load-time sum to compute the post-payment total without
        /// querying again.
        /// </summary>
        private decimal _totalPaid;
        private decimal _outstanding;
        private string _contractStatus;
        /// <summary>
        /// Client and property details kept only to build the email payload after a save. Each
        /// successful load sets them.
        /// </summary>
        private string _clientFullName;
        private string _clientCode;
        private string _clientEmail;
        private string _clientPhone;
        private string _contractCode;
        private string _areaName;
        private string _plotCode;

        /// <summary>
        /// Starts with today's date and the first payment method selected, but the entry controls
        /// stay disabled until a contract is loaded.
        /// </summary>
        public RecordPaymentDashboardWindow()
        {
            InitializeComponent();
            DpPaymentDate.SelectedDate = DateTime.Today;
            CmbMethod.SelectedIndex = 0;
            SetLoaded(false);
        }

        /// <summary>
        /// Enables or disables all five payment entry fields together. The contract id box and the
        /// buttons are not touched.
        /// </summary>
        private void SetLoaded(bool loaded)
        {
            DpPaymentDate.IsEnabled = loaded;
            TxtAmount.IsEnabled = loaded;
            CmbMethod.IsEnabled = loaded;
            TxtReference.IsEnabled = loaded;
            TxtNotes.IsEnabled = loaded;
        }

        /// <summary>
        /// Rejects blank input before touching the database. Otherwise the trimmed text goes to
        /// LoadContractByInput.
        /// </summary>
        private void BtnLoadContract_Click(object sender, RoutedEventArgs e)
        {
            var input = TxtContractIdInput.Text.Trim();
            if (string.IsNullOrWhiteSpace(input))
            {
                MessageBox.Show("Enter a contract ID.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            LoadContractByInput(input);
        }

        /// <summary>
        /// Loads a contract and its payment total on a fresh connection, then either fills the
        /// display and enables entry or clears everything. Every exit path leaves the window fully
        /// loaded or in the cleared, disabled state.
        /// </summary>
        private void LoadContractByInput(string input)
        {
            try
            {
                // Reads a non-public static field named ConnectionString from Database through
                // reflection. The ?. chain yields null instead of throwing if the field is absent.
                var connStr = typeof(Database).GetField("ConnectionString",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                    ?.GetValue(null)?.ToString();

                using var conn = new SQLiteConnection(connStr);
                conn.Open();

                // One query joins contract, client, plot and area, so every display value comes
                // from a single row. The WHERE clause matches either the integer row id or the
                // ContractId text column.
                var sql = @"
            SELECT 
                c.Id,
                c.ClientId,
                c.PlotId,
                c.OriginalPrice,
                c.DiscountCode,
                c.DiscountAmount,
                c.FinalPrice,
                c.PlanType,
                c.Status,
                c.ContractId,
                cl.FullName,
                cl.ClientId AS ClientCode,
                cl.Email    AS ClientEmail,
                cl.Phone    AS ClientPhone,
                p.Code      AS PlotCode,
                a.Name      AS AreaName
            FROM ClientContracts c
            JOIN Clients cl ON c.ClientId = cl.Id
            JOIN Plots p ON c.PlotId = p.Id
            JOIN Areas a ON p.AreaId = a.Id
            WHERE c.Id = @NumericId
               OR (c.ContractId IS NOT NULL AND c.ContractId = @ContractId);";

                using var cmd = new SQLiteCommand(sql, conn);

                // Try to parse as number first
                if (int.TryParse(input, out int numericId))
                {
                    // Numeric input such as 42 is bound as an integer id. The same text is still
                    // compared against ContractId below, so either column can match.
                    cmd.Parameters.AddWithValue("@NumericId", numericId);
                }
                else
                {
                    // Non-numeric input, such as a contract code, binds -1 here and leaves the
                    // lookup to the ContractId comparison.
                    cmd.Parameters.AddWithValue("@NumericId", -1);
                }
                cmd.Parameters.AddWithValue("@ContractId", input);

                // Only the first returned row is read. If the id and the code match different
                // contracts, whichever row the database returns first wins.
                using var reader = cmd.ExecuteReader();
                if (!reader.Read())
                {
                    TxtLoadStatus.Text = "Contract not found.";
                    ClearDetails();
                    SetLoaded(false);
                    return;
                }

                _contractId = reader.GetInt32(reader.GetOrdinal("Id"));
                _clientId = reader.GetInt32(reader.GetOrdinal("ClientId"));
                // Conversion uses the invariant culture, so a value stored as text parses the same
                // whatever the machine's locale.
                _originalPrice = Convert.ToDecimal(reader["OriginalPrice"], System.Globalization.CultureInfo.InvariantCulture);
                _finalPrice = Convert.ToDecimal(reader["FinalPrice"], System.Globalization.CultureInfo.InvariantCulture);
                _contractStatus = reader["Status"]?.ToString() ?? "Active";

                var clientFullName = reader["FullName"]?.ToString() ?? "";
                var clientCode = reader["ClientCode"]?.ToString() ?? "";
                // When ContractId is NULL the reader returns DBNull, the as-cast yields null, and
                // the numeric row id (for example "42") is shown as the code.
                var contractCode = reader["ContractId"] as string ?? _contractId.Value.ToString();
                var areaName = reader["AreaName"]?.ToString() ?? "";
                var plotCode = reader["PlotCode"]?.ToString() ?? "";
                var planType = reader["PlanType"]?.ToString() ?? "Full";
                var clientEmail = reader["ClientEmail"]?.ToString() ?? "";
                var clientPhone = reader["ClientPhone"]?.ToString() ?? "";

                _clientFullName = clientFullName;
                _clientCode = clientCode;
                _clientEmail = clientEmail;
                _clientPhone = clientPhone;
                _contractCode = contractCode;
                _areaName = areaName;
                _plotCode = plotCode;

                // DBNull is checked explicitly because Convert.ToDecimal cannot convert it. A
                // missing discount counts as zero.
                decimal discountAmount = reader["DiscountAmount"] is DBNull
                    ? 0m
                    : Convert.ToDecimal(reader["DiscountAmount"], System.Globalization.CultureInfo.InvariantCulture);

                var discountCode = reader["DiscountCode"]?.ToString() ?? "";

                // Calculate total paid
                using var sumCmd = new SQLiteCommand(@"
            SELECT IFNULL(SUM(Amount), 0)
            FROM ClientPayments
            WHERE ContractId = @ContractId AND IsDeleted = 0;", conn);
                // Only rows with IsDeleted = 0 are summed. IFNULL returns 0 when the contract has
                // no payments yet.
                sumCmd.Parameters.AddWithValue("@ContractId", _contractId.Value);
                var sumObj = sumCmd.ExecuteScalar();
                _totalPaid = sumObj == null ? 0m : Convert.ToDecimal(sumObj, System.Globalization.CultureInfo.InvariantCulture);

                // Example: a final price of 500,000 with 520,000 paid gives -20,000, which is
                // clamped to 0 and then trips the fully-paid check below.
                _outstanding = _finalPrice - _totalPaid;
                if (_outstanding < 0) _outstanding = 0;

                // Check if contract is already completed or fully paid
                if (_contractStatus == "Completed" || _outstanding <= 0)
                {
                    MessageBox.Show(
                        $"This contract is already fully paid.\n\n" +
                        $"Final Price: ₦{_finalPrice:N2}\n" +
                        $"Total Paid: ₦{_totalPaid:N2}\n\n" +
                        $"No additional payments can be recorded.",
                        "Payment Completed",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    // Clearing nulls _contractId, so Save stays blocked for a contract with
                    // nothing left to pay.
                    ClearDetails();
                    SetLoaded(false);
                    return;
                }

                TxtSubtitle.Text = "Loaded contract: " + contractCode;
                TxtClientName.Text = clientFullName;
                TxtClientCode.Text = string.IsNullOrWhiteSpace(clientCode) ? "N/A" : clientCode;
                TxtAreaPlot.Text = areaName + " - " + plotCode;
                TxtPlanType.Text = planType;
                TxtContractStatus.Text = _contractStatus;
                TxtOriginalPrice.Text = $"₦{_originalPrice:N2}";

                // The discount line shows the code with the amount in parentheses when either is
                // present, e.g. a code with 50000 shows as the code followed by (₦50,000.00); with
                // only an amount, just the parenthesised amount appears.
                if (!string.IsNullOrWhiteSpace(discountCode) || discountAmount > 0)
                    TxtDiscount.Text = $"{discountCode} (₦{discountAmount:N2})";
                else
                    TxtDiscount.Text = "None";

                TxtFinalPrice.Text = $"₦{_finalPrice:N2}";
                TxtTotalPaid.Text = $"₦{_totalPaid:N2}";
                TxtOutstanding.Text = $"₦{_outstanding:N2}";
                // Entry controls are enabled only after every display field is filled and the
                // balance is known.
                SetLoaded(true);
                TxtLoadStatus.Text = "";
                TxtMaxPaymentHint.Text = $"Maximum allowed: ₦{_outstanding:N2}";
            }
            catch (Exception ex)
            {
                // Any failure, such as a bad connection string or a missing column name, shows the
                // message and leaves the window in the unloaded state.
                MessageBox.Show("Error loading contract: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                ClearDetails();
                SetLoaded(false);
            }
        }

        /// <summary>
        /// Resets the contract id, client id, money fields and status, and puts placeholders in the
        /// display. The stored client and property strings keep their values; only a later
        /// successful load can enable Save, and that load overwrites them.
        /// </summary>
        private void ClearDetails()
        {
            _contractId = null;
            _clientId = null;
            _originalPrice = 0;
            _finalPrice = 0;
            _totalPaid = 0;
            _outstanding = 0;
            _contractStatus = "";
            TxtSubtitle.Text = "Enter a contract ID to load details";
            TxtClientName.Text = "—";
            TxtClientCode.Text = "—";
            TxtAreaPlot.Text = "—";
            TxtPlanType.Text = "—";
            TxtContractStatus.Text = "—";
            TxtOriginalPrice.Text = "—";
            TxtDiscount.Text = "—";
            TxtFinalPrice.Text = "—";
            TxtTotalPaid.Text = "—";
            TxtOutstanding.Text = "—";
            TxtAmountInWords.Text = "";
            TxtMaxPaymentHint.Text = "";
        }

        /// <summary>
        /// Unhooks itself first because assigning TxtAmount.Text below raises TextChanged again.
        /// The finally block re-attaches the handler on every path, including the early return for
        /// blank input.
        /// </summary>
        private void TxtAmount_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Prevent recursive calls
            TxtAmount.TextChanged -= TxtAmount_TextChanged;

            try
            {
                // Commas and the ₦ sign are stripped, so already formatted text such as ₦1,234.50
                // parses back to 1234.50.
                var input = TxtAmount.Text.Replace(",", "").Replace("₦", "").Trim();

                if (string.IsNullOrWhiteSpace(input))
                {
                    TxtAmountInWords.Text = "";
                    return;
                }

                // Negative values and unparsable text clear the words line and leave the typed
                // text as it is.
                if (decimal.TryParse(input, out decimal numericValue) && numericValue >= 0)
                {
                    // Save how many characters, commas aside, stand after the cursor
                    var fromEnd = TxtAmount.Text.Substring(TxtAmount.CaretIndex).Replace(",", "").Length;

                    // Format the whole part with thousand separators, keeping the decimals as typed
                    var dot = input.IndexOf('.');
                    // Only the whole part is regrouped; the characters after the dot are kept as
                    // typed. So "1234567.8" becomes "1,234,567.8", and a trailing "12." stays
                    // "12." while cents are still being typed.
                    var formatted = decimal.Truncate(numericValue).ToString("N0") + (dot >= 0 ? input.Substring(dot) : "");
                    TxtAmount.Text = formatted;

                    // Restore cursor position before the same characters
                    var caretIndex = formatted.Length;
                    // Walks back from the end of the new text, counting only non-comma characters,
                    // until as many have been passed as stood after the caret. Example: in "12345"
                    // with the caret after "12", 3 characters are behind it; in "12,345", stepping
                    // over 5, 4 and 3 stops at index 3, right before "345".
                    for (var left = fromEnd; left > 0 && caretIndex > 0; caretIndex--)
                        if (formatted[caretIndex - 1] != ',') left--;
                    TxtAmount.CaretIndex = caretIndex;

                    // Convert to words
                    TxtAmountInWords.Text = ConvertToWords(numericValue);

                    // Check if exceeds outstanding
                    if (_outstanding > 0 && numericValue > _outstanding)
                    {
                        // The overpayment warning replaces the spelled-out words. The check is
                        // skipped when _outstanding is 0.
                        TxtAmountInWords.Foreground = Brushes.Red;
                        TxtAmountInWords.Text = $"⚠️ OVERPAYMENT! Maximum allowed is ₦{_outstanding:N2}";
                    }
                    else
                    {
                        // Green marks a valid amount. The colour persists through blank or invalid
                        // input, because those branches only clear the text.
                        TxtAmountInWords.Foreground = Brushes.Green;
                    }
                }
                else
                {
                    TxtAmountInWords.Text = "";
                }
            }
            finally
            {
                // Re-enable the handler
                TxtAmount.TextChanged += TxtAmount_TextChanged;
            }
        }

        /// <summary>
        /// Splits the amount into Naira and Kobo. Example: 1250.50 gives 1250 and 50 kobo, spelled
        /// "One Thousand Two Hundred and Fifty Naira and Fifty Kobo". Kobo is rounded to whole
        /// units, so 10.756 gives 76.
        /// </summary>
        private string ConvertToWords(decimal amount)
        {
            if (amount == 0) return "Zero Naira";

            long wholePart = (long)Math.Floor(amount);
            int decimalPart = (int)Math.Round((amount - wholePart) * 100);

            string result = ConvertNumberToWords(wholePart) + " Naira";

            if (decimalPart > 0)
            {
                result += " and " + ConvertNumberToWords(decimalPart) + " Kobo";
            }

            return result;
        }

        /// <summary>
        /// Recursive British-style spelling. Values under 1000 are handled directly, with "and"
        /// after Hundred. Larger values take the largest power of 1000 that fits, spell the
        /// quotient, append its scale word, then spell the remainder.
        /// </summary>
        private string ConvertNumberToWords(long number)
        {
            if (number == 0) return "Zero";

            string[] ones = { "", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine" };
            string[] teens = { "Ten", "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen" };
            string[] tens = { "", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety" };
            string[] thousands = { "", "Thousand", "Million", "Billion" };

            // ones[0] is empty, but 0 never gets here because it returns "Zero" above.
            if (number < 10)
                return ones[number];

            if (number < 20)
                return teens[number - 10];

            if (number < 100)
                return tens[number / 10] + (number % 10 > 0 ? " " + ones[number % 10] : "");

            // Example: 305 gives "Three Hundred and Five"; 300 gives "Three Hundred" with nothing
            // appended.
            if (number < 1000)
                return ones[number / 100] + " Hundred" + (number % 100 > 0 ? " and " + ConvertNumberToWords(number % 100) : "");

            for (int i = thousands.Length - 1; i >= 0; i--)
            {
                // Divisors are tried as 1,000,000,000, then 1,000,000, then 1,000. Example:
                // 2,000,001 matches the million step, giving "Two Million" plus the remainder
                // "One". A quotient of 1000 or more at the billion step recurses again, so larger
                // values stack scale words.
                long divisor = (long)Math.Pow(1000, i);
                if (number >= divisor)
                {
                    return ConvertNumberToWords(number / divisor) + " " + thousands[i] +
                           (number % divisor > 0 ? " " + ConvertNumberToWords(number % divisor) : "");
                }
            }

            return "";
        }

        /// <summary>
        /// async void because it is an event handler. Everything up to the email post runs on the
        /// UI thread before any await.
        /// </summary>
        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // _contractId is null until a load succeeds, and again after any failed or refused
            // load.
            if (_contractId == null)
            {
                MessageBox.Show("Load a contract first.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (DpPaymentDate.SelectedDate == null)
            {
                MessageBox.Show("Select payment date.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Remove commas and currency symbols before parsing
            var amountText = TxtAmount.Text.Replace(",", "").Replace("₦", "").Trim();

            // Parses the same comma- and ₦-free form that TxtAmount_TextChanged displays, and
            // rejects zero as well as negatives.
            if (!decimal.TryParse(amountText, out decimal amount) || amount <= 0)
            {
                MessageBox.Show("Enter a valid amount greater than zero.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Check for overpayment
            if (amount > _outstanding)
            {
                // Overpayment is allowed after explicit confirmation. The amount is stored as
                // entered, and since the new total then reaches the final price, the contract is
                // marked Completed.
                var warningResult = MessageBox.Show(
                    $"The payment amount (₦{amount:N2}) exceeds the outstanding balance (₦{_outstanding:N2}).\n\n" +
                    $"Overpayment: ₦{amount - _outstanding:N2}\n\n" +
                    "Do you want to proceed? This will mark the contract as fully paid.",
                    "Overpayment Warning",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (warningResult == MessageBoxResult.No)
                {
                    return;
                }
            }

            // The method is the displayed content of the selected ComboBoxItem, falling back to
            // Other when there is no item or content.
            var method = (CmbMethod.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Other";
            var reference = TxtReference.Text.Trim();
            var notes = TxtNotes.Text.Trim();

            try
            {
                var connStr = typeof(Database).GetField("ConnectionString",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                    ?.GetValue(null)?.ToString();

                using var conn = new SQLiteConnection(connStr);
                conn.Open();

                // The insert, the invoice stamp and the status change share one transaction, so a
                // failure in any of them rolls back all three.
                using var txn = conn.BeginTransaction();

                try
                {
                    // Sync fields
                    var uuid = Guid.NewGuid().ToString();
                    // LastModified is UTC in invariant culture, while CreatedAt uses local time
                    // formatted under the current culture.
                    var lastModified = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                    var createdAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                    // 1. Insert the payment with all sync fields
                    using var insertCmd = new SQLiteCommand(@"
                INSERT INTO ClientPayments 
                    (ContractId, PaymentDate, Amount, Method, Reference, Notes, CreatedAt,
                     Uuid, LastModified, IsDeleted)
                VALUES 
                    (@ContractId, @PaymentDate, @Amount, @Method, @Reference, @Notes, @CreatedAt,
                     @Uuid, @LastModified, 0);", conn, txn);

                    insertCmd.Parameters.AddWithValue("@ContractId", _contractId);
                    insertCmd.Parameters.AddWithValue("@PaymentDate", DpPaymentDate.SelectedDate.Value.ToString("yyyy-MM-dd"));
                    insertCmd.Parameters.AddWithValue("@Amount", amount);
                    insertCmd.Parameters.AddWithValue("@Method", method);
                    // A blank reference or blank notes are stored as NULL rather than as empty
                    // strings.
                    insertCmd.Parameters.AddWithValue("@Reference", string.IsNullOrWhiteSpace(reference) ? (object)DBNull.Value : reference);
                    insertCmd.Parameters.AddWithValue("@Notes", string.IsNullOrWhiteSpace(notes) ? (object)DBNull.Value : notes);
                    insertCmd.Parameters.AddWithValue("@CreatedAt", createdAt);
                    insertCmd.Parameters.AddWithValue("@Uuid", uuid);
                    insertCmd.Parameters.AddWithValue("@LastModified", lastModified);

                    insertCmd.ExecuteNonQuery();
                    // The invoice number needs the row id, which exists only after the insert;
                    // hence the insert-then-update pair. Example: new row 57 becomes INV-57.
                    var paymentId = conn.LastInsertRowId;

                    // 2. Generate invoice number
                    var invoiceNumber = $"INV-{paymentId}";

                    // 3. Update the payment with the invoice number and last modified
                    using var updateCmd = new SQLiteCommand(@"
                UPDATE ClientPayments
                SET InvoiceNumber = @InvoiceNumber,
                    LastModified = @LastModified
                WHERE Id = @Id;", conn, txn);
                    updateCmd.Parameters.AddWithValue("@InvoiceNumber", invoiceNumber);
                    updateCmd.Parameters.AddWithValue("@LastModified", lastModified);
                    updateCmd.Parameters.AddWithValue("@Id", paymentId);
                    updateCmd.ExecuteNonQuery();

                    // 4. Calculate new total paid
                    var newTotalPaid = _totalPaid + amount;
                    // Uses the total captured at load time rather than a fresh sum.
                    var newOutstanding = _finalPrice - newTotalPaid;
                    if (newOutstanding < 0) newOutstanding = 0;

                    // 5. Update contract status to "Completed" if fully paid
                    if (newTotalPaid >= _finalPrice)
                    {
                        // Mark contract as Completed
                        using var updateContractCmd = new SQLiteCommand(@"
                    UPDATE ClientContracts
                    SET Status = 'Completed',
                        ClientContractsLastModified = @LastModified
                    WHERE Id = @ContractId;", conn, txn);
                        // Example: final price 500,000, 300,000 paid before and 200,000 now. The
                        // new total equals the final price, so the status becomes Completed and
                        // the balance shown is 0.
                        updateContractCmd.Parameters.AddWithValue("@ContractId", _contractId);
                        // This timestamp uses the ISO form with T and Z, unlike the
                        // space-separated LastModified written on the payment row.
                        updateContractCmd.Parameters.AddWithValue("@LastModified", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture));
                        updateContractCmd.ExecuteNonQuery();

                        // Committed before the message box appears, so the data is saved however
                        // the dialog is dismissed.
                        txn.Commit();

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
                        txn.Commit();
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

                    // ---------- SEND EMAILS ---------- (Save stays off while they are sent)
                    if (sender is Button saveButton) saveButton.IsEnabled = false;
                    // Email sending starts after commit. Any exception from building, serializing
                    // or posting the payload is swallowed here.
                    try
                    {
                        // Prepare data
                        var paymentData = new
                        {
                            paymentId = (int)paymentId,
                            invoiceNumber = invoiceNumber,
                            amount = amount,
                            paymentDate = DpPaymentDate.SelectedDate.Value.ToString("yyyy-MM-dd"),
                            method = method,
                            reference = reference
                        };

                        var clientDetails = new
                        {
                            clientId = _clientCode,
                            fullName = _clientFullName,
                            email = _clientEmail,
                            phone = _clientPhone
                        };

                        var propertyDetails = new
                        {
                            contractCode = _contractCode,
                            areaName = _areaName,
                            plotCode = _plotCode,
                            finalPrice = _finalPrice,
                            totalPaid = newTotalPaid,
                            outstanding = newOutstanding
                        };

                        var payload = new
                        {
                            payment = paymentData,
                            client = clientDetails,
                            property = propertyDetails
                        };
                        var json = System.Text.Json.JsonSerializer.Serialize(payload);
                        using var http = new System.Net.Http.HttpClient();
                        var content = new System.Net.Http.StringContent(json, System.Text.Encoding.UTF8, "application/json");
                        var url = Database.PortalBaseUrl + "/api/send_payment_recorded_emails.php";
                        // The response is discarded; only thrown exceptions reach the empty catch.
                        _ = await http.PostAsync(url, content);
                    }
                    catch { }
                    // ---------- END EMAIL SEND ----------

                    DialogResult = true;
                    // DialogResult true tells the opener that a payment was saved.
                    Close();
                }
                catch
                {
                    // Rolls back on any failure inside the transaction, then rethrows so the outer
                    // handler reports it.
                    txn.Rollback();
                    throw;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to save payment: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult false lets the opener tell that the window was cancelled.
            DialogResult = false;
            Close();
        }
    }
}
