/*
 * Shows a plot detail record through data binding in a window the user can drag around and close.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using IxlaVel.Desktop.Data;

namespace IxlaVel.Desktop
{
    public partial class PlotDetailWindow : Window
    {
        public PlotDetailWindow(PlotDetailDto detail)
        {
            InitializeComponent();
            DataContext = detail;
            this.MouseLeftButtonDown += (s, e) =>
            {
                // DragMove throws unless the left button is pressed, hence the check.
                if (e.ButtonState == MouseButtonState.Pressed) DragMove();
            };
        }
        private void Close_Click(object sender, RoutedEventArgs e) => this.Close();
    }
}
