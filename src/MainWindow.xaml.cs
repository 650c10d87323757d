/*
 * Acts as the signed-in shell: it keeps the user from login, shows or hides navigation buttons by
 * the IsDirector flag, and swaps the centre content for each button. Every navigation handler
 * follows the same order: mark its button active by restyling, set the page title and subtitle,
 * then put a freshly created page or built panel into ContentFrame. The dashboard is assembled in
 * code from four Database totals, with zeros when a query fails. Modal dialogs handle sync, adding
 * clients and recording payments, and only a successful client add reloads the dashboard. Logout
 * hands control back to a new LoginWindow, while close shuts the whole application down.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxlaVel.Desktop.Pages;
using IxlaVel.Desktop.Data;

namespace IxlaVel.Desktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the navigation button currently shown with the active style, so the next selection
        /// can restore it; it is null only until the constructor's first SetActiveButton call.
        /// </summary>
        private Button? _activeButton;

        // Segoe MDL2 Assets Icons
        private const string IconMoney = "\xEAFD";
        private const string IconPlots = "\xE81D";
        private const string IconClients = "\xE716";
        private const string IconOutstanding = "\xE9F9";
        private const string IconPlaceholder = "\xE7BA";
        /// <summary>
        /// Set once from the login result and passed on to the pages that take a user.
        /// </summary>
        private readonly UserDto _currentUser;
        

        /// <summary>
        /// InitializeComponent must run first because every later line touches named XAML controls;
        /// button visibility is applied before the dashboard is selected and loaded.
        /// </summary>
        public MainWindow(UserDto currentUser){
            InitializeComponent();

            _currentUser = currentUser;
            UserNameTextBlock.Text = _currentUser.FullName;
            UserRoleTextBlock.Text = _currentUser.Role;

            ApplySecurity();

            SetActiveButton(BtnDashboard);
            LoadDashboard();
        }
        private void ApplySecurity()
        {
            // Only a non-null user with IsDirector true sees Discounts, Users and Settings; every
            // other case gets the staff layout with those three collapsed and the first five
            // visible.
            if (_currentUser != null && _currentUser.IsDirector)
            {
                // Director can access everything
                BtnDashboard.Visibility = Visibility.Visible;
                BtnAreas.Visibility = Visibility.Visible;
                BtnClients.Visibility = Visibility.Visible;
                BtnSales.Visibility = Visibility.Visible;
                BtnPayments.Visibility = Visibility.Visible;
                BtnDiscounts.Visibility = Visibility.Visible;
                BtnUsers.Visibility = Visibility.Visible;
                BtnSettings.Visibility = Visibility.Visible;
            }
            else
            {
                // Non-Director (Staff) - Hide restricted areas
                BtnDashboard.Visibility = Visibility.Visible;
                BtnAreas.Visibility = Visibility.Visible;
                BtnClients.Visibility = Visibility.Visible;
                BtnSales.Visibility = Visibility.Visible;
                BtnPayments.Visibility = Visibility.Visible;
                BtnDiscounts.Visibility = Visibility.Collapsed; // Hidden from Staff
                BtnUsers.Visibility = Visibility.Collapsed;
                BtnSettings.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The previous button is reset to the MenuButton style before the new one gets
        /// ActiveMenuButton, so exactly one button looks active; FindResource throws if either
        /// style key is missing.
        /// </summary>
        private void SetActiveButton(Button button)
        {
            if (_activeButton != null)
            {
                _activeButton.Style = (Style)FindResource("MenuButton");
            }

            _activeButton = button;
            _activeButton.Style = (Style)FindResource("ActiveMenuButton");
        }

        private void BtnDashboard_Click(object sender, RoutedEventArgs e)
        {
            SetActiveButton(BtnDashboard);
            PageTitle.Text = "Dashboard";
            PageSubtitle.Text = "Overview of your business performance";
            LoadDashboard();
        }

        /// <summary>
        /// Each visit creates a new page instance, so nothing typed or filtered on a page survives
        /// leaving it and coming back.
        /// </summary>
        private void BtnAreas_Click(object sender, RoutedEventArgs e)
        {
            SetActiveButton(BtnAreas);
            PageTitle.Text = "Areas & Plots";
            PageSubtitle.Text = "Manage land layouts and plot assignments";
            // Areas and Clients receive the current user, while the sales, payments, discounts and
            // users pages are built without one.
            ContentFrame.Content = new AreasAndPlotsPage(_currentUser);
        }

        private void BtnClients_Click(object sender, RoutedEventArgs e)
        {
            SetActiveButton(BtnClients);
            PageTitle.Text = "Clients";
            PageSubtitle.Text = "Manage buyer profiles and information";
            ContentFrame.Content = new ClientsPage(_currentUser);
        }

        private void BtnSales_Click(object sender, RoutedEventArgs e)
        {
            SetActiveButton(BtnSales);
            PageTitle.Text = "Sales & Assignments";
            PageSubtitle.Text = "Track plot sales and buyer assignments";
            ContentFrame.Content = new SalesAndAssignmentsPage();
        }

        private void BtnPayments_Click(object sender, RoutedEventArgs e)
        {
            SetActiveButton(BtnPayments);
            PageTitle.Text = "Payments";
            PageSubtitle.Text = "Track all payments and filter by date";
            ContentFrame.Content = new PaymentsPage();
        }

        private void BtnDiscounts_Click(object sender, RoutedEventArgs e)
        {
            SetActiveButton(BtnDiscounts);
            PageTitle.Text = "Discounts";
            PageSubtitle.Text = "Manage discount codes and promotions";
            ContentFrame.Content = new DiscountsPage();
        }

        private void BtnUsers_Click(object sender, RoutedEventArgs e)
        {
            SetActiveButton(BtnUsers);
            PageTitle.Text = "User Management";
            PageSubtitle.Text = "Manage system users and permissions";
            ContentFrame.Content = new UsersPage();
        }

        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            SetActiveButton(BtnSettings);
            PageTitle.Text = "Settings";
            PageSubtitle.Text = "Configure system settings and preferences";
            // Settings has no page yet and shows the generic placeholder panel instead.
            LoadPlaceholder("System Settings");
        }

        /// <summary>
        /// Rebuilds the whole dashboard on every call and replaces ContentFrame's content,
        /// whichever page was showing.
        /// </summary>
        private void LoadDashboard()
        {
            // Load real data from database
            decimal totalRevenue = 0;
            int activePlots = 0;
            int totalClients = 0;
            decimal outstanding = 0;

            // The four queries run in order inside one try, so a failure keeps the values already
            // fetched and leaves the rest at zero; if GetClientsCount throws, revenue and active
            // plots show real numbers while clients and outstanding show 0.
            try
            {
                totalRevenue = Database.GetTotalRevenue();
                activePlots = Database.GetActivePlotsCount();
                totalClients = Database.GetClientsCount();
                outstanding = Database.GetOutstandingBalance();
            }
            catch
            {
                // If database query fails, show zeros
            }

            Grid dashboardGrid = new Grid();
            
            // Row 0 sizes to the stat cards, and the star row gives all remaining height to the
            // activity card.
            dashboardGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            dashboardGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            

            // Stats Grid
            Grid statsGrid = new Grid
            {
                Margin = new Thickness(0, 0, 0, 20)
            };
            // Four equal star columns hold one card each; the column index passed to
            // CreateDashboardCard places each card.
            statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // N2 formats with two decimals and the current culture's grouping, so 1234567.5 shows
            // as ₦1,234,567.50 under a comma-grouping culture.
            statsGrid.Children.Add(CreateDashboardCard(IconMoney, "Total Revenue", $"₦{totalRevenue:N2}", "#4caf50", 0));
            statsGrid.Children.Add(CreateDashboardCard(IconPlots, "Active Plots", activePlots.ToString(), "#2196f3", 1));
            statsGrid.Children.Add(CreateDashboardCard(IconClients, "Total Clients", totalClients.ToString(), "#ff9800", 2));
            statsGrid.Children.Add(CreateDashboardCard(IconOutstanding, "Outstanding", $"₦{outstanding:N2}", "#f44336", 3));

            Grid.SetRow(statsGrid, 0);
            dashboardGrid.Children.Add(statsGrid);

            // Recent Activity
            Border recentActivityCard = new Border
            {
                Style = (Style)FindResource("DashboardCard"),
                Margin = new Thickness(10, 0, 10, 10)
            };

            StackPanel activityPanel = new StackPanel();
            TextBlock activityTitle = new TextBlock
            {
                Text = "Recent Activity",
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1a1a1a")),
                Margin = new Thickness(0, 0, 0, 15)
            };
            activityPanel.Children.Add(activityTitle);

            // The activity card always shows this fixed message; nothing here is read from the
            // database.
            TextBlock activityMessage = new TextBlock
            {
                Text = "No recent activity to display.\n\nStart by registering areas and plots, adding clients, or recording payments.",
                FontSize = 14,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#666666")),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 22
            };
            activityPanel.Children.Add(activityMessage);

            recentActivityCard.Child = activityPanel;
            Grid.SetRow(recentActivityCard, 1);
            dashboardGrid.Children.Add(recentActivityCard);

            ContentFrame.Content = dashboardGrid;
        }

        /// <summary>
        /// Builds one stat card with a shadow, a glyph, a grey title and a bold value, and sets its
        /// Grid column before returning it. Color must be a string ColorConverter can parse, such
        /// as "#4caf50", or the conversion throws. The card appears only once the caller adds it to
        /// a grid with enough columns.
        /// </summary>
        private Border CreateDashboardCard(string iconGlyph, string title, string value, string color, int column)
        {
            Border card = new Border
            {
                Background = new SolidColorBrush(Colors.White),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(20),
                Margin = new Thickness(10),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 10,
                    ShadowDepth = 2,
                    Opacity = 0.1,
                    Color = Colors.Black
                }
            };

            StackPanel panel = new StackPanel();

            // Segoe MDL2 Assets Icon
            TextBlock icon = new TextBlock
            {
                Text = iconGlyph,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 32,
                Margin = new Thickness(0, 0, 0, 10),
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#666666"))
            };
            panel.Children.Add(icon);

            TextBlock titleText = new TextBlock
            {
                Text = title,
                FontSize = 13,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#666666")),
                Margin = new Thickness(0, 0, 0, 5)
            };
            panel.Children.Add(titleText);

            TextBlock valueText = new TextBlock
            {
                Text = value,
                FontSize = 24,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color))
            };
            panel.Children.Add(valueText);

            card.Child = panel;
            Grid.SetColumn(card, column);

            return card;
        }

        /// <summary>
        /// Shows a centred placeholder with an icon, pageName followed by " - Coming Soon", and a
        /// fixed message, replacing whatever ContentFrame held.
        /// </summary>
        private void LoadPlaceholder(string pageName)
        {
            StackPanel panel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            // Segoe MDL2 Assets Icon
            TextBlock icon = new TextBlock
            {
                Text = IconPlaceholder,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 64,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 20),
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#d4a373"))
            };
            panel.Children.Add(icon);

            TextBlock title = new TextBlock
            {
                Text = pageName + " - Coming Soon",
                FontSize = 24,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1a1a1a")),
                Margin = new Thickness(0, 0, 0, 10)
            };
            panel.Children.Add(title);

            TextBlock message = new TextBlock
            {
                Text = "This feature is under development and will be available soon.",
                FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#666666"))
            };
            panel.Children.Add(message);

            ContentFrame.Content = panel;
        }

        /// <summary>
        /// Unlike the login window, this ignores whether the sync succeeded and does not reload the
        /// dashboard afterwards.
        /// </summary>
        private void BtnSync_Click(object sender, RoutedEventArgs e)
{
    var syncWindow = new Windows.SyncWindow();
    syncWindow.Owner = this;
    syncWindow.ShowDialog();
}

private void BtnMinimize_Click(object sender, RoutedEventArgs e)
{
    WindowState = WindowState.Minimized;
}

/// <summary>
/// Toggles between maximized and normal; a minimized window also becomes maximized because it is
/// not Maximized.
/// </summary>
private void BtnMaximize_Click(object sender, RoutedEventArgs e)
{
    WindowState = WindowState == WindowState.Maximized 
        ? WindowState.Normal 
        : WindowState.Maximized;
}

/// <summary>
/// ShowDialog returns a nullable bool; only true reloads the dashboard, while false or null leave
/// the current content untouched.
/// </summary>
private void BtnAddClientFromDashboard_Click(object sender, RoutedEventArgs e)
{
    var addWindow = new Windows.AddClientWindow();
    addWindow.Owner = this;
    
    var result = addWindow.ShowDialog();
    
    if (result == true)
    {
        // Client added successfully, refresh dashboard
        LoadDashboard();
    }
}

/// <summary>
/// The payment dialog's result is ignored, so dashboard totals stay as they were until the
/// dashboard is loaded again.
/// </summary>
private void BtnRecordPaymentFromDashboard_Click(object sender, RoutedEventArgs e)
{
    var paymentWindow = new Windows.RecordPaymentDashboardWindow();
    paymentWindow.Owner = this;
    paymentWindow.ShowDialog();
}

/// <summary>
/// Shutdown ends the whole application rather than just this window, and only after a Yes answer.
/// </summary>
private void BtnClose_Click(object sender, RoutedEventArgs e)
{
    var result = MessageBox.Show(
        "Are you sure you want to exit?",
        "Confirm Exit",
        MessageBoxButton.YesNo,
        MessageBoxImage.Question
    );

    if (result == MessageBoxResult.Yes)
    {
        Application.Current.Shutdown();
    }
}

/// <summary>
/// A new LoginWindow is shown before this one closes, and the current user goes with this window,
/// so the next sign-in starts fresh.
/// </summary>
private void BtnLogout_Click(object sender, RoutedEventArgs e)
{
    var result = MessageBox.Show(
        "Are you sure you want to logout?",
        "Confirm Logout",
        MessageBoxButton.YesNo,
        MessageBoxImage.Question
    );

    if (result == MessageBoxResult.Yes)
    {
        var loginWindow = new LoginWindow();
        loginWindow.Show();
        Close();
    }
}
    }
}
