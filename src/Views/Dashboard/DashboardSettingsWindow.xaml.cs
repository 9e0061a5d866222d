/*
 * A WPF dialog that shows each dashboard widget's visibility flag as a checkbox and writes the
 * choices back to the stored application settings. The constructor loads the settings and fills
 * the checkboxes. Select All and Reset only change what is on screen. Save copies every checkbox
 * into the settings, persists them and closes with a true result, while Cancel closes with a false
 * result and writes nothing.
 */
using System.Windows;
using Rooms.Helpers;

namespace Rooms.Views.Dashboard;

public partial class DashboardSettingsWindow : Window
{
    /// <summary>
    /// Loaded once per window; Reset and Save change this copy in memory, and it reaches disk only
    /// through SettingsManager.Save in BtnSave_Click.
    /// </summary>
    private AppSettings _settings;

    public DashboardSettingsWindow()
    {
        InitializeComponent();
        _settings = SettingsManager.Load();
        LoadWidgetSettings();
    }

    private void LoadWidgetSettings()
    {
        // Attaches a default widget object when the loaded settings have none, so the reads below
        // and the writes in BtnSave_Click never meet null.
        var widgetSettings = _settings.DashboardWidgets ?? (_settings.DashboardWidgets = new DashboardWidgetSettings());
        
        ChkFinancialOverview.IsChecked = widgetSettings.ShowFinancialOverview;
        ChkCashBankBalance.IsChecked = widgetSettings.ShowCashBankBalance;
        ChkHotelBookings.IsChecked = widgetSettings.ShowHotelBookings;
        ChkCafeSales.IsChecked = widgetSettings.ShowCafeSales;
        ChkPartyHall.IsChecked = widgetSettings.ShowPartyHall;
        ChkCollectionChart.IsChecked = widgetSettings.ShowCollectionChart;
        ChkRevenueSplit.IsChecked = widgetSettings.ShowRevenueSplit;
        ChkActiveBookingsGrid.IsChecked = widgetSettings.ShowActiveBookingsGrid;
        ChkRecentTransactionsGrid.IsChecked = widgetSettings.ShowRecentTransactionsGrid;
    }

    private void BtnSelectAll_Click(object sender, RoutedEventArgs e)
    {
        ChkFinancialOverview.IsChecked = true;
        ChkCashBankBalance.IsChecked = true;
        ChkHotelBookings.IsChecked = true;
        ChkCafeSales.IsChecked = true;
        ChkPartyHall.IsChecked = true;
        ChkCollectionChart.IsChecked = true;
        ChkRevenueSplit.IsChecked = true;
        ChkActiveBookingsGrid.IsChecked = true;
        ChkRecentTransactionsGrid.IsChecked = true;
    }

    private void BtnResetDefaults_Click(object sender, RoutedEventArgs e)
    {
        // The new object holds the DashboardWidgetSettings defaults, and LoadWidgetSettings shows
        // them on the checkboxes. Nothing is saved here, so Cancel after Reset leaves the stored
        // settings as they were.
        _settings.DashboardWidgets = new DashboardWidgetSettings();
        LoadWidgetSettings();
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        if (_settings.DashboardWidgets == null)
            _settings.DashboardWidgets = new DashboardWidgetSettings();
        
        // IsChecked is a nullable bool, so an indeterminate checkbox (null) is saved as shown
        // (true).
        _settings.DashboardWidgets.ShowFinancialOverview = ChkFinancialOverview.IsChecked ?? true;
        _settings.DashboardWidgets.ShowCashBankBalance = ChkCashBankBalance.IsChecked ?? true;
        _settings.DashboardWidgets.ShowHotelBookings = ChkHotelBookings.IsChecked ?? true;
        _settings.DashboardWidgets.ShowCafeSales = ChkCafeSales.IsChecked ?? true;
        _settings.DashboardWidgets.ShowPartyHall = ChkPartyHall.IsChecked ?? true;
        _settings.DashboardWidgets.ShowCollectionChart = ChkCollectionChart.IsChecked ?? true;
        _settings.DashboardWidgets.ShowRevenueSplit = ChkRevenueSplit.IsChecked ?? true;
        _settings.DashboardWidgets.ShowActiveBookingsGrid = ChkActiveBookingsGrid.IsChecked ?? true;
        _settings.DashboardWidgets.ShowRecentTransactionsGrid = ChkRecentTransactionsGrid.IsChecked ?? true;
        
        SettingsManager.Save(_settings);
        // ShowDialog then returns true to the caller, telling it that new settings were saved.
        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
