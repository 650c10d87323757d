/*
 * A modal dialog sets a new password for one user. On a successful save, PasswordChanged and
 * DialogResult become true. On a failed save, an error is shown and the window stays open. Cancel
 * and Close both end with DialogResult false.
 */
using System.Windows;
using System.Windows.Controls;
using IxlaVel.Desktop.Data;

namespace IxlaVel.Desktop.Windows
{
    public partial class ResetPasswordWindow : Window
    {
        private readonly UserDto _user;

        public bool PasswordChanged { get; private set; }

        public ResetPasswordWindow(UserDto user)
        {
            _user = user;
            InitializeComponent();

            TxtHeader.Text = "Reset Password";
            // Reads _user right away, so the window needs a non-null user.
            TxtUserInfo.Text = $"User: {_user.FullName} ({_user.Username})";
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // The null guard gives the blank check below a string to test.
            string newPassword = PwdNewPassword.Password ?? "";

            // Empty or whitespace-only input is rejected, but a password with surrounding spaces
            // is passed on unchanged.
            if (string.IsNullOrWhiteSpace(newPassword))
            {
                MessageBox.Show(
                    "Please enter a new password.",
                    "Validation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            try
            {
                Database.UpdateUserPassword(_user.Id, newPassword);
                // Set only after the update call returns without throwing.
                PasswordChanged = true;

                MessageBox.Show(
                    "Password updated successfully.",
                    "Success",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                DialogResult = true;
                Close();
            }
            catch (System.Exception ex)
            {
                // The window stays open after a failure so the user can retry or cancel.
                MessageBox.Show(
                    "Failed to update password:\n\n" + ex.Message,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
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
