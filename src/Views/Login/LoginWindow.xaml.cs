/*
 * Runs the login screen: it makes a LoginViewModel the DataContext, applies the name and logo from
 * the saved settings, and shows a license summary on a button. When the view model raises
 * LoginSucceeded, a MainWindow is created and registered as Application.Current.MainWindow before
 * it is shown and this window closes. Registering it first lets other windows reach it through
 * Application.Current.MainWindow, as the license window does. The license and database dialogs
 * open modally, and afterward the button and branding are refreshed from current state.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Rooms.Helpers;
using Rooms.Services;
using Rooms.ViewModels;

namespace Rooms.Views.Login
{
    public partial class LoginWindow : Window
    {
        private readonly LoginViewModel _vm;

        public LoginWindow()
        {
            InitializeComponent();
            _vm = new LoginViewModel();
            // Subscribed before DataContext is set, so a successful login always has a handler to
            // switch windows.
            _vm.LoginSucceeded += () =>
            {
                var main = new MainWindow();
                Application.Current.MainWindow = main;
                main.Show();
                this.Close();
            };
            DataContext = _vm;

            ApplyBranding();
            RefreshLicenseBtn();
        }

        private void ApplyBranding()
        {
            var settings = SettingsManager.Load();
            TxtSoftwareName.Text = settings.SoftwareName;

            // An empty path, a missing file or a failure to load the image falls through to the
            // default logo below.
            if (!string.IsNullOrEmpty(settings.LogoPath))
            {
                string absPath = FileHelper.GetAbsolutePath(settings.LogoPath);
                if (File.Exists(absPath))
                {
                    try
                    {
                        BitmapImage bmp = new BitmapImage();
                        bmp.BeginInit();
                        // OnLoad reads the whole image during EndInit, so the file is not held
                        // open after loading.
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.UriSource = new Uri(absPath, UriKind.Absolute);
                        bmp.EndInit();

                        ImgCustomLogo.Source = bmp;
                        ImgCustomLogo.Visibility = Visibility.Visible;
                        BdrDefaultLogo.Visibility = Visibility.Collapsed;
                        this.Icon = bmp;
                        // Returning here skips the fallback that would hide the custom logo again.
                        return;
                    }
                    catch { }
                }
            }

            // Fallback to default logo
            ImgCustomLogo.Visibility = Visibility.Collapsed;
            // Clearing the icon also undoes a custom logo set by an earlier call, since
            // ApplyBranding runs again after the database dialog.
            BdrDefaultLogo.Visibility = Visibility.Visible;
            this.Icon = null;
        }

        private void PwdPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // PasswordBox.Password cannot be data-bound, so the code-behind copies it into the
            // view model on every change.
            _vm.Password = PwdPassword.Password;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Shuts down the whole application instead of only closing this window.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// An invalid status shows a red locked label, a Trial shows the days left, and any other
        /// valid status shows PRO; errors from the service are swallowed and the button keeps its
        /// previous look.
        /// </summary>
        private void RefreshLicenseBtn()
        {
            try
            {
                var st = LicenseService.GetLicenseStatus();
                if (!st.IsValid)
                {
                    BtnLoginLicense.Content = "⚠️ License Locked";
                    BtnLoginLicense.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444"));
                    BtnLoginLicense.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444"));
                }
                else if (st.Type == LicenseType.Trial)
                {
                    BtnLoginLicense.Content = $"⏳ {st.DaysRemaining}d Left";
                }
                else
                {
                    BtnLoginLicense.Content = "💎 PRO";
                }
            }
            catch { }
        }

        private void BtnLoginLicense_Click(object sender, RoutedEventArgs e)
        {
            var activateWin = new LicenseActivationWindow();
            // The dialog result is ignored; the button is refreshed however the dialog closed.
            activateWin.ShowDialog();
            RefreshLicenseBtn();
        }

        private void BtnDbSettings_Click(object sender, RoutedEventArgs e)
        {
            // The branding and license label are reloaded only when the dialog returns true.
            var dbWin = new DbConnectionWindow(null);
            if (dbWin.ShowDialog() == true)
            {
                ApplyBranding();
                RefreshLicenseBtn();
            }
        }

        protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // DragMove throws unless the left button is pressed, so this checks the button state
            // and also catches the exception, letting a click anywhere on the window drag it.
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                try
                {
                    this.DragMove();
                }
                catch { }
            }
        }
    }
}
