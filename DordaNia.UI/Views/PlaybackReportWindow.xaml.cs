using MahApps.Metro.Controls;
using DordaNia.UI.ViewModels.CommercialManager;

namespace DordaNia.UI.Views;

/// <summary>Playback report window; everything it shows and does is in PlaybackReportViewModel.</summary>
public partial class PlaybackReportWindow : MetroWindow
{
    public PlaybackReportWindow(PlaybackReportViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }
}
