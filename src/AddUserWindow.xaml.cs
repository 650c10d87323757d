/*
 * Collects a new user's details in a dialog, checks them, hashes the password with BCrypt and
 * inserts the row through Database.InsertUser. NewUser is set and DialogResult becomes true only
 * when the insert succeeds. Every other way out leaves NewUser null, so a caller can read it after
 * ShowDialog returns true.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using IxlaVel.Desktop.Data;

namespace IxlaVel.Desktop
{
    public partial class AddUserWindow : Window
    {
        public UserDto? NewUser { get; private set; }

        public AddUserWindow()
        {
            InitializeComponent();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Null text becomes an empty string so the blank check below catches it. The password
            // is not trimmed, so any spaces around it stay part of it.
            var fullName = TxtFullName.Text?.Trim() ?? "";
            var username = TxtUsername.Text?.Trim() ?? "";
            var email = TxtEmail.Text?.Trim() ?? "";
            var password = PwdPassword.Password ?? "";

            if (string.IsNullOrWhiteSpace(fullName) ||
                string.IsNullOrWhiteSpace(username) ||
                string.IsNullOrWhiteSpace(email) ||
                string.IsNullOrWhiteSpace(password))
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

            // With no item selected, the role falls back to Staff and web access to Yes.
            var role = (CmbRole.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Staff";
            var webText = (CmbWebAccess.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Yes";

            try
            {
                // Web access is true only for the text Yes, in any letter case.
                var user = new UserDto
                {
                    FullName = fullName,
                    Username = username,
                    Email = email,
                    Role = role,
                    AllowWebAccess = string.Equals(webText, "Yes", StringComparison.OrdinalIgnoreCase),
                    PasswordHash = BCrypt.Net.BCrypt.HashPassword(password)
                };

                Database.InsertUser(user);
                NewUser = user;

                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to create user.\n\n" + ex.Message,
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
            DialogResult = false;
            Close();
        }
    }
}
