/*
 * Code-behind for the configuration window. It builds a ConfigViewModel from the update notifier
 * and keeps the PasswordBox and the selected server's Password in step both ways by hand, because
 * PasswordBox.Password is not a bindable dependency property.
 */
using System.Windows;
using MahApps.Metro.Controls;
using DordaNia.UI.ViewModels;
using DordaNia.UI.ViewModels.Config;

namespace DordaNia.UI.Views;

public partial class ConfigWindow : MetroWindow
{
    private readonly ConfigViewModel _vm;
    /// <summary>
    /// Set while the model is written into the box, so the PasswordChanged handler does not write
    /// the same value back.
    /// </summary>
    private bool _suppressPasswordSync;

    public ConfigWindow(UpdateNotifierViewModel updater)
    {
        InitializeComponent();
        _vm = new ConfigViewModel(updater);
        DataContext = _vm;

        _vm.PropertyChanged += (_, e) =>
        {
            // Selecting another server reloads that server's password into the box.
            if (e.PropertyName == nameof(ConfigViewModel.SelectedServer))
                SyncPasswordFromModel();
        };

        // Sincronizar del PasswordBox al ViewModel en tiempo real
        PwdBox.PasswordChanged += (_, _) =>
        {
            if (!_suppressPasswordSync && _vm.SelectedServer != null)
                _vm.SelectedServer.Password = PwdBox.Password;
        };
    }

    private void SyncPasswordFromModel()
    {
        _suppressPasswordSync = true;
        // With no server selected or a null password, the box is cleared.
        PwdBox.Password = _vm.SelectedServer?.Password ?? "";
        _suppressPasswordSync = false;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
