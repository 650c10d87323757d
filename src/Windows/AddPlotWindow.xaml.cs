/*
 * Adds one plot to the area given to the constructor. It checks the code and price, inserts the
 * plot as Available through Database.InsertPlot, and hands back a PlotDto built from the same
 * values and the returned Id.
 */
using System.Windows;
using IxlaVel.Desktop.Data;

namespace IxlaVel.Desktop.Windows
{
    public partial class AddPlotWindow : Window
    {
        private readonly int _areaId;

        public PlotDto? NewPlot { get; private set; }

        public AddPlotWindow(int areaId, string areaName)
        {
            InitializeComponent();
            _areaId = areaId;
            TxtTitle.Text = "New Plot - " + areaName;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var code = TxtPlotCode.Text?.Trim();
            if (string.IsNullOrWhiteSpace(code))
            {
                MessageBox.Show("Please enter a plot code.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var priceText = TxtPrice.Text?.Trim();
            // NumberStyles.Any with the current culture accepts group separators and the culture's
            // currency symbol, so "300,000" reads as 300000 under an English culture.
            if (!decimal.TryParse(priceText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var price))
            {
                MessageBox.Show("Price is not a valid number.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // NewPlot is filled only after the insert returns its Id, and DialogResult true then
            // tells the caller to read it.
            var id = Database.InsertPlot(_areaId, code, price, Database.PlotStatus.Available, "", "");
            NewPlot = new PlotDto
            {
                Id = id,
                AreaId = _areaId,
                Code = code,
                FullPrice = price,
                Status = Database.PlotStatus.Available
            };

            DialogResult = true;
            Close();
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
