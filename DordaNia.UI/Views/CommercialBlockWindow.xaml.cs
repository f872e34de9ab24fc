using MahApps.Metro.Controls;
using DordaNia.UI.ViewModels.CommercialManager;

namespace DordaNia.UI.Views;

/// <summary>Block manager window; everything it shows and does is in BlockManagerViewModel.</summary>
public partial class CommercialBlockWindow : MetroWindow
{
    public CommercialBlockWindow(BlockManagerViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }
}
