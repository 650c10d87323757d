/*
 * Modal dialog that collects a new area's name, an optional description and an optional base price
 * per plot. The caller reads the three properties after ShowDialog returns true; Cancel and Close
 * return false.
 */
using System.Windows;

namespace IxlaVel.Desktop
{
    public partial class NewAreaWindow : Window
    {
        public string AreaName { get; private set; } = string.Empty;
        public string AreaDescription { get; private set; } = string.Empty;
        /// <summary>
        /// Null means no base price was entered.
        /// </summary>
        public decimal? BasePricePerPlot { get; private set; } = null;

        public NewAreaWindow()
        {
            InitializeComponent();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var name = TxtAreaName.Text?.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Please enter an area name.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            AreaName = name;
            AreaDescription = TxtAreaDescription.Text?.Trim() ?? string.Empty;

            var priceText = TxtBasePrice.Text?.Trim();
            if (!string.IsNullOrWhiteSpace(priceText))
            {
                // NumberStyles.Any with the current culture accepts group separators, a currency
                // symbol and decimals, so 1,500.50 parses to 1500.50 under en-US. On failure the
                // dialog stays open with DialogResult unset, although AreaName and AreaDescription
                // have already been updated.
                if (decimal.TryParse(priceText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var p))
                    BasePricePerPlot = p;
                else
                {
                    MessageBox.Show("Base price is not a valid number.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            else
            {
                BasePricePerPlot = null;
            }

            // This true value is what the caller's ShowDialog returns.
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
