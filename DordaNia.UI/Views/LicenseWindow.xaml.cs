/*
 * Shows the licence view model and records in LicenseActivated whether a valid licence was seen,
 * so the caller can read it after the window closes.
 */
using MahApps.Metro.Controls;
using DordaNia.UI.ViewModels;

namespace DordaNia.UI.Views;

public partial class LicenseWindow
{
    public bool LicenseActivated { get; private set; }

    public LicenseWindow()
    {
        InitializeComponent();
        DataContext = new LicenseViewModel();
        ((LicenseViewModel)DataContext).PropertyChanged += (_, e) =>
        {
            // Only a change to true counts, so IsValid later turning false still leaves
            // LicenseActivated set.
            if (e.PropertyName == nameof(LicenseViewModel.IsValid) && ((LicenseViewModel)DataContext).IsValid)
                LicenseActivated = true;
        };
    }

    private void ContinueButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Enabled only while IsValid (the installed licence, trial or paid, is in force).
        LicenseActivated = true;
        Close();
    }
}
