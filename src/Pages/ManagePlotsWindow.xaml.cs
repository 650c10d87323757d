/*
 * Shows and edits the plots of one area in a draggable window. The plots are kept in an
 * ObservableCollection bound to the grid. Every change to the collection refreshes the plot-count
 * label and switches between the grid and an empty-state panel. Row buttons delete a plot only
 * when it is Available and the user confirms. The plot is removed from the database first and then
 * from the collection. Save writes every plot in the collection back through Database.UpdatePlot.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxlaVel.Desktop.Data;

namespace IxlaVel.Desktop.Pages
{
    public partial class ManagePlotsWindow : Window
    {
        private readonly int _areaId;
        private readonly ObservableCollection<PlotDto> _plots = new();

        public ManagePlotsWindow(int areaId, string areaName)
        {
            InitializeComponent();
            _areaId = areaId;
            TxtTitle.Text = "Manage Plots - " + areaName;

            PlotsGrid.ItemsSource = _plots;
            // Each Add, Remove or Clear raises this event, so the count and empty state follow
            // deletions without extra calls.
            _plots.CollectionChanged += (s, e) => UpdatePlotCount();
            LoadPlots();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button to be held down, so it is called only when it is
            // pressed.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void UpdatePlotCount()
        {
            var count = _plots.Count;
            // For example, 1 gives "1 plot", while 0 and 5 give "0 plots" and "5 plots".
            PlotCountText.Text = count == 1 ? "1 plot" : $"{count} plots";

            // Show/hide empty state
            if (count == 0)
            {
                EmptyStatePanel.Visibility = Visibility.Visible;
                PlotsGrid.Visibility = Visibility.Collapsed;
            }
            else
            {
                EmptyStatePanel.Visibility = Visibility.Collapsed;
                PlotsGrid.Visibility = Visibility.Visible;
            }
        }

        private void LoadPlots()
        {
            // Clearing first means a reload replaces the list instead of appending duplicates.
            _plots.Clear();
            var plots = Database.GetPlotsByArea(_areaId);
            foreach (var plot in plots)
            {
                _plots.Add(plot);
            }
            // The explicit call sets the label and panel after loading, whichever collection
            // events did or did not fire.
            UpdatePlotCount();
        }

        private PlotDto? GetPlotFromSender(object sender)
        {
            // Row buttons carry their row's PlotDto as DataContext. Any other sender gives null,
            // and the handler then does nothing.
            if (sender is System.Windows.Controls.Button btn && btn.DataContext is PlotDto p)
                return p;
            return null;
        }

        private void DeletePlot_Click(object sender, RoutedEventArgs e)
        {
            var plot = GetPlotFromSender(sender);
            if (plot == null) return;

            // Show warning for non-available plots
            if (plot.Status != Database.PlotStatus.Available)
            {
                MessageBox.Show(
                    $"Only available plots can be deleted.\n\nThis plot is currently {plot.Status}.",
                    "Cannot Delete",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var result = MessageBox.Show(
                $"Are you sure you want to delete plot '{plot.Code}'?\n\nThis action cannot be undone.",
                "Confirm Deletion",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                Database.DeletePlot(plot.Id);
                // Removing from the collection after the database call refreshes the count and may
                // show the empty state.
                _plots.Remove(plot);
                MessageBox.Show($"Plot '{plot.Code}' has been deleted successfully.", "Plot Deleted", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void SaveChanges_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var savedCount = 0;
                // Every plot in the collection is sent, whether or not it was changed.
                foreach (var plot in _plots)
                {
                    Database.UpdatePlot(plot);
                    savedCount++;
                }

                MessageBox.Show($"Successfully saved changes to {savedCount} plot(s).", "Changes Saved", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // An exception stops the loop partway through. Plots already written stay updated,
                // and the success count is never shown.
                MessageBox.Show($"Error saving changes:\n\n{ex.Message}", "Save Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
