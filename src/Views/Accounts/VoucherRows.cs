/*
 * Holds the row models for voucher screens. VoucherEntryRow pairs a group and an account for one
 * debit or credit line. Choosing a group narrows FilteredAccounts to that group's accounts and
 * drops an account that no longer fits. Choosing an account pulls its group in without
 * refiltering. JournalVoucherRow is a read-only summary whose status text and brushes come from
 * its voided and reversal fields.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Rooms.Models;
using Rooms.Services;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Rooms.Views.Accounts;

public class VoucherEntryRow : INotifyPropertyChanged
{
    private AccountGroup? _selectedGroup;
    private Account?      _selectedAccount;
    private decimal       _dr;
    private decimal       _cr;
    private string        _narration;

    /// <summary>
    /// Source for every refill of FilteredAccounts. A null list passed to the constructor is
    /// replaced by an empty one.
    /// </summary>
    private readonly List<Account> _allAccounts;
    public ObservableCollection<Account> FilteredAccounts { get; } = new();

    public VoucherEntryRow(List<Account> allAccounts)
    {
        _allAccounts = allAccounts ?? new List<Account>();
        ResetFilteredAccounts();
    }

    public AccountGroup? SelectedGroup
    {
        get => _selectedGroup;
        set
        {
            // Returning on an unchanged value skips both the notification and the rebuild of
            // FilteredAccounts.
            if (_selectedGroup == value) return;
            _selectedGroup = value;
            OnPropertyChanged();
            FilterAccountsByGroup();
        }
    }

    public Account? SelectedAccount
    {
        get => _selectedAccount;
        set
        {
            if (_selectedAccount == value) return;
            _selectedAccount = value;
            OnPropertyChanged();

            // Keep group aligned when account picked directly.
            if (_selectedAccount != null
                && _selectedAccount.Group != null
                && _selectedGroup?.Id != _selectedAccount.Group.Id)
            {
                // The field is written instead of the property, so FilterAccountsByGroup does not
                // run and FilteredAccounts keeps its current contents.
                _selectedGroup = _selectedAccount.Group;
                OnPropertyChanged(nameof(SelectedGroup));
            }
        }
    }

    public decimal Dr
    {
        get => _dr;
        // Dr and Cr notify on every set, even when the value has not changed.
        set { _dr = value; OnPropertyChanged(); }
    }

    public decimal Cr
    {
        get => _cr;
        set { _cr = value; OnPropertyChanged(); }
    }

    public string Narration
    {
        get => _narration;
        set { _narration = value; OnPropertyChanged(); }
    }

    private void FilterAccountsByGroup()
    {
        FilteredAccounts.Clear();
        // A null group means no filter, so clearing the group restores every account.
        var validAccounts = _selectedGroup == null
            ? _allAccounts
            : _allAccounts.Where(a => a.GroupId == _selectedGroup.Id).ToList();

        foreach (var account in validAccounts)
            FilteredAccounts.Add(account);

        // If current account is not valid for new group, clear it.
        if (_selectedAccount != null && !FilteredAccounts.Contains(_selectedAccount))
        {
            _selectedAccount = null;
            OnPropertyChanged(nameof(SelectedAccount));
        }
    }

    /// <summary>Shows all accounts before a group is selected.</summary>
    public void ResetFilteredAccounts()
    {
        FilteredAccounts.Clear();
        foreach (var account in _allAccounts)
            FilteredAccounts.Add(account);
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

public class JournalVoucherRow
{
    public int      Id               { get; init; }
    public string   VoucherNo        { get; init; } = "";
    public DateTime VoucherDate      { get; init; }
    public string   VoucherType      { get; init; } = "";
    public decimal  TotalAmount      { get; init; }
    public bool     IsVoided         { get; init; }
    public int?     ReversalOfVoucherId { get; init; }

    /// <summary>
    /// Voided takes precedence over reversal: a voided row with ReversalOfVoucherId 12 still reads
    /// VOIDED.
    /// </summary>
    public string StatusLabel => IsVoided ? "VOIDED"
        : ReversalOfVoucherId.HasValue ? "REVERSAL" : "Active";

    /// <summary>
    /// The brushes follow the same three cases as StatusLabel and create a new brush on each read.
    /// </summary>
    public SolidColorBrush StatusBrush => IsVoided
        ? new SolidColorBrush(Color.FromRgb(217, 83, 79))
        : ReversalOfVoucherId.HasValue
            ? new SolidColorBrush(Color.FromRgb(26, 107, 138))
            : new SolidColorBrush(Color.FromRgb(39, 174, 96));

    public SolidColorBrush StatusBgBrush => IsVoided
        ? new SolidColorBrush(Color.FromRgb(253, 237, 237))
        : ReversalOfVoucherId.HasValue
            ? new SolidColorBrush(Color.FromRgb(235, 245, 251))
            : new SolidColorBrush(Color.FromRgb(234, 250, 241));
}
