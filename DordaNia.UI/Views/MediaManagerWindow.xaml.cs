/*
 * Binds the media manager window to a supplied view model and forwards UI events to it: cue slider
 * drags, tree selections, the all-tracks border click and opening the mix-point editor. The music
 * and sweeper trees share one SelectedCategoryNode, so a selection in either first clears the
 * other.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using MahApps.Metro.Controls;
using DordaNia.UI.ViewModels.MediaManager;

namespace DordaNia.UI.Views;

public partial class MediaManagerWindow : MetroWindow
{
    private readonly MediaManagerViewModel _vm;

    public MediaManagerWindow(MediaManagerViewModel viewModel)
    {
        InitializeComponent();
        _vm = viewModel;
        DataContext = viewModel;
        // The cue player is disposed when the window closes, while the view model passed in still
        // holds that disposed player.
        Closed += (_, _) => _vm.CuePlayer.Dispose();
    }

    /// <summary>
    /// The cue player is told a drag is in progress from DragStarted until DragCompleted.
    /// </summary>
    private void CueSlider_DragStarted(object sender, DragStartedEventArgs e) =>
        _vm.CuePlayer.SetDragging(true);

    private void CueSlider_DragCompleted(object sender, DragCompletedEventArgs e) =>
        _vm.CuePlayer.SetDragging(false);

    private void CategoryTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (DataContext is MediaManagerViewModel vm)
        {
            vm.ClearSweeperTreeSelection();
            // A selected item that is not a CategoryTreeItemViewModel sets the node to null.
            vm.SelectedCategoryNode = e.NewValue as CategoryTreeItemViewModel;
        }
    }

    private void SweeperTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (DataContext is MediaManagerViewModel vm)
        {
            vm.ClearMusicTreeSelection();
            vm.SelectedCategoryNode = e.NewValue as CategoryTreeItemViewModel;
        }
    }

    private void TodosBorder_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is MediaManagerViewModel vm)
            vm.SelectAllTracks();
    }

    private void EditMixPoints_Click(object sender, RoutedEventArgs e)
    {
        var track = _vm.SelectedTrack?.GetTrack();
        // With no selected track, or a null track, no editor is opened.
        if (track is null) return;

        var editor = new WaveformEditorWindow(track) { Owner = this };
        editor.Show();
    }
}
