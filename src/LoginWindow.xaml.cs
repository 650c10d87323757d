/*
 * Signs a user in and offers a sync step beforehand. The entered username and password are checked
 * for blanks, then passed to Database.GetUserForLogin; a non-null user opens MainWindow with that
 * user and this window closes. The password lives in either a masked box or a plain text box, and
 * the eye toggle copies the value across whenever it switches, so the visible control holds the
 * current text. Sync opens a modal SyncWindow and confirms only when it reports Synced.
 */
using System.Windows;
using IxlaVel.Desktop.Data;

namespace IxlaVel.Desktop
{
    public partial class LoginWindow : Window
    {
        public LoginWindow()
        {
            InitializeComponent();
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            string username = UsernameTextBox.Text?.Trim() ?? "";
            // The password is read from whichever control is visible, because the other one was
            // last filled at the previous toggle and may be stale.
            string password = PasswordBox.Visibility == Visibility.Visible 
                ? PasswordBox.Password ?? "" 
                : PasswordTextBox.Text ?? "";

            // The username is trimmed but the password is not, so a password with surrounding
            // spaces is sent as typed; an all-whitespace password is still rejected here.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                MessageBox.Show(
                    "Please enter both username/email and password.",
                    "Validation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
                return;
            }

            var user = Database.GetUserForLogin(username, password);

    // A null user means no match in the local data, so the message points new users to the sync
    // button.
    if (user == null)
{
    MessageBox.Show(
        "Invalid credentials. Please try again.\n\nIf you're a new user, please sync the desktop first using the 'Sync Data' button below.",
        "Login Failed",
        MessageBoxButton.OK,
        MessageBoxImage.Error
    );
    return;
}

            MainWindow mainWindow = new MainWindow(user);
            mainWindow.Show();
            Close();
        }

        private void SyncButton_Click(object sender, RoutedEventArgs e)
{
    var syncWindow = new Windows.SyncWindow();
    syncWindow.Owner = this;
    syncWindow.ShowDialog();
    
    // ShowDialog blocks until the sync window closes, so Synced is read only after it finishes; a
    // cancelled or failed sync shows nothing.
    if (!syncWindow.Synced) return;
    MessageBox.Show(
        "Sync completed! You can now log in with your credentials.",
        "Sync Complete",
        MessageBoxButton.OK,
        MessageBoxImage.Information
    );
}

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove must run while the left button is down, which this handler guarantees, and
            // lets the borderless window be dragged from any empty area.
            DragMove();
        }

        private void TogglePasswordButton_Click(object sender, RoutedEventArgs e)
        {
            // Each branch copies the current text into the control about to be shown before
            // swapping visibility, so no typed characters are lost either way.
            if (PasswordBox.Visibility == Visibility.Visible)
            {
                // Show password
                PasswordTextBox.Text = PasswordBox.Password;
                PasswordBox.Visibility = Visibility.Collapsed;
                PasswordTextBox.Visibility = Visibility.Visible;
                EyeIcon.Text = "🙈";
            }
            else
            {
                // Hide password
                PasswordBox.Password = PasswordTextBox.Text;
                PasswordTextBox.Visibility = Visibility.Collapsed;
                PasswordBox.Visibility = Visibility.Visible;
                EyeIcon.Text = "👁";
            }
        }
    }
}
