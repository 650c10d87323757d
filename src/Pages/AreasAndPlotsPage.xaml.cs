/*
 * Shows the stored areas in a grid and opens dialogs to add an area or view, add or manage an
 * area's plots. The constructor binds the grid to an observable collection, applies the staff
 * restrictions and then fills the collection from the database. New areas are inserted into the
 * same collection, so the grid updates without a reload. Each row's buttons find their area
 * through the button's DataContext. The new-area, add-plot and manage-plots actions do nothing
 * when the current user is staff, while viewing plots is open to every user.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using IxlaVel.Desktop.Data;          // Database + AreaDto
using IxlaVel.Desktop.Windows;       // NewAreaWindow, plot windows

namespace IxlaVel.Desktop.Pages
{
    public partial class AreasAndPlotsPage : UserControl
    {
        /// <summary>
        /// An ObservableCollection notifies the grid on Clear, Add and Insert, so rows appear
        /// without rebinding ItemsSource.
        /// </summary>
        private readonly ObservableCollection<AreaRow> _areas = new();
        private readonly UserDto _currentUser;

        // Main constructor with RBAC
        public AreasAndPlotsPage(UserDto currentUser)
        {
            InitializeComponent();

            _currentUser = currentUser;
            // The collection is bound while still empty; rows added afterwards by the load or by a
            // new area show up through change notifications.
            AreasGrid.ItemsSource = _areas;

            ApplySecurity();
            LoadAreasFromDatabase();
        }

        /// <summary>
        /// Delegates with a fresh UserDto, so whether the restrictions apply depends on that
        /// object's default IsStaff value.
        /// </summary>
        public AreasAndPlotsPage()
            : this(new UserDto())
        {
        }

        private void ApplySecurity()
        {
            // A null user skips this check and every other staff check on the page, leaving all
            // actions available.
            if (_currentUser != null && _currentUser.IsStaff)
            {
                BtnNewArea.Visibility = Visibility.Collapsed;  // staff cannot create new areas
            }
        }

        private void LoadAreasFromDatabase()
        {
            // Clearing first means a repeated load replaces the rows instead of duplicating them.
            _areas.Clear();

            List<AreaDto> areas = Database.GetAreas();

            foreach (var a in areas)
            {
                _areas.Add(new AreaRow
                {
                    Id = a.Id,
                    Name = a.Name,
                    Description = a.Description,
                    BasePricePerPlot = a.BasePricePerPlot
                });
            }
        }

        private void BtnNewArea_Click(object sender, RoutedEventArgs e)
        {
            // The handler repeats the visibility rule, so staff are refused even if this handler
            // is reached while the button is hidden.
            if (_currentUser != null && _currentUser.IsStaff)
                return;

            var dlg = new NewAreaWindow
            {
                Owner = Application.Current.MainWindow
            };

            // ShowDialog returns a nullable bool, and only true continues; a cancelled or closed
            // dialog inserts nothing.
            if (dlg.ShowDialog() == true)
            {
                int newId = Database.InsertArea(
                    dlg.AreaName,
                    dlg.AreaDescription,
                    dlg.BasePricePerPlot);

                var row = new AreaRow
                {
                    Id = newId,
                    Name = dlg.AreaName,
                    Description = dlg.AreaDescription,
                    BasePricePerPlot = dlg.BasePricePerPlot
                };
                // Index 0 puts the new area at the top of the grid, ahead of the order from
                // GetAreas, until the page is loaded again.
                _areas.Insert(0, row);
            }
        }

        /// <summary>
        /// Buttons inside a grid row inherit that row's AreaRow as DataContext; any other sender
        /// gives null, and callers then return without acting.
        /// </summary>
        private AreaRow GetRowFromSender(object sender)
        {
            if (sender is Button btn && btn.DataContext is AreaRow row)
                return row;
            return null;
        }

        private void ViewPlots_Click(object sender, RoutedEventArgs e)
        {
            var row = GetRowFromSender(sender);
            if (row == null) return;

            var win = new AreaPlotsWindow(row.Id, row.Name)
            {
                Owner = Application.Current.MainWindow
            };
            win.ShowDialog();
        }

        private void AddPlot_Click(object sender, RoutedEventArgs e)
        {
            if (_currentUser != null && _currentUser.IsStaff)
                return;

            var row = GetRowFromSender(sender);
            if (row == null) return;

            var win = new AddPlotWindow(row.Id, row.Name)
            {
                Owner = Application.Current.MainWindow
            };

            // The message appears only when the dialog reports success and produced a plot; the
            // grid stays unchanged because AreaRow holds no plot data.
            if (win.ShowDialog() == true && win.NewPlot != null)
            {
                MessageBox.Show(
                    $"Plot {win.NewPlot.Code} created for area {row.Name}.",
                    "Plot Added",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        private void ManagePlots_Click(object sender, RoutedEventArgs e)
        {
            if (_currentUser != null && _currentUser.IsStaff)
                return;

            var row = GetRowFromSender(sender);
            if (row == null) return;

            var win = new ManagePlotsWindow(row.Id, row.Name)
            {
                Owner = Application.Current.MainWindow
            };
            win.ShowDialog();
        }

        /// <summary>
        /// Grid row model; BasePricePerPlot is nullable because an area may have no base price.
        /// </summary>
        public class AreaRow
        {
            public int Id { get; set; }
            public string Name { get; set; } = "";
            public string Description { get; set; } = "";
            public decimal? BasePricePerPlot { get; set; }
        }
    }
}
