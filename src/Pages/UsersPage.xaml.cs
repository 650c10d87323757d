/*
 * Lists application users in a grid and lets the operator add, edit, reset the password of, or
 * deactivate a user. The grid is bound once to the _users collection, which LoadUsers fills from
 * the database as flattened UserRow items whose Status text comes from the web-access flag. Row
 * buttons find their UserRow through their DataContext; edit and reset then re-read the matching
 * user record by Id before opening a dialog. Add, edit and deactivate update the grid in place
 * instead of reloading the list.
 */
namespace IxlaVel.Desktop.Pages
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Windows;
    using System.Windows.Controls;
    using IxlaVel.Desktop.Data;

    public partial class UsersPage : UserControl
    {
        /// <summary>
        /// Bound once as ItemsSource, so it is cleared and refilled rather than replaced, keeping
        /// the grid attached to the same collection.
        /// </summary>
        private readonly ObservableCollection<UserRow> _users = new ObservableCollection<UserRow>();

        public UsersPage()
        {
            InitializeComponent();
            UsersGrid.ItemsSource = _users;
            LoadUsers();
        }

        private void LoadUsers()
        {
            _users.Clear();
            List<UserDto> dbUsers = Database.GetUsers();

            foreach (var u in dbUsers)
            {
                // Status is derived text: a true AllowWebAccess shows Web Enabled, and a false one
                // shows Local Only.
                _users.Add(new UserRow
                {
                    Id = u.Id,
                    FullName = u.FullName,
                    Username = u.Username,
                    Email = u.Email,
                    Role = u.Role,
                    Status = u.AllowWebAccess ? "Web Enabled" : "Local Only"
                });
            }
        }

        private UserRow? GetRowFromSender(object sender)
        {
            // Buttons inside a grid row inherit the row's item as DataContext; any other sender
            // yields null, and the handlers then do nothing.
            if (sender is Button btn && btn.DataContext is UserRow row)
                return row;
            return null;
        }

        // ----- New user -----
        private void BtnNewUser_Click(object sender, RoutedEventArgs e)
        {
            var win = new AddUserWindow
            {
                Owner = Application.Current.MainWindow
            };

            // Only a confirmed dialog that produced a user adds a row, and the row goes to the top
            // of the list.
            if (win.ShowDialog() == true && win.NewUser != null)
            {
                var u = win.NewUser;
                _users.Insert(0, new UserRow
                {
                    Id = u.Id,
                    FullName = u.FullName,
                    Username = u.Username,
                    Email = u.Email,
                    Role = u.Role,
                    Status = u.AllowWebAccess ? "Web Enabled" : "Local Only"
                });
            }
        }

        // ----- Edit user -----
        private void EditUser_Click(object sender, RoutedEventArgs e)
        {
            var row = GetRowFromSender(sender);
            if (row == null) return;

            // Find matching UserDto from DB
            var all = Database.GetUsers();
            // UserRow does not hold the full record the dialog takes, so all users are fetched and
            // matched by Id; a user missing from that result shows an error instead.
            var dto = all.Find(u => u.Id == row.Id);
            if (dto == null)
            {
                MessageBox.Show("User not found in database.", "Error", MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            var win = new IxlaVel.Desktop.Windows.EditUserWindow(dto)
            {
                Owner = Application.Current.MainWindow
            };

            if (win.ShowDialog() == true && win.UpdatedUser != null)
            {
                var updated = win.UpdatedUser;
                row.FullName = updated.FullName;
                row.Username = updated.Username;
                row.Email = updated.Email;
                row.Role = updated.Role;
                row.Status = updated.AllowWebAccess ? "Web Enabled" : "Local Only";

                // UserRow raises no change notifications, so the grid must be refreshed to show
                // the edited values.
                UsersGrid.Items.Refresh();
            }
        }

        // ----- Reset password -----
        private void ResetPassword_Click(object sender, RoutedEventArgs e)
        {
            var row = GetRowFromSender(sender);
            if (row == null) return;

            var all = Database.GetUsers();
            var dto = all.Find(u => u.Id == row.Id);
            if (dto == null)
            {
                MessageBox.Show("User not found in database.", "Error", MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            var win = new IxlaVel.Desktop.Windows.ResetPasswordWindow(dto)
            {
                Owner = Application.Current.MainWindow
            };
            // The row holds no password data, so nothing is updated after the dialog closes.
            win.ShowDialog();
        }

        // ----- Deactivate (local only) -----
        private void DeactivateUser_Click(object sender, RoutedEventArgs e)
        {
            var row = GetRowFromSender(sender);
            if (row == null) return;

            var result = MessageBox.Show(
                "Deactivate user " + row.Username + "?",
                "Confirm",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Any answer but Yes cancels without touching the database.
            if (result != MessageBoxResult.Yes)
                return;

            // Deactivating turns AllowWebAccess off
            Database.SetUserAllowWebAccess(row.Id, false);

            // Inactive is set only on this in-memory row; LoadUsers maps the same false flag to
            // Local Only when the list is loaded fresh.
            row.Status = "Inactive";
            UsersGrid.Items.Refresh();
        }

        // ----- Internal row model -----
        public class UserRow
        {
            /// <summary>
            /// Plain properties with empty-string defaults and no change notification, so edits to
            /// a row show in the grid only after Items.Refresh.
            /// </summary>
            public int Id { get; set; }
            public string FullName { get; set; } = "";
            public string Username { get; set; } = "";
            public string Email { get; set; } = "";
            public string Role { get; set; } = "";
            public string Status { get; set; } = "";
        }
    }
}
