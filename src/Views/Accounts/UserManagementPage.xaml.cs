/*
 * Admin page that lists users, creates them, toggles their active status and resets passwords, all
 * through AuthService. Role choices come from saved settings and are reloaded when the roles
 * dialog reports a change. The user grid is rebuilt from AuthService after each create or toggle.
 */
using System.Windows;
using System.Windows.Controls;
using Rooms.Services;
using Rooms.Helpers;
using Rooms.Models;

namespace Rooms.Views.Accounts
{
    public partial class UserManagementPage : Page
    {
        private readonly AuthService _authService = new();

        public UserManagementPage()
        {
            InitializeComponent();
            LoadRoles();
            LoadUsers();
        }

        private void LoadRoles()
        {
            // Keep current selected item if any
            string? currentSelected = CmbRole.SelectedItem?.ToString();

            var settings = SettingsManager.Load();
            CmbRole.Items.Clear();

            // If settings hold no role list, the combo stays empty.
            if (settings.Roles != null)
            {
                foreach (var role in settings.Roles)
                {
                    CmbRole.Items.Add(role.RoleName);
                }
            }

            // Restore selection or default to index 0
            if (currentSelected != null && CmbRole.Items.Contains(currentSelected))
            {
                CmbRole.SelectedItem = currentSelected;
            }
            else if (CmbRole.Items.Count > 0)
            {
                CmbRole.SelectedIndex = 0;
            }
        }

        private void LoadUsers()
        {
            DgUsers.ItemsSource = _authService.GetAllUsers();
        }

        private void DgUsers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // No action needed
        }

        private void BtnToggle_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag must hold the user's int id; any other Tag makes the click do
            // nothing.
            if (sender is Button btn && btn.Tag is int id)
            {
                _authService.ToggleUserStatus(id);
                LoadUsers();
            }
        }

        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is int id)
            {
                if (MessageBox.Show("Reset password to a new random password?", "Reset Password",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // Six random bytes encode to eight Base64 characters with no padding, drawn
                    // from letters, digits, '+' and '/'; the message box is the only place it is
                    // shown.
                    string newPassword = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(6));
                    _authService.ResetPassword(id, newPassword);
                    MessageBox.Show($"Password reset to {newPassword}", "Done",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        private void BtnCreate_Click(object sender, RoutedEventArgs e)
        {
            // Names are checked as non-blank, while the password is checked by raw length,
            // untrimmed, for at least six characters.
            if (string.IsNullOrWhiteSpace(TxtUsername.Text) ||
                string.IsNullOrWhiteSpace(TxtFullName.Text) ||
                PwdNew.Password.Length < 6)
            {
                MessageBox.Show("Full name, username, and password (min 6 chars) are required.",
                    "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // "Receptionist" is used only when no role is selected, as when settings hold no
            // roles.
            string role = CmbRole.SelectedItem?.ToString() ?? "Receptionist";
            _authService.CreateUser(TxtUsername.Text.Trim(), PwdNew.Password,
                TxtFullName.Text.Trim(), role);

            MessageBox.Show("User created successfully.", "Success",
                MessageBoxButton.OK, MessageBoxImage.Information);

            TxtFullName.Clear();
            TxtUsername.Clear();
            PwdNew.Clear();
            LoadUsers();
        }

        private void BtnManageRoles_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new ManageRolesDialog
            {
                Owner = Window.GetWindow(this)
            };
            // True only when the dialog saved a change, so an unchanged dialog leaves the combo as
            // it is.
            if (dlg.ShowDialog() == true)
            {
                LoadRoles();
            }
        }
    }
}
