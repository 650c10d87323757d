/*
 * Edits one client record in a modal dialog. Staff users are refused in the constructor; otherwise
 * LoadClient reads the client by id into _client and copies its fields into text boxes and a date
 * picker. On save, the full-name check must pass before every field is trimmed back into that same
 * _client object. Database.UpdateClient then writes it, and DialogResult true tells the caller to
 * reload. Each failure before the window is shown registers a Loaded handler that sets
 * DialogResult false and closes.
 */
using System;
using System.Windows;
using IxlaVel.Desktop.Data;

namespace IxlaVel.Desktop.Windows
{
    public partial class EditClientDetailWindow : Window
    {
        private readonly int _clientId;
        private readonly UserDto _currentUser;
        /// <summary>
        /// Holds the loaded record between LoadClient and BtnSave_Click; save changes this object
        /// in place, so properties with no control on the form, such as ClientId or CreatedAt, keep
        /// their loaded values.
        /// </summary>
        private ClientDto _client;

        // Staff may not use this window
        public EditClientDetailWindow(int clientId, UserDto currentUser)
        {
            InitializeComponent();
            _clientId = clientId;
            _currentUser = currentUser;

            // SECURITY: hard block Staff
            if (_currentUser != null && _currentUser.IsStaff)
            {
                // The message appears during construction, before the window is visible; the
                // return skips LoadClient, so no client data is read for a staff user.
                MessageBox.Show(
                    "You are not allowed to edit clients.",
                    "Access denied",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                Loaded += (_, _) => { DialogResult = false; Close(); }; // once shown as a dialog: setting it sooner throws
                return;
            }

            LoadClient();
        }

        // Optional overload if some code doesn't pass currentUser.
        public EditClientDetailWindow(int clientId)
            : this(clientId, new UserDto())
        {
        }

        private void LoadClient()
        {
            try
            {
                _client = Database.GetClientById(_clientId);
                if (_client == null)
                {
                    MessageBox.Show(
                        "Client not found.",
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    // Same deferred close as the staff case, so the caller's ShowDialog returns
                    // false.
                    Loaded += (_, _) => { DialogResult = false; Close(); };
                    return;
                }

                // PERSONAL
                TxtFullName.Text = _client.FullName;
                TxtGender.Text = _client.Gender;
                DpDOB.SelectedDate = _client.DateOfBirth;
                TxtMaritalStatus.Text = _client.MaritalStatus;
                TxtNationality.Text = _client.Nationality;
                TxtState.Text = _client.StateOfOrigin;
                TxtLGA.Text = _client.Lga;

                // CONTACT
                TxtPhone.Text = _client.Phone;
                TxtAltPhone.Text = _client.AltPhone;
                TxtEmail.Text = _client.Email;
                TxtAddress.Text = _client.Address;

                // NEXT OF KIN
                TxtNokName.Text = _client.NokName;
                TxtNokRelationship.Text = _client.NokRelationship;
                TxtNokPhone.Text = _client.NokPhone;
                TxtNokAddress.Text = _client.NokAddress;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Error loading client for editing:\n\n" + ex.Message,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                Loaded += (_, _) => { DialogResult = false; Close(); };
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Validation runs before any field is copied, so a rejected save leaves _client
            // unchanged and the dialog open.
            if (!ValidateInputs())
                return;

            try
            {
                // Each text value is trimmed of surrounding whitespace before it is stored, so
                // padding typed in the form is not saved.
                _client.FullName = TxtFullName.Text.Trim();
                _client.Gender = TxtGender.Text.Trim();
                // A cleared date picker writes null instead of keeping the old date.
                if (DpDOB.SelectedDate.HasValue)
                    _client.DateOfBirth = DpDOB.SelectedDate.Value;
                else
                    _client.DateOfBirth = null;

                _client.MaritalStatus = TxtMaritalStatus.Text.Trim();
                _client.Nationality = TxtNationality.Text.Trim();
                _client.StateOfOrigin = TxtState.Text.Trim();
                _client.Lga = TxtLGA.Text.Trim();

                _client.Phone = TxtPhone.Text.Trim();
                _client.AltPhone = TxtAltPhone.Text.Trim();
                _client.Email = TxtEmail.Text.Trim();
                _client.Address = TxtAddress.Text.Trim();

                _client.NokName = TxtNokName.Text.Trim();
                _client.NokRelationship = TxtNokRelationship.Text.Trim();
                _client.NokPhone = TxtNokPhone.Text.Trim();
                _client.NokAddress = TxtNokAddress.Text.Trim();

                // DialogResult is set only after this call returns, so an exception leaves the
                // dialog open with the message below and the caller does not reload.
                Database.UpdateClient(_client);

                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Error saving client details:\n\n" + ex.Message,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private bool ValidateInputs()
        {
            // Full name is the only required field; whitespace-only text counts as empty.
            if (string.IsNullOrWhiteSpace(TxtFullName.Text))
            {
                MessageBox.Show(
                    "Full Name is required.",
                    "Validation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            return true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // False tells the calling window not to reload.
            DialogResult = false;
            Close();
        }
    }
}
