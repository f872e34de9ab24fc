using System.Windows;
using MahApps.Metro.Controls;
using DordaNia.UI.ViewModels.ScheduleManager;

namespace DordaNia.UI.Views;

public partial class ScheduleManagerWindow : MetroWindow
{
    public ScheduleManagerWindow() : this(new ScheduleManagerViewModel()) { }

    /// <summary>Carga los datos al abrirse; las eliminaciones y la copia de un día piden confirmación.</summary>
    public ScheduleManagerWindow(ScheduleManagerViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.Confirm = text => MessageBox.Show(this, text, Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        Loaded += async (_, _) => await vm.LoadAsync();
    }
}
