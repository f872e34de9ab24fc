/*
 * Shows playback history, with a new view model created each time the window is constructed.
 */
using MahApps.Metro.Controls;
using DordaNia.UI.ViewModels.PlaybackHistory;

namespace DordaNia.UI.Views;

public partial class PlaybackHistoryWindow : MetroWindow
{
    public PlaybackHistoryWindow()
    {
        InitializeComponent();
        DataContext = new PlaybackHistoryViewModel();
    }
}
