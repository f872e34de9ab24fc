/*
 * Confirmation window whose title, message and confirm-button text come from the caller; the two
 * buttons set Confirmed and close the window, so the caller reads Confirmed afterward.
 */
using System.Windows;

namespace DordaNia.UI.Views.Dialogs;

public partial class ConfirmCloseDialog : MahApps.Metro.Controls.MetroWindow
{
    public bool IsWarning { get; }
    /// <summary>
    /// Stays false when the window is closed without either button.
    /// </summary>
    public bool Confirmed { get; private set; }

    public ConfirmCloseDialog(string title, string message, bool isWarning = false, string confirmText = "Sí, cerrar")
    {
        IsWarning = isWarning;
        InitializeComponent();
        TitleText.Text = title;
        MessageText.Text = message;
        BtnConfirm.Content = confirmText;
    }

    private void BtnConfirm_Click(object sender, RoutedEventArgs e) { Confirmed = true; Close(); }
    private void BtnCancel_Click(object sender, RoutedEventArgs e) { Confirmed = false; Close(); }
}
