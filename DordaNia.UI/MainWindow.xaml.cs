/*
 * Code-behind for the main window. It creates MainViewModel as the data context and asks for
 * confirmation before closing while a broadcast is running. It disposes the view model once the
 * window has closed. It also opens the media, commercial, schedule, history, settings and VST
 * editor windows, each owned by this window.
 */
using System.ComponentModel;
using System.Windows;
using MahApps.Metro.Controls;
using DordaNia.Core.Audio.DSP;
using DordaNia.UI.ViewModels;
using DordaNia.UI.ViewModels.CommercialManager;
using DordaNia.UI.ViewModels.MediaManager;
using DordaNia.UI.Views;
using DordaNia.UI.Views.Dialogs;

namespace DordaNia.UI;

public partial class MainWindow : MetroWindow
{
    private readonly MainViewModel _vm;

    /// <summary>El instalador de una actualización cierra la ventana sin preguntar.</summary>
    public bool SkipCloseConfirmation { get; set; }

    public MainWindow()
    {
        InitializeComponent();
        _vm = new MainViewModel();
        DataContext = _vm;
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // There is no prompt when an installer closes the window or when nothing is on air, so the
        // close goes ahead.
        if (SkipCloseConfirmation || !_vm.IsRunning) return;
        var confirm = new ConfirmCloseDialog("Hay emisión en curso",
            "Si cierras el programa se detiene la emisión.", isWarning: true) { Owner = this };
        confirm.ShowDialog();
        // The close is cancelled unless the dialog's Confirmed is true after ShowDialog returns.
        e.Cancel = !confirm.Confirmed;
    }

    /// <summary>
    /// The view model is disposed only in Closed, so a cancelled close never disposes it.
    /// </summary>
    private void Window_Closed(object? sender, EventArgs e) => _vm.Dispose();

    private void MediaManager_Click(object sender, RoutedEventArgs e) =>
        new MediaManagerWindow(new MediaManagerViewModel()) { Owner = this }.Show();

    private void CommercialManager_Click(object sender, RoutedEventArgs e) =>
        new CommercialManagerWindow(new CommercialManagerViewModel()) { Owner = this }.Show();

    private void ScheduleManager_Click(object sender, RoutedEventArgs e) =>
        new ScheduleManagerWindow { Owner = this }.Show();

    private void PlaybackHistory_Click(object sender, RoutedEventArgs e) =>
        new PlaybackHistoryWindow { Owner = this }.Show();

    /// <summary>
    /// Settings open modally with ShowDialog and receive the view model's Updater, while the other
    /// windows are modeless.
    /// </summary>
    private void Config_Click(object sender, RoutedEventArgs e) =>
        new ConfigWindow(_vm.Updater) { Owner = this }.ShowDialog();

    private void VstEditor_Click(object sender, RoutedEventArgs e)
    {
        // VstPluginHost.Current is read at click time, and the editor opens only when a plugin is
        // loaded.
        if (VstPluginHost.Current is { } plugin)
            new VstEditorWindow(plugin) { Owner = this }.Show();
        else
            MessageBox.Show(this, "No hay ningún plugin VST cargado (Ajustes).", "Editor VST");
    }
}
