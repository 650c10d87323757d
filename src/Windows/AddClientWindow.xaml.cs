/*
 * A WPF dialog that records a new client's personal details, sells them one available plot with an
 * optional discount, and saves both. Choosing an area loads that area's available plots. Choosing
 * a plot sets the base price and clears any discount. Applying a code checks it and sets the
 * discount amount. UpdatePriceFields then works out the final price and the monthly amount from
 * the four price fields, which all handlers share. Saving inserts the client, then the contract,
 * marks the plot sold, posts a JSON notification, and closes with DialogResult true.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using IxlaVel.Desktop.Data;

namespace IxlaVel.Desktop.Windows
{
    public partial class AddClientWindow : Window
    {
        /// <summary>
        /// Price of the selected plot, or 0 when no plot is selected; BtnApplyDiscount_Click treats
        /// a value of 0 or less as "no plot chosen".
        /// </summary>
        private decimal _basePlotPrice;
        /// <summary>
        /// Currency amount taken off the base price; set back to 0 on every plot change and on
        /// every rejected discount code.
        /// </summary>
        private decimal _discountAmount;
        /// <summary>
        /// Set only by UpdatePriceFields, so it is stale until that method runs after a price or
        /// discount change; the save stores it as the contract's final price.
        /// </summary>
        private decimal _finalPrice;
        /// <summary>
        /// The discount that passed every check, or null; the save reads the code, type and value
        /// from here rather than from the code text box.
        /// </summary>
        private DiscountDto? _appliedDiscount;

        public AddClientWindow()
        {
            // The XAML controls must exist before LoadAreas binds the area list and
            // UpdatePriceFields shows the initial zero amounts.
            InitializeComponent();
            LoadAreas();
            UpdatePriceFields();
        }

        /// <summary>
        /// Rebuilds the full name on each keystroke, joining the trimmed parts with single spaces
        /// and skipping blank ones; surname and other name filled with first name blank gives
        /// "Surname OtherName".
        /// </summary>
        private void TxtName_TextChanged(object sender, TextChangedEventArgs e)
        {
            string surname = TxtSurname.Text.Trim();
            string first = TxtFirstName.Text.Trim();
            string other = TxtOtherName.Text.Trim();

            string fullName = string.Join(" ", new[] { surname, first, other }.Where(x => !string.IsNullOrWhiteSpace(x)));

            TxtFullName.Text = fullName;
        }

        /// <summary>
        /// D6 zero-pads to at least six digits, so 42 gives "CL-000042"; ids above 999999 keep all
        /// their digits, e.g. 1234567 gives "CL-1234567".
        /// </summary>
        private string GenerateClientId(int numericId) => $"CL-{numericId:D6}";
        private string GenerateContractId(int numericId) => $"CT-{numericId:D6}";

        /// <summary>
        /// The area list shows Name and exposes Id as SelectedValue, which CmbArea_SelectionChanged
        /// and the save both read as an int.
        /// </summary>
        private void LoadAreas()
        {
            var areas = Database.GetAreas();
            CmbArea.ItemsSource = areas;
            CmbArea.DisplayMemberPath = "Name";
            CmbArea.SelectedValuePath = "Id";
        }

        private void CmbArea_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clears the previous area's plot list and price before any new plots are loaded, so
            // nothing from the old area stays priced.
            TxtPrice.Text = "";
            CmbPlot.ItemsSource = null;
            _basePlotPrice = 0;
            UpdatePriceFields();

            // The pattern match skips plot loading when no area is selected, because SelectedValue
            // is then null.
            if (CmbArea.SelectedValue is int areaId)
            {
                var available = Database.GetPlotsByArea(areaId)
                                        .Where(p => p.Status == Database.PlotStatus.Available)
                                        .ToList();

                // Plots are projected into an anonymous type; PlotId and Price are later read
                // through dynamic, so renaming either breaks plot selection and saving at run time
                // rather than at compile time.
                var items = available.Select(p => new { PlotId = p.Id, p.Code, Price = p.FullPrice }).ToList();

                CmbPlot.ItemsSource = items;
                CmbPlot.DisplayMemberPath = "Code";
                CmbPlot.SelectedValuePath = "PlotId";
            }
        }

        private void CmbPlot_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Starts from 0 so that clearing the plot list leaves no price behind.
            _basePlotPrice = 0;

            if (CmbPlot.SelectedItem != null)
            {
                // The anonymous item can only be read through dynamic here, and its Price is
                // converted to decimal at run time.
                dynamic selected = CmbPlot.SelectedItem;
                _basePlotPrice = (decimal)selected.Price;
            }

            TxtPrice.Text = _basePlotPrice.ToString("N2");
            // Any plot change throws away an applied discount, because a percentage worked out for
            // the old price would be wrong; the user must apply the code again.
            _discountAmount = 0;
            _appliedDiscount = null;
            TxtDiscountCode.Text = "";
            TxtDiscountInfo.Text = "";
            UpdatePriceFields();
        }

        /// <summary>
        /// Checks run in a fixed order: a plot is selected, a code is entered, the code exists, it
        /// is active, today falls within its dates, it has uses left, and its type has a matching
        /// value. Each rejection shows a message, turns the info text red and zeroes the discount.
        /// </summary>
        private void BtnApplyDiscount_Click(object sender, RoutedEventArgs e)
        {
            // Check if plot is selected
            if (_basePlotPrice <= 0)
            {
                MessageBox.Show("Select a plot first.", "Discount", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Check if discount code is entered
            string code = TxtDiscountCode.Text.Trim().ToUpper();
            
            // The code is trimmed and upper-cased before this check and the lookup, so "abc " and
            // "ABC" find the same discount.
            if (string.IsNullOrWhiteSpace(code))
            {
                MessageBox.Show("Enter discount code.", "Discount", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Check if discount code exists, is active, and valid
            var discount = Database.GetDiscountByCode(code);
            // Cleared before the checks so that a discount applied earlier cannot survive a failed
            // attempt.
            _appliedDiscount = null;

            // Check if discount code exists
            if (discount == null)
            {
                MessageBox.Show("Discount code not found.", "Discount", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtDiscountInfo.Text = "Invalid discount code.";
                TxtDiscountInfo.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(244, 67, 54));
                _discountAmount = 0;
                UpdatePriceFields();
                return;
            }

            // Check if discount is active
            if (!discount.IsActive)
            {
                MessageBox.Show("This discount is not active.", "Discount", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtDiscountInfo.Text = "Discount inactive.";
                TxtDiscountInfo.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(244, 67, 54));
                _discountAmount = 0;
                UpdatePriceFields();
                return;
            }

            // Validate dates
            DateTime now = DateTime.Now;
            // A missing start or end date leaves that side open-ended; both dates are compared
            // with local time.
            if ((discount.StartDate.HasValue && discount.StartDate.Value > now) ||
                (discount.EndDate.HasValue && discount.EndDate.Value < now))
            {
                MessageBox.Show("This discount has expired or is not yet valid.", "Discount", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtDiscountInfo.Text = "Discount expired or not yet active.";
                TxtDiscountInfo.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(244, 67, 54));
                _discountAmount = 0;
                UpdatePriceFields();
                return;
            }

            // Check max uses
            if (discount.MaxUses.HasValue && discount.TimesUsed >= discount.MaxUses.Value)
            {
                MessageBox.Show("This discount has reached its maximum usage.", "Discount", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtDiscountInfo.Text = "Max uses reached.";
                TxtDiscountInfo.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(244, 67, 54));
                _discountAmount = 0;
                UpdatePriceFields();
                return;
            }

            // Apply discount
            if (discount.Type == "PERCENTAGE" && discount.PercentageValue.HasValue)
            {
                // Apply percentage discount
                _discountAmount = Math.Round(_basePlotPrice * (discount.PercentageValue.Value / 100m), 2);
                // The percentage amount was rounded to two places with decimal Math.Round's
                // default to-even rule, so 1,000,000.05 at 10% gives 100,000.005, which becomes
                // 100,000.00.
                _appliedDiscount = discount;
                TxtDiscountInfo.Text = $"✓ Discount {discount.PercentageValue.Value}% applied successfully!";
                TxtDiscountInfo.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(22, 163, 74));
            }
            else if (discount.Type == "AMOUNT" && discount.AmountValue.HasValue)
            {
                // Apply fixed amount discount
                _discountAmount = discount.AmountValue.Value;
                // A fixed amount may be larger than the base price; UpdatePriceFields then limits
                // the final price to 0, while the discount field still shows the full amount.
                _appliedDiscount = discount;
                TxtDiscountInfo.Text = $"✓ Discount ₦{discount.AmountValue.Value:N2} applied successfully!";
                TxtDiscountInfo.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(22, 163, 74));
            }
            else
            {
                // This branch covers an unknown type, or a type whose matching value is null; it
                // falls through to the price refresh below.
                MessageBox.Show("Discount configuration is invalid.", "Discount", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtDiscountInfo.Text = "Invalid discount configuration.";
                TxtDiscountInfo.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(244, 67, 54));
                _discountAmount = 0;
            }

            UpdatePriceFields();
        }

        private void UpdatePriceFields()
        {
            // Final price is base minus discount, never below 0; a base of 1,000,000 and a
            // discount of 100,000 give 900,000.00.
            _finalPrice = Math.Max(0, _basePlotPrice - _discountAmount);

            TxtDiscountAmount.Text = _discountAmount > 0 ? _discountAmount.ToString("N2") : "0.00";
            TxtFinalPrice.Text = _finalPrice > 0 ? _finalPrice.ToString("N2") : "0.00";

            // Every price change also refreshes the monthly figure, so callers need not call
            // UpdateMonthlyAmount themselves.
            UpdateMonthlyAmount();
        }

        /// <summary>
        /// SelectionChanged can fire during InitializeComponent when the XAML sets a starting
        /// selection, before later named controls are assigned, so the handler returns until the
        /// window is loaded.
        /// </summary>
        private void CmbPaymentMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Guard: return if window isn't loaded or controls aren't ready yet
            if (!IsLoaded || CmbPaymentMode == null || CmbInstallmentMonths == null || TxtMonthlyAmount == null)
                return;

            var selected = CmbPaymentMode.SelectedItem as ComboBoxItem;
            // A missing item or Tag counts as full payment.
            string mode = selected?.Tag?.ToString() ?? "FULL";

            if (mode == "INSTALLMENT")
            {
                CmbInstallmentMonths.IsEnabled = true;
            }
            else
            {
                CmbInstallmentMonths.IsEnabled = false;
                // Clearing the months selection keeps an old month count from being used if
                // installment is chosen again.
                CmbInstallmentMonths.SelectedIndex = -1;
                UpdateMonthlyAmount();
            }
        }

        private void CmbInstallmentMonths_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips events raised while the XAML is still loading.
            if (!IsLoaded) return;
            UpdateMonthlyAmount();
        }

        /// <summary>
        /// Full payment shows the whole final price. Installment divides the final price by the
        /// chosen months and rounds up to a whole unit, so 900,000 over 7 months gives 128,571.43
        /// rounded up to 128,572.00. Any missing or unparsable input shows 0.00.
        /// </summary>
        private void UpdateMonthlyAmount()
        {
            if (TxtMonthlyAmount == null || CmbPaymentMode == null)
                return;

            var selected = CmbPaymentMode.SelectedItem as ComboBoxItem;
            string mode = selected?.Tag?.ToString() ?? "FULL";

            if (_finalPrice <= 0)
            {
                TxtMonthlyAmount.Text = "0.00";
                return;
            }

            if (mode == "FULL")
            {
                TxtMonthlyAmount.Text = _finalPrice.ToString("N2");
            }
            else if (CmbInstallmentMonths is not null)
            {
                var installmentItem = CmbInstallmentMonths.SelectedItem as ComboBoxItem;

                if (installmentItem is not null)
                {
                    // The month count comes from the item's display text: "6 months" gives 6, but
                    // "1 month" keeps its text, fails to parse, and shows 0.00.
                    var monthsText = installmentItem.Content.ToString()!.Replace(" months", "").Trim();
                    if (int.TryParse(monthsText, out int months) && months > 0)
                    {
                        decimal monthly = Math.Ceiling(_finalPrice / months);
                        TxtMonthlyAmount.Text = monthly.ToString("N2");
                    }
                    else
                    {
                        TxtMonthlyAmount.Text = "0.00";
                    }
                }
                else
                {
                    TxtMonthlyAmount.Text = "0.00";
                }
            }
            else
            {
                TxtMonthlyAmount.Text = "0.00";
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Validates, then writes the client, the contract and the plot in that order. Each write
        /// has already happened by the time a later step fails. After that it sends the
        /// notification and closes.
        /// </summary>
        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Validation...
            if (string.IsNullOrWhiteSpace(TxtSurname.Text) || string.IsNullOrWhiteSpace(TxtFirstName.Text))
            {
                MessageBox.Show("Surname and First Name are required.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(TxtPhone.Text))
            {
                MessageBox.Show("Phone number is required.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (CmbPlot.SelectedItem == null)
            {
                MessageBox.Show("Please select a plot.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Installment payment needs a month count, because the contract stores it and the
            // monthly amount depends on it.
            if ((CmbPaymentMode.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "INSTALLMENT" && CmbInstallmentMonths.SelectedItem == null)
            {
                MessageBox.Show("Please select the number of installment months.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Collect client data...
            string surname = TxtSurname.Text.Trim();
            string firstName = TxtFirstName.Text.Trim();
            string otherName = TxtOtherName.Text.Trim();
            // The full name is built again from the fields, with the same rule as
            // TxtName_TextChanged, instead of being read from TxtFullName.
            string fullName = string.Join(" ", new[] { surname, firstName, otherName }.Where(x => !string.IsNullOrWhiteSpace(x)));
            // Gender and marital status are empty strings when nothing is selected.
            string gender = (CmbGender.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";
            string maritalStatus = (CmbMaritalStatus.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";

            // ClientId starts as null because the readable code depends on the numeric id, which
            // the insert returns.
            var client = new ClientDto
            {
                ClientId = null,
                Surname = surname,
                FirstName = firstName,
                OtherName = otherName,
                FullName = fullName,
                Gender = gender,
                DateOfBirth = DpDob.SelectedDate,
                MaritalStatus = maritalStatus,
                Nationality = TxtNationality.Text.Trim(),
                StateOfOrigin = TxtStateOfOrigin.Text.Trim(),
                Lga = TxtLga.Text.Trim(),
                Address = TxtAddress.Text.Trim(),
                Phone = TxtPhone.Text.Trim(),
                AltPhone = TxtAltPhone.Text.Trim(),
                Email = TxtEmail.Text.Trim(),
                NokName = TxtNokName.Text.Trim(),
                NokRelationship = TxtNokRelationship.Text.Trim(),
                NokPhone = TxtNokPhone.Text.Trim(),
                NokAddress = TxtNokAddress.Text.Trim()
            };

            // Save client
            int clientNumericId;
            try
            {
                clientNumericId = Database.InsertClient(client);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to save client: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Once the numeric id is known, the readable code is written back to the same client
            // row.
            string clientId = GenerateClientId(clientNumericId);
            client.ClientId = clientId;
            Database.UpdateClientCode(clientNumericId, clientId);

            // Get selected plot ID
            var selectedPlot = CmbPlot.SelectedItem;
            // The plot id is read from the anonymous combo item through dynamic, as in
            // CmbPlot_SelectionChanged.
            int plotId = ((dynamic)selectedPlot).PlotId;

            // Get payment fields
            var paymentModeItem = CmbPaymentMode.SelectedItem as ComboBoxItem;
            // The combo Tag "INSTALLMENT" maps to the stored value "Installment"; anything else is
            // stored as "Full".
            string paymentMode = paymentModeItem?.Tag?.ToString() == "INSTALLMENT" ? "Installment" : "Full";

            int installmentMonths = 0;
            if (paymentMode == "Installment")
            {
                var selectedInstallment = CmbInstallmentMonths.SelectedItem;
                if (selectedInstallment is ComboBoxItem item)
                {
                    var monthsText = item.Content.ToString()!.Replace(" months", "").Trim();
                    // A failed parse leaves installmentMonths at 0; full payment also stores 0.
                    int.TryParse(monthsText, out installmentMonths);
                }
            }

            decimal monthlyAmount = 0;
            // The monthly amount is parsed back from the displayed N2 text, whose thousands
            // separators decimal.TryParse accepts by default; it stays 0 if parsing fails.
            decimal.TryParse(TxtMonthlyAmount.Text, out monthlyAmount);

            // The discount that was applied to the price, not whatever the code box holds now
            string? discountCode = _appliedDiscount?.Code;
            string? discountType = null;
            decimal? discountValue = null;

            // discountValue holds the configured figure, a percentage or a fixed amount, while
            // _discountAmount holds the currency actually taken off; 10% of 1,000,000 stores 10
            // and 100,000.
            var discount = _appliedDiscount;
            if (discount != null)
            {
                discountType = discount.Type;
                if (discount.Type == "PERCENTAGE" && discount.PercentageValue.HasValue)
                    discountValue = discount.PercentageValue.Value;
                else if (discount.Type == "AMOUNT" && discount.AmountValue.HasValue)
                    discountValue = discount.AmountValue.Value;
            }

            // Create contract
            int contractNumericId;
            try
            {
                // The contract uses the same pattern as the client: insert with a null code, then
                // write back the CT code made from the returned id.
                contractNumericId = Database.InsertClientContract(
                    clientId: clientNumericId,
                    plotId: plotId,
                    originalPrice: _basePlotPrice,
                    discountCode: discountCode,
                    discountType: discountType,
                    discountValue: discountValue,
                    discountAmount: _discountAmount,
                    finalPrice: _finalPrice,
                    planType: paymentMode,
                    planMonths: installmentMonths,
                    monthlyAmount: monthlyAmount,
                    contractId: null
                );

                var contractId = GenerateContractId(contractNumericId);
                Database.UpdateContractCode(contractNumericId, contractId);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to create contract: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Update plot status
            try
            {
                // Reloads the area's plots to get the full plot record; the int cast needs an area
                // to still be selected.
                var areaId = (int)CmbArea.SelectedValue;
                var plots = Database.GetPlotsByArea(areaId);
                var plot = plots.FirstOrDefault(p => p.Id == plotId);
                if (plot != null)
                {
                    // Marks the plot sold and links the client id and name; a failure here only
                    // warns, since the contract already exists.
                    plot.Status = Database.PlotStatus.Sold;
                    plot.ClientId = clientNumericId;
                    plot.BuyerName = fullName;
                    Database.UpdatePlot(plot);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Contract saved, but failed to update plot: {ex.Message}", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // Send email notification (Save stays off while it is sent)
            if (sender is Button saveButton) saveButton.IsEnabled = false;
            // The Save button stays disabled from here on, because the window closes once the
            // request finishes.
            try
            {
                // Get plot and area names
                string areaName = "";
                string plotCode = "";

                try
                {
                    // Get area name
                    var selectedArea = CmbArea.SelectedItem;
                    // The area name comes from the AreaDto, or otherwise from a dynamic Name
                    // property; any failure leaves the area name and plot code as empty strings.
                    if (selectedArea is AreaDto areaDto && !string.IsNullOrWhiteSpace(areaDto.Name))
                    {
                        areaName = areaDto.Name;
                    }
                    else
                    {
                        // Fallback: read the name dynamically
                        dynamic areaItem = CmbArea.SelectedItem;
                        if (areaItem != null)
                        {
                            try
                            {
                                string name = areaItem.Name;
                                if (!string.IsNullOrWhiteSpace(name))
                                {
                                    areaName = name;
                                }
                            }
                            catch
                            {
                            }
                        }
                    }

                    // Get plot code
                    var plots = Database.GetPlotsByArea((int)CmbArea.SelectedValue);
                    // The plot code is looked up again from the database rather than read from the
                    // combo item.
                    var plot = plots.FirstOrDefault(p => p.Id == plotId);
                    if (plot != null)
                    {
                        plotCode = plot.Code;
                    }
                }
                catch
                {
                    // If we can't get these, continue without them
                }

                // Prepare notification object
                var notificationData = new
                {
                    client = new
                    {
                        id = clientNumericId,
                        client_id = clientId,
                        full_name = fullName,
                        email = client.Email,
                        phone = client.Phone
                    },
                    contract = new
                    {
                        id = contractNumericId,
                        contract_id = GenerateContractId(contractNumericId),
                        area_name = areaName,
                        plot_code = plotCode,
                        original_plot_price = _basePlotPrice,
                        final_price = _finalPrice,
                        discount_code = discountCode,
                        discount_type = discountType,
                        discount_value = discountValue,
                        discount_amount = _discountAmount,
                        payment_mode = paymentMode == "Installment" ? "Installment Plan" : "Full Payment",
                        installment_months = installmentMonths,
                        monthly_amount = monthlyAmount
                    }
                };

                // System.Text.Json keeps the snake_case property names as written and writes null
                // discount fields as JSON nulls.
                string jsonData = JsonSerializer.Serialize(notificationData);

                // Send notification in HTTP request
                using (var httpClient = new HttpClient())
                {
                    var content = new StringContent(jsonData, System.Text.Encoding.UTF8, "application/json");
                    // The endpoint path is added to the configured portal base URL.
                    string url = Database.PortalBaseUrl + "/api/send_new_client_emails.php";
                    
                    // The response status is not checked, and any exception in this block is
                    // swallowed, so the success message below appears whether or not the
                    // notification went out.
                    await httpClient.PostAsync(url, content);
                }
            }
            catch
            {
                // Silently ignore notification failures - don't block client save
            }

            // The contract code is made again from the numeric id and matches the code stored
            // earlier.
            MessageBox.Show($"Client and plot purchase saved successfully!\n\nClient ID: {clientId}\nContract ID: {GenerateContractId(contractNumericId)}",
                            "Success", MessageBoxButton.OK, MessageBoxImage.Information);

            // Setting DialogResult true tells the caller of ShowDialog that a client and contract
            // were saved.
            DialogResult = true;
            Close();
        }
    }
}
