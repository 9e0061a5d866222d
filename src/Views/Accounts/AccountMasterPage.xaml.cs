/*
 * Lists accounts in a grid and edits one at a time in a form, using its own AccountingService.
 * Selecting a grid row copies the account into the fields and into _selectedAccount. Saving writes
 * the fields back into that account, or into a new one when nothing is selected. It then reloads
 * both lists and resets the form.
 */
using System.Windows;
using System.Windows.Controls;
using Rooms.Models;
using Rooms.Services;

namespace Rooms.Views.Accounts;

public partial class AccountMasterPage : Page
{
    private readonly AccountingService _service = new();
    /// <summary>
    /// Null means the next save creates a new account. It is set by grid selection and cleared
    /// after save and New.
    /// </summary>
    private Account? _selectedAccount;

    public AccountMasterPage()
    {
        InitializeComponent();
        LoadData();
    }

    private void LoadData()
    {
        DgAccounts.ItemsSource = _service.GetAllAccounts();
        CmbGroup.ItemsSource   = _service.GetAllGroups();
    }

    private void DgAccounts_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedAccount = DgAccounts.SelectedItem as Account;
        if (_selectedAccount != null)
        {
            TxtName.Text       = _selectedAccount.AccountName;
            TxtCode.Text       = _selectedAccount.AccountCode ?? "";
            TxtOpening.Text    = _selectedAccount.OpeningBalance.ToString();
            // Only an exact "Dr" picks the first opening type; anything else, null included, picks
            // the second.
            CmbOpenType.SelectedIndex = _selectedAccount.OpeningType == "Dr" ? 0 : 1;
            TxtRemarks.Text    = _selectedAccount.Remarks ?? "";

            // Select group
            CmbGroup.SelectedItem = CmbGroup.Items.Cast<AccountGroup>()
                .FirstOrDefault(g => g.Id == _selectedAccount.GroupId);
        }
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TxtName.Text))
        {
            MessageBox.Show("Account name is required.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // A group is required because GroupId is read from the selected combo item below.
        if (CmbGroup.SelectedItem == null)
        {
            MessageBox.Show("Select an account group.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var acct = _selectedAccount ?? new Account();
        acct.AccountName    = TxtName.Text.Trim();
        acct.AccountCode    = TxtCode.Text.Trim();
        // The cast relies on the null check above and on the combo holding the AccountGroup list
        // from LoadData.
        acct.GroupId        = ((AccountGroup)CmbGroup.SelectedItem).Id;
        // Text that does not parse as a decimal, such as "abc" or an empty box, is stored as an
        // opening balance of 0.
        acct.OpeningBalance = decimal.TryParse(TxtOpening.Text, out var ob) ? ob : 0;
        // With no opening type item selected, the account defaults to "Dr".
        acct.OpeningType    = (CmbOpenType.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Dr";
        acct.Remarks        = TxtRemarks.Text;

        _service.SaveAccount(acct);
        LoadData();
        // Clearing the reference makes the following save create a new account instead of
        // overwriting this one.
        _selectedAccount = null;
        TxtName.Clear(); TxtCode.Clear(); TxtOpening.Text = "0"; TxtRemarks.Clear();
        MessageBox.Show("Account saved successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void BtnNew_Click(object sender, RoutedEventArgs e)
    {
        _selectedAccount = null;
        TxtName.Clear(); TxtCode.Clear(); TxtOpening.Text = "0"; TxtRemarks.Clear();
        CmbGroup.SelectedIndex = -1;
    }

    /// <summary>
    /// Add and New share the same reset of selection and fields.
    /// </summary>
    private void BtnAdd_Click(object sender, RoutedEventArgs e) => BtnNew_Click(sender, e);
}
