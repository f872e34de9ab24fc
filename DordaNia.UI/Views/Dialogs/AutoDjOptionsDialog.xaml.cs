/*
 * Window offering three choices; each button handler stores its choice in Result and then closes
 * the window, so the caller reads Result once the window has closed.
 */
using System.Windows;

namespace DordaNia.UI.Views.Dialogs;

public partial class AutoDjOptionsDialog : MahApps.Metro.Controls.MetroWindow
{
    /// <summary>
    /// Starts as Cancelled, so closing the window without pressing a button reports cancellation.
    /// </summary>
    public AutoDjDialogResult Result { get; private set; } = AutoDjDialogResult.Cancelled;

    public AutoDjOptionsDialog()
    {
        InitializeComponent();
    }

    private void BtnWithCommercials_Click(object sender, RoutedEventArgs e)
    {
        Result = AutoDjDialogResult.WithCommercials;
        Close();
    }

    private void BtnNoCommercials_Click(object sender, RoutedEventArgs e)
    {
        Result = AutoDjDialogResult.WithoutCommercials;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        Result = AutoDjDialogResult.Cancelled;
        Close();
    }
}
