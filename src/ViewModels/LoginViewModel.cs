/*
 * Backs the login form: LoginCommand runs ExecuteLogin, which checks Username and Password through
 * AuthService and, on success, checks the license status. A valid license, or a user whose role is
 * Developer (compared case-insensitively), raises LoginSucceeded for the view to act on. Otherwise
 * the session is logged out, ErrorMessage says why, and a modal activation window opens.
 */
using System;
using System.Windows.Input;
using Rooms.Helpers;
using Rooms.Services;
using Rooms.Models;

namespace Rooms.ViewModels
{
    public class LoginViewModel : BaseViewModel
    {
        private readonly AuthService _authService = new();

        private string _username = string.Empty;
        public string Username
        {
            get => _username;
            set => SetProperty(ref _username, value);
        }

        private string _password = string.Empty;
        public string Password
        {
            get => _password;
            set => SetProperty(ref _password, value);
        }

        private string _errorMessage = string.Empty;
        public string ErrorMessage
        {
            get => _errorMessage;
            // HasError is computed and has no setter, so its change must be raised here whenever
            // the message changes, or the view would not show or hide the error.
            set { SetProperty(ref _errorMessage, value); OnPropertyChanged(nameof(HasError)); }
        }

        public bool HasError => !string.IsNullOrEmpty(_errorMessage);

        public ICommand LoginCommand { get; }

        public event Action? LoginSucceeded;

        public LoginViewModel()
        {
            LoginCommand = new RelayCommand(ExecuteLogin);
        }

        private void ExecuteLogin()
        {
            // Clearing first keeps an error from an earlier attempt from staying on screen after
            // this one.
            ErrorMessage = string.Empty;

            var (success, msg, user) = _authService.Login(Username, Password);

            if (success)
            {
                // Check license status before letting non-developer users proceed
                var licenseStatus = Rooms.Services.LicenseService.GetLicenseStatus();
                if (!licenseStatus.IsValid)
                {
                    // A successful login with a null user falls to the blocked branch, since only
                    // a non-null user with the Developer role may bypass the license.
                    if (user != null && string.Equals(user.Role, "Developer", StringComparison.OrdinalIgnoreCase))
                    {
                        // Developers are allowed to proceed even if the license is invalid
                        LoginSucceeded?.Invoke();
                    }
                    else
                    {
                        // Block non-developer users from accessing dashboard, log out, and open activation window
                        SessionManager.Logout();
                        // Expired and ClockTampered get their own text; any other invalid type
                        // gets the generic message.
                        if (licenseStatus.Type == Rooms.Services.LicenseType.Expired)
                        {
                            ErrorMessage = $"❌ License Expired: Software license expired on {licenseStatus.ExpirationDate:yyyy-MM-dd}. Login is restricted.";
                        }
                        else if (licenseStatus.Type == Rooms.Services.LicenseType.ClockTampered)
                        {
                            ErrorMessage = "⚠️ System Clock Rollback Detected: Computer date was modified backwards. Login is restricted.";
                        }
                        else
                        {
                            ErrorMessage = "❌ License Invalid: Access is restricted. Please contact developer.";
                        }

                        var licenseWin = new Rooms.Views.Login.LicenseActivationWindow();
                        // ShowDialog blocks until the activation window closes, and LoginSucceeded
                        // is not raised afterwards, so the user has to log in again.
                        licenseWin.ShowDialog();
                    }
                }
                else
                {
                    LoginSucceeded?.Invoke();
                }
            }
            else
            {
                // Failed credentials show AuthService's message as returned.
                ErrorMessage = msg;
            }
        }
    }
}
