/*
 * Routes the Npcap refresh button and two mouse clicks to the SettingsViewModel's Npcap refresh
 * and commands. Each handler does nothing when the DataContext is some other type.
 */
using NetProbe.App.ViewModels;
using System.Windows;
using System.Windows.Input;

namespace NetProbe.App.Views;

public partial class SettingsView : System.Windows.Controls.UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }

    void OnRefreshNpcap(object sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm) vm.Npcap.Refresh();
    }

    void OnHomePageClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is SettingsViewModel vm) vm.OpenHomePageCommand.Execute(null);
    }

    void OnToggleDetail(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is SettingsViewModel vm) vm.ToggleUpdateDetailCommand.Execute(null);
    }
}
