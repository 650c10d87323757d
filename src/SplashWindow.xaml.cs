/*
 * Plays a staggered entrance animation on load, then drives a timer-based progress bar whose
 * status text changes in steps until it is full. After that, the loading parts fade out and the
 * login button fades in. Window_Loaded starts the entrance animations and the timer together, and
 * each tick advances the shared _progress field and restarts the width animation. Clicking the
 * login button opens the login window and closes this one.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace IxlaVel.Desktop
{
    public partial class SplashWindow : Window
    {
        // Timer for progress bar animation
        private DispatcherTimer _progressTimer;
        /// <summary>
        /// Percent complete, raised by 1.5 each tick, so it first reaches 100 on the 67th tick
        /// (100.5), about two seconds after load.
        /// </summary>
        private double _progress = 0;

        public SplashWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Start splash animations
            AnimateFadeSlideIn(LogoBorder, 0.2, 1);
            // Delays grow from 0.2 to 1.5 seconds, so each element starts before the previous
            // one's one-second fade ends.
            AnimateFadeSlideIn(TitleText, 0.5, 1);
            AnimateFadeSlideIn(SubTitleText, 0.8, 1);
            AnimateFadeSlideIn(LoadingContainer, 1.1, 1);
            AnimateFadeSlideIn(StatusText, 1.3, 1);
            AnimateFadeIn(FooterText, 1.5, 1);

            // Start progress bar animation
            StartProgressAnimation();
        }

        #region Animations

        /// <summary>
        /// Fades the element in while sliding it up 30 pixels into place. A top margin of 30 with a
        /// bottom margin of -30 shifts it without changing its total vertical space, and the
        /// animation holds at zero margin afterwards, overriding any other margin.
        /// </summary>
        private void AnimateFadeSlideIn(UIElement element, double delay, double duration)
        {
            var opacityAnim = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromSeconds(duration),
                BeginTime = TimeSpan.FromSeconds(delay),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            var marginAnim = new ThicknessAnimation
            {
                From = new Thickness(0, 30, 0, -30),
                To = new Thickness(0),
                Duration = TimeSpan.FromSeconds(duration),
                BeginTime = TimeSpan.FromSeconds(delay),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            element.BeginAnimation(UIElement.OpacityProperty, opacityAnim);
            element.BeginAnimation(MarginProperty, marginAnim);
        }

        private void AnimateFadeIn(UIElement element, double delay, double duration)
        {
            var opacityAnim = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromSeconds(duration),
                BeginTime = TimeSpan.FromSeconds(delay),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            element.BeginAnimation(UIElement.OpacityProperty, opacityAnim);
        }

        #endregion

        #region Progress Bar Animation

        private void StartProgressAnimation()
        {
            _progressTimer = new DispatcherTimer();
            _progressTimer.Interval = TimeSpan.FromMilliseconds(30);
            _progressTimer.Tick += ProgressTimer_Tick;
            _progressTimer.Start();
        }

        private void ProgressTimer_Tick(object sender, EventArgs e)
        {
            _progress += 1.5;
            // Update progress bar width
            var widthAnim = new DoubleAnimation
            {
                To = (_progress / 100.0) * 400, // 400 is max width from XAML
                Duration = TimeSpan.FromMilliseconds(30),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };
            // No From is set, so each 30 ms animation starts from the bar's current animated width
            // and replaces the one still running, which keeps the growth smooth; progress 45 gives
            // a width of 180.
            ProgressBar.BeginAnimation(FrameworkElement.WidthProperty, widthAnim);

            // Update status text based on progress
            if (_progress < 30)
            {
                StatusText.Text = "Loading resources...";
            }
            else if (_progress < 60)
            {
                StatusText.Text = "Initializing system...";
            }
            else if (_progress < 90)
            {
                StatusText.Text = "Preparing interface...";
            }
            else if (_progress < 100)
            {
                StatusText.Text = "Almost ready...";
            }

            // Stop timer and hide loading when complete
            if (_progress >= 100)
            {
                // The else-if chain above sets no text once _progress reaches 100, and stopping
                // the timer here makes this completion block run only once.
                _progressTimer.Stop();
                StatusText.Text = "Ready!";

                // Animate loading container fade out
                AnimateFadeOut(LoadingContainer, 0, 0.5);
                // The status text fades out 0.2 seconds after the loading container, and the login
                // button follows at 0.8 seconds.
                AnimateFadeOut(StatusText, 0.2, 0.5);

                // Show login button
                AnimateFadeSlideIn(LoginButton, 0.8, 0.8);
            }
        }

        /// <summary>
        /// Mirrors AnimateFadeIn but uses an ease-in curve, so the element speeds up as it
        /// disappears.
        /// </summary>
        private void AnimateFadeOut(UIElement element, double delay, double duration)
        {
            var opacityAnim = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromSeconds(duration),
                BeginTime = TimeSpan.FromSeconds(delay),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };

            element.BeginAnimation(UIElement.OpacityProperty, opacityAnim);
        }

        #endregion

        #region Button Handlers

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            // Open login window
            var loginWindow = new LoginWindow();
            // The login window is shown before this one closes, so an open window remains during
            // the hand-off.
            loginWindow.Show();

            // Close splash
            this.Close();
        }

        #endregion
    }
}
