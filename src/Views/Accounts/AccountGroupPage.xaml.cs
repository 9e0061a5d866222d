/*
 * Shows account groups as a tree plus an edit form, using its own AccountingService instance.
 * LoadGroups fills the tree with root groups and the parent combo with every group. Picking a tree
 * node copies it into the form and into _selectedGroup. Save then updates that group, or inserts a
 * new one when nothing is selected, and afterwards reloads and clears the selection. So the order
 * of select, edit and save decides between update and insert.
 */
using System.Windows;
using System.Windows.Controls;
using Rooms.Models;
using Rooms.Services;

namespace Rooms.Views.Accounts;

public partial class AccountGroupPage : Page
{
    private readonly AccountingService _service = new();
    /// <summary>
    /// Null means the next save inserts a new group. It is set by tree selection and cleared after
    /// save, delete, Add and New.
    /// </summary>
    private AccountGroup? _selectedGroup;

    public AccountGroupPage()
    {
        InitializeComponent();
        LoadGroups();
    }

    private void LoadGroups()
    {
        var roots = _service.GetRootGroups();
        TvGroups.ItemsSource = roots;

        var all = _service.GetAllGroups();
        CmbParent.ItemsSource = all;
        CmbParent.SelectedIndex = -1;
    }

    private void TvGroups_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        _selectedGroup = TvGroups.SelectedItem as AccountGroup;
        if (_selectedGroup != null)
        {
            TxtGroupName.Text = _selectedGroup.GroupName;
            // Matched by Id among the combo's own items; a root group with a null parent leaves
            // the combo empty.
            CmbParent.SelectedItem = CmbParent.Items.Cast<AccountGroup>().FirstOrDefault(g => g.Id == _selectedGroup.ParentGroupId);
            // Any nature other than exactly "Dr", null included, selects the second item.
            CmbNature.SelectedIndex = _selectedGroup.Nature == "Dr" ? 0 : 1;
        }
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TxtGroupName.Text))
        {
            MessageBox.Show("Group name is required.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var group = _selectedGroup ?? new AccountGroup();
        group.GroupName = TxtGroupName.Text.Trim();
        // With no parent picked, the group is saved with a null ParentGroupId.
        group.ParentGroupId = (CmbParent.SelectedItem as AccountGroup)?.Id;
        // With no nature item selected, the group defaults to "Dr".
        group.Nature = (CmbNature.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Dr";

        _service.SaveGroup(group);
        LoadGroups();
        // Clearing the reference after saving makes the following save insert a new group rather
        // than overwrite the same one.
        _selectedGroup = null;
        TxtGroupName.Clear();
    }

    private void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedGroup == null) return;
        if (_selectedGroup.IsSystem)
        {
            MessageBox.Show("System groups cannot be deleted.", "Protected", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Any exception from DeleteGroup is shown as its message and leaves the selection and form
        // as they were.
        try
        {
            _service.DeleteGroup(_selectedGroup.Id);
            _selectedGroup = null;
            TxtGroupName.Clear();
            LoadGroups();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Cannot Delete", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnAdd_Click(object sender, RoutedEventArgs e)
    {
        _selectedGroup = null;
        TxtGroupName.Clear();
        CmbParent.SelectedIndex = -1;
    }

    private void BtnNew_Click(object sender, RoutedEventArgs e)
    {
        _selectedGroup = null;
        TxtGroupName.Clear();
        CmbParent.SelectedIndex = -1;
    }
}
