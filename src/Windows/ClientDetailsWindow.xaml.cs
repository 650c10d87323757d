/*
 * Shows a read-only profile of one client. The constructor stores the id and user, hides the edit
 * button for staff, then fills the text fields from Database.GetClientById. After that it loads
 * the financial totals, the plots grid and the payments grid. If the lookup returns null or
 * throws, an error box is shown, closing is queued on the dispatcher, and the later loads are
 * skipped. A successful edit dialog reruns the whole load, so every field and grid is refreshed.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using IxlaVel.Desktop.Data;

namespace IxlaVel.Desktop.Windows
{
    public partial class ClientDetailsWindow : Window
    {
        /// <summary>
        /// Key passed to every Database call here; set once and reused when an edit triggers a
        /// reload.
        /// </summary>
        private readonly int _clientId;
        /// <summary>
        /// May be null; ApplySecurity and BtnEdit_Click both test for null before reading IsStaff,
        /// so a null user keeps the edit button.
        /// </summary>
        private readonly UserDto _currentUser;

        // Staff + Admin may open this window
        public ClientDetailsWindow(int clientId, UserDto currentUser)
        {
            InitializeComponent();
            _clientId = clientId;
            _currentUser = currentUser;

            // InitializeComponent must run first because both calls write to named controls; the
            // button is hidden before data loads, so hiding does not depend on the client being
            // found.
            ApplySecurity();
            LoadClientDetails();
        }

        // Optional overload
        public ClientDetailsWindow(int clientId)
            : this(clientId, new UserDto())
        {
        }

        // --------------------------------------------------------
        // SECURITY: Staff can VIEW but not EDIT
        // --------------------------------------------------------
        private void ApplySecurity()
        {
            // Only an IsStaff user loses the button; any other user, or null, keeps it visible.
            if (_currentUser != null && _currentUser.IsStaff)
            {
                BtnEdit.Visibility = Visibility.Collapsed;
            }
        }

        // --------------------------------------------------------
        // LOAD CLIENT + PLOTS + PAYMENTS
        // --------------------------------------------------------
        private void LoadClientDetails()
        {
            try
            {
                // Only this lookup and the field filling are guarded; a null result and an
                // exception both end with the window queued to close and nothing more loaded.
                var c = Database.GetClientById(_clientId);
                if (c == null)
                {
                    MessageBox.Show(
                        "Client not found.",
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    Dispatcher.BeginInvoke(new Action(Close)); // once shown: closing before ShowDialog makes it throw
                    return;
                }

                // TOP NAME + ID
                TxtClientName.Text = c.FullName;

                // A blank stored ClientId falls back to the numeric key padded to six digits, e.g.
                // Id 42 gives CLI-000042; a non-blank value is shown as stored.
                string displayId = string.IsNullOrWhiteSpace(c.ClientId)
                    ? $"CLI-{c.Id:D6}"
                    : c.ClientId;

                TxtClientId.Text = $"Client ID: {displayId}";

                // PERSONAL INFORMATION
                TxtFullName.Text = string.IsNullOrWhiteSpace(c.FullName) ? "N/A" : c.FullName;
                TxtGender.Text = string.IsNullOrWhiteSpace(c.Gender) ? "N/A" : c.Gender;

                if (c.DateOfBirth.HasValue)
                    TxtDOB.Text = c.DateOfBirth.Value.ToString("dd MMMM yyyy");
                else
                    TxtDOB.Text = "N/A";

                TxtMaritalStatus.Text = string.IsNullOrWhiteSpace(c.MaritalStatus) ? "N/A" : c.MaritalStatus;
                TxtNationality.Text = string.IsNullOrWhiteSpace(c.Nationality) ? "N/A" : c.Nationality;
                TxtState.Text = string.IsNullOrWhiteSpace(c.StateOfOrigin) ? "N/A" : c.StateOfOrigin;
                TxtLGA.Text = string.IsNullOrWhiteSpace(c.Lga) ? "N/A" : c.Lga;

                // CreatedAt is not nullable, so DateTime.MinValue is the value treated as missing
                // and shown as N/A.
                TxtRegistered.Text =
                    c.CreatedAt == DateTime.MinValue
                        ? "N/A"
                        : c.CreatedAt.ToString("dd MMMM yyyy");

                // CONTACT
                TxtPhone.Text = string.IsNullOrWhiteSpace(c.Phone) ? "N/A" : c.Phone;
                TxtAltPhone.Text = string.IsNullOrWhiteSpace(c.AltPhone) ? "N/A" : c.AltPhone;
                TxtEmail.Text = string.IsNullOrWhiteSpace(c.Email) ? "N/A" : c.Email;
                TxtAddress.Text = string.IsNullOrWhiteSpace(c.Address) ? "N/A" : c.Address;

                // NEXT OF KIN
                TxtNokName.Text = string.IsNullOrWhiteSpace(c.NokName) ? "N/A" : c.NokName;
                TxtNokRelationship.Text = string.IsNullOrWhiteSpace(c.NokRelationship) ? "N/A" : c.NokRelationship;
                TxtNokPhone.Text = string.IsNullOrWhiteSpace(c.NokPhone) ? "N/A" : c.NokPhone;
                TxtNokAddress.Text = string.IsNullOrWhiteSpace(c.NokAddress) ? "N/A" : c.NokAddress;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Error loading client details:\n\n" + ex.Message,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                Dispatcher.BeginInvoke(new Action(Close));
                return;
            }

            // Reached only after the client was found and filled; these three loads run outside
            // the try block above.
            LoadFinancialSummary();
            LoadPlots();
            LoadPayments();
        }

        private void LoadFinancialSummary()
        {
            var summary = Database.GetClientFinancialSummary(_clientId);

            TxtTotalPlots.Text = summary.TotalPlots.ToString();
            // N2 gives two decimals with group separators in the current culture, e.g. 1500000
            // shows as ₦1,500,000.00 under en-US.
            TxtTotalValue.Text = $"₦{summary.TotalValue:N2}";
            TxtAmountPaid.Text = $"₦{summary.AmountPaid:N2}";
            TxtOutstanding.Text = $"₦{summary.Outstanding:N2}";
        }

        private void LoadPlots()
        {
            List<ClientPlotDto> list = Database.GetClientPlots(_clientId, null);
            // Assigning a new list replaces the grid contents, so a repeat call after editing
            // refreshes rather than appends.
            PlotsGrid.ItemsSource = list;
        }

        private void LoadPayments()
        {
            List<ClientPaymentDto> list = Database.GetClientPayments(_clientId);
            PaymentsGrid.ItemsSource = list;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            // Extra safety: staff can never edit
            if (_currentUser != null && _currentUser.IsStaff)
                return;

            // The current user is passed on so the edit window can run its own staff check; Owner
            // ties the dialog to this window.
            var editWindow = new EditClientDetailWindow(_clientId, _currentUser)
            {
                Owner = this
            };

            // ShowDialog returns a nullable bool; only an explicit true, set by a successful save
            // there, triggers a reload, while cancel or close leaves the shown data as is.
            if (editWindow.ShowDialog() == true)
            {
                LoadClientDetails();   // refresh after edit
            }
        }
    }
}
