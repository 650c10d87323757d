/*
 * Lets the user create and edit discount codes, with a form beside a grid of saved discounts
 * fetched from Database.GetDiscounts. Double-clicking a grid row copies that discount into the
 * form and remembers it in _editingDiscount. Saving then builds a DiscountDto from the form and
 * updates that record, or inserts a new one when nothing is being edited. After every save the
 * grid is reloaded and the form reset, which also ends edit mode.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using IxlaVel.Desktop.Data;

namespace IxlaVel.Desktop.Pages
{
    public partial class DiscountsPage : Page
    {
        /// <summary>
        /// The discount loaded by a double-click; null means the next save inserts rather than
        /// updates.
        /// </summary>
        private DiscountDto? _editingDiscount;

        public DiscountsPage()
        {
            InitializeComponent();
            LoadDiscounts();
        }

        private void LoadDiscounts()
        {
            var discounts = Database.GetDiscounts();
            DiscountsGrid.ItemsSource = discounts;
        }

        private void CmbDiscountType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection can change while XAML sets the initial item, before the page is loaded and
            // before the label may be ready.
            if (!IsLoaded) return;
            
            var selectedItem = CmbDiscountType.SelectedItem as ComboBoxItem;
            if (selectedItem == null || LblValue == null) return;
            
            // Falls back to the item's Content text when it has no string Tag. Saving reads only
            // Tag.
            var tag = selectedItem.Tag as string ?? selectedItem.Content?.ToString();
            if (tag == "PERCENTAGE")
            {
                LblValue.Text = "Percentage (%)";
            }
            else
            {
                LblValue.Text = "Amount (₦)";
            }
        }

        private void BtnGenerateCode_Click(object sender, RoutedEventArgs e)
        {
            // The "N" format gives 32 hex digits with no hyphens; the first six, upper-cased, make
            // a code such as "LG-3F9A1C".
            var guid = Guid.NewGuid().ToString("N").Substring(0, 6).ToUpper();
            TxtDiscountCode.Text = $"LG-{guid}";
        }

        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            TxtDiscountName.Text = string.Empty;
            TxtDiscountCode.Text = string.Empty;
            TxtDiscountValue.Text = string.Empty;
            TxtMaxUses.Text = string.Empty;
            DpStartDate.SelectedDate = null;
            DpEndDate.SelectedDate = null;
            // The form resets to active, so a new discount is active unless the box is unchecked.
            ChkIsActive.IsChecked = true;
            DiscountsGrid.SelectedItem = null;
            // Ends edit mode, so the next save inserts.
            _editingDiscount = null;
        }

        private void BtnSaveDiscount_Click(object sender, RoutedEventArgs e)
        {
            var selectedItem = CmbDiscountType.SelectedItem as ComboBoxItem;
            // With no selected item or no Tag, the type is treated as PERCENTAGE.
            var discountType = selectedItem?.Tag?.ToString() ?? "PERCENTAGE";

            if (string.IsNullOrWhiteSpace(TxtDiscountName.Text) ||
                string.IsNullOrWhiteSpace(TxtDiscountCode.Text) ||
                string.IsNullOrWhiteSpace(TxtDiscountValue.Text))
            {
                MessageBox.Show("Name, code and value are required.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Parsed with the current culture's number format.
            if (!decimal.TryParse(TxtDiscountValue.Text, out decimal val))
            {
                MessageBox.Show("Invalid discount value.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int? maxUses = null;
            // Blank Max Uses leaves it null, while text that is not a whole number stops the save.
            if (!string.IsNullOrWhiteSpace(TxtMaxUses.Text))
            {
                if (int.TryParse(TxtMaxUses.Text, out int mu))
                {
                    maxUses = mu;
                }
                else
                {
                    MessageBox.Show("Invalid Max Uses value.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // Only the field matching the type gets the value. For example, PERCENTAGE with "10"
            // stores PercentageValue 10 and AmountValue null. Any other type string leaves both
            // null. The code is trimmed and upper-cased, and an indeterminate checkbox counts as
            // inactive.
            var discount = new DiscountDto
            {
                Name = TxtDiscountName.Text.Trim(),
                Code = TxtDiscountCode.Text.Trim().ToUpper(),
                Type = discountType,
                PercentageValue = discountType == "PERCENTAGE" ? val : null,
                AmountValue = discountType == "AMOUNT" ? val : null,
                StartDate = DpStartDate.SelectedDate,
                EndDate = DpEndDate.SelectedDate,
                MaxUses = maxUses,
                IsActive = ChkIsActive.IsChecked ?? false
            };

            var selectedDiscount = _editingDiscount;
            if (selectedDiscount != null)
            {
                // Copying the remembered Id is what makes the update target the edited record
                // rather than a new one.
                discount.Id = selectedDiscount.Id;
                Database.UpdateDiscount(discount);
            }
            else
            {
                Database.InsertDiscount(discount);
            }

            // The grid is reloaded before the clear, so it shows the saved state. The clear
            // ignores its arguments, so passing nulls is fine.
            LoadDiscounts();
            BtnClear_Click(null, null);
        }

        private void DiscountsGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The selection can be null, for example after a double-click on the header or on
            // empty space.
            var discount = DiscountsGrid.SelectedItem as DiscountDto;
            if (discount != null)
            {
                _editingDiscount = discount;
                TxtDiscountName.Text = discount.Name;
                TxtDiscountCode.Text = discount.Code;
                
                var type = discount.Type;
                // The combo item is matched by Tag. If none matches, the previous selection stays.
                // A change of selection also updates the value label through the SelectionChanged
                // handler.
                foreach (ComboBoxItem item in CmbDiscountType.Items)
                {
                    if (item.Tag?.ToString() == type)
                    {
                        CmbDiscountType.SelectedItem = item;
                        break;
                    }
                }

                // Any type other than PERCENTAGE shows AmountValue, and a null value leaves the
                // box empty.
                TxtDiscountValue.Text = type == "PERCENTAGE" 
                    ? discount.PercentageValue?.ToString() 
                    : discount.AmountValue?.ToString();

                DpStartDate.SelectedDate = discount.StartDate;
                DpEndDate.SelectedDate = discount.EndDate;
                TxtMaxUses.Text = discount.MaxUses?.ToString();
                ChkIsActive.IsChecked = discount.IsActive;
            }
        }
    }
}
