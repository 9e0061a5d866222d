/*
 * Modal dialog that adds, renames and deletes the roles stored in AppSettings, keeping the Users
 * table in step on rename. One text box serves both add and rename: _renamingRole is null in add
 * mode and holds the old name while renaming. Each change is saved to settings at once, then
 * LoadRoles reloads from storage so the list shows what was stored. _isChanged records whether
 * anything was saved and becomes the DialogResult, which the caller uses to decide whether to
 * reload its roles.
 */
using System;
using System.Linq;
using System.Windows;
using Rooms.Helpers;
using Rooms.Data;
using Rooms.Models;

namespace Rooms.Views.Accounts
{
    public partial class ManageRolesDialog : Window
    {
        /// <summary>
        /// Assigned by LoadRoles from the constructor before any handler can run.
        /// </summary>
        private AppSettings _settings = null!;
        private bool _isChanged = false;
        /// <summary>
        /// Set by BtnRename_Click and cleared by ExitRenameMode; BtnSave_Click and BtnDelete_Click
        /// branch on it.
        /// </summary>
        private string? _renamingRole = null;

        public ManageRolesDialog()
        {
            InitializeComponent();
            LoadRoles();
        }

        private void LoadRoles()
        {
            // Replaces _settings with a fresh load, so each handler works on what was last saved.
            _settings = SettingsManager.Load();
            LstRoles.ItemsSource = null;
            LstRoles.ItemsSource = _settings.Roles.Select(r => r.RoleName).ToList();
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            string newRole = TxtNewRole.Text.Trim();

            if (string.IsNullOrEmpty(newRole))
            {
                MessageBox.Show("Role name cannot be empty.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The reserved name is rejected in any casing, for new roles and for rename targets
            // alike.
            if (newRole.Equals("Developer", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("The 'Developer' role is reserved for system administration and cannot be added manually.", "System Restriction", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (_renamingRole == null)
            {
                // Add Mode
                if (_settings.Roles.Any(r => r.RoleName.Equals(newRole, StringComparison.OrdinalIgnoreCase)))
                {
                    MessageBox.Show("This role already exists.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                _settings.Roles.Add(new RoleConfig
                {
                    RoleName = newRole,
                    Visibility = new RoleVisibility()
                });
                // Saved immediately, not when the dialog closes.
                SettingsManager.Save(_settings);
                _isChanged = true;
                TxtNewRole.Clear();
                LoadRoles();
            }
            else
            {
                // Rename Mode
                if (!_renamingRole.Equals(newRole, StringComparison.OrdinalIgnoreCase) &&
                    _settings.Roles.Any(r => r.RoleName.Equals(newRole, StringComparison.OrdinalIgnoreCase)))
                {
                    MessageBox.Show("This role already exists.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Update active users under this role in database
                try
                {
                    using var db = new AppDbContext();
                    // Every user with the old role, active or inactive, is moved to the new name.
                    var usersToUpdate = db.Users.Where(u => u.Role == _renamingRole).ToList();
                    foreach (var user in usersToUpdate)
                    {
                        user.Role = newRole;
                    }
                    // The database is updated before the settings; if this throws, the method
                    // returns with settings untouched and the dialog still in rename mode.
                    db.SaveChanges();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to update users under this role in the database: " + ex.Message, "Database Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // An exact match works here because _renamingRole was taken from the list, which
                // is built from these same names.
                var roleToUpdate = _settings.Roles.FirstOrDefault(r => r.RoleName == _renamingRole);
                if (roleToUpdate != null)
                {
                    roleToUpdate.RoleName = newRole;
                }
                SettingsManager.Save(_settings);
                _isChanged = true;
                // Resets the title, text box and button before the list is reloaded.
                ExitRenameMode();
                LoadRoles();
                MessageBox.Show("Role renamed successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void BtnRename_Click(object sender, RoutedEventArgs e)
        {
            string? selected = LstRoles.SelectedItem as string;
            if (selected == null)
            {
                MessageBox.Show("Please select a role to rename.", "Selection Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (selected.Equals("Developer", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("The 'Developer' role is a system role and cannot be modified.", "System Restriction", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _renamingRole = selected;
            TxtPanelTitle.Text = "✏️ Rename Role";
            TxtNewRole.Text = selected;
            BtnSave.Content = "Update Role";
            BtnCancelRename.Visibility = Visibility.Visible;
            TxtNewRole.Focus();
            TxtNewRole.SelectAll();
        }

        private void BtnCancelRename_Click(object sender, RoutedEventArgs e)
        {
            ExitRenameMode();
        }

        private void ExitRenameMode()
        {
            _renamingRole = null;
            TxtPanelTitle.Text = "➕ Add New";
            TxtNewRole.Clear();
            BtnSave.Content = "Add Role";
            BtnCancelRename.Visibility = Visibility.Collapsed;
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            // Deleting is refused during a rename, so the role being renamed cannot disappear from
            // under it.
            if (_renamingRole != null)
            {
                MessageBox.Show("Cannot delete roles while in renaming mode. Please save or cancel rename first.", "Action Disabled", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string? selected = LstRoles.SelectedItem as string;
            if (selected == null)
            {
                MessageBox.Show("Please select a role to delete.", "Selection Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (selected.Equals("Developer", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("The 'Developer' role is a system role and cannot be deleted.", "System Restriction", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Check if any active users have this role
            try
            {
                using var db = new AppDbContext();
                // Only active users block deletion; inactive users may keep a role that no longer
                // exists in settings.
                bool anyActiveUsersUsingRole = db.Users.Any(u => u.Role == selected && u.IsActive);
                if (anyActiveUsersUsingRole)
                {
                    MessageBox.Show($"Cannot delete role '{selected}' because there are active users currently assigned to it.\n" +
                                    "Please modify those users' roles before deleting this role.", 
                                    "Action Blocked", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error checking database user usage: " + ex.Message, "Database Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (MessageBox.Show($"Are you sure you want to delete the role '{selected}'?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                var roleToRemove = _settings.Roles.FirstOrDefault(r => r.RoleName == selected);
                if (roleToRemove != null)
                {
                    _settings.Roles.Remove(roleToRemove);
                    SettingsManager.Save(_settings);
                    _isChanged = true;
                    LoadRoles();
                }
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Reports true only if at least one add, rename or delete was saved.
            DialogResult = _isChanged;
            Close();
        }
    }
}
