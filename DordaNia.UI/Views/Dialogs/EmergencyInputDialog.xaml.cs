using System.Windows;

namespace DordaNia.UI.Views.Dialogs;

/// <summary>
/// Emergency input is either a satellite feed or a stream.
/// </summary>
public enum EmergencyInputType { Satellite, Stream }

/// <summary>Asks which emergency input to put on air and when; the caller reads the results after closing.</summary>
public partial class EmergencyInputDialog : MahApps.Metro.Controls.MetroWindow
{
    /// <summary>False unless Activar accepted the input; closing any other way is a cancel.</summary>
    public bool Confirmed { get; private set; }
    public EmergencyInputType InputType { get; private set; }
    public string InputName { get; private set; } = "";
    /// <summary>Empty for a satellite input.</summary>
    public string StreamUrl { get; private set; } = "";
    /// <summary>False = switch when the current track ends.</summary>
    public bool SwitchNow { get; private set; }

    public EmergencyInputDialog()
    {
        InitializeComponent();
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        var type = RbStream.IsChecked == true ? EmergencyInputType.Stream : EmergencyInputType.Satellite;
        string name = TxName.Text.Trim();
        string url = type == EmergencyInputType.Stream ? TxUrl.Text.Trim() : "";
        if (name.Length == 0) { TxError.Text = "Escribe un nombre."; return; }
        if (type == EmergencyInputType.Stream && !Uri.TryCreate(url, UriKind.Absolute, out _))
        {
            TxError.Text = "Escribe una URL válida para el stream.";
            return;
        }
        InputType = type;
        InputName = name;
        StreamUrl = url;
        SwitchNow = RbNow.IsChecked == true;
        Confirmed = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();
}
