/*
 * Edits one user account in a dialog. The constructor stores the given user and fills the text
 * boxes and two combo boxes, matching combo items by their text without regard to case. Save
 * requires the three text fields to be non-blank and the email to have a basic shape. It then
 * writes a new UserDto with the form values and the existing password hash through
 * Database.UpdateUser, exposes an equal copy as UpdatedUser, and returns true. Cancel and close
 * both return false.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using IxlaVel.Desktop.Data;

namespace IxlaVel.Desktop.Windows
{
    public partial class EditUserWindow : Window
    {
        private readonly UserDto _user;

        /// <summary>
        /// Stays null unless the database update succeeds; callers read it after ShowDialog returns
        /// true.
        /// </summary>
        public UserDto? UpdatedUser { get; private set; }

        public EditUserWindow(UserDto user)
        {
            // _user must be set before LoadUserIntoForm, which reads it after InitializeComponent
            // creates the controls.
            _user = user;
            InitializeComponent();
            LoadUserIntoForm();
        }

        private void LoadUserIntoForm()
        {
            // basic fields
            TxtFullName.Text = _user.FullName;
            TxtUsername.Text = _user.Username;
            TxtEmail.Text = _user.Email;

            // role combo: "Admin" / "Staff"
            var role = _user.Role ?? "Staff";
            // Index 0 is the fallback when no item text matches, so an unknown role keeps the
            // first item selected; a null role is matched as Staff.
            CmbRole.SelectedIndex = 0; // default

            foreach (ComboBoxItem item in CmbRole.Items)
            {
                var content = item.Content?.ToString();
                if (string.Equals(content, role, StringComparison.OrdinalIgnoreCase))
                {
                    CmbRole.SelectedItem = item;
                    break;
                }
            }

            // web access yes/no
            var allow = _user.AllowWebAccess ? "Yes" : "No";
            CmbWebAccess.SelectedIndex = 0; // default

            foreach (ComboBoxItem item in CmbWebAccess.Items)
            {
                var content = item.Content?.ToString();
                if (string.Equals(content, allow, StringComparison.OrdinalIgnoreCase))
                {
                    CmbWebAccess.SelectedItem = item;
                    break;
                }
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Null-safe trimming lets the blank check below treat null, empty and whitespace-only
            // text alike.
            var fullName = TxtFullName.Text?.Trim() ?? "";
            var username = TxtUsername.Text?.Trim() ?? "";
            var email = TxtEmail.Text?.Trim() ?? "";

            if (string.IsNullOrWhiteSpace(fullName) ||
                string.IsNullOrWhiteSpace(username) ||
                string.IsNullOrWhiteSpace(email))
            {
                MessageBox.Show("Please fill all required fields.", "Validation",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!Regex.IsMatch(email, @"^\S+@\S+\.\S+$"))
            {
                MessageBox.Show("Please enter a valid email address.", "Validation",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var roleItem = CmbRole.SelectedItem as ComboBoxItem;
            // With no selection the role falls back to Staff and web access to Yes; web access is
            // true only for text equal to Yes, ignoring case.
            var role = roleItem?.Content?.ToString() ?? "Staff";

            var webItem = CmbWebAccess.SelectedItem as ComboBoxItem;
            var webText = webItem?.Content?.ToString() ?? "Yes";
            bool allowWeb = string.Equals(webText, "Yes", StringComparison.OrdinalIgnoreCase);

            try
            {
                // Build a DTO for Database.UpdateUser
                var toSave = new UserDto
                {
                    Id = _user.Id,
                    FullName = fullName,
                    Username = username,
                    Email = email,
                    Role = role,
                    AllowWebAccess = allowWeb,

                    // keep existing password
                    PasswordHash = _user.PasswordHash
                };

                // Save to database using THIS DTO
                Database.UpdateUser(toSave);

                // ALSO set the updated user for the parent window
                UpdatedUser = new UserDto
                {
                    Id = _user.Id,
                    FullName = fullName,
                    Username = username,
                    Email = email,
                    Role = role,
                    AllowWebAccess = allowWeb,
                    PasswordHash = _user.PasswordHash
                };

                // Reached only after UpdateUser returns, so a failed update leaves the dialog open
                // with the error message and UpdatedUser unset.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to update user.\n\n" + ex.Message,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Same result as Cancel_Click, so the caller cannot tell the two apart.
            DialogResult = false;
            Close();
        }
    }
}
