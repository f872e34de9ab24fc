/*
 * Code-behind for the commercial manager window. It connects view-model callbacks to child windows
 * and to a client-name dialog, and it turns clicks on filter borders into view-model filter
 * values. The constructor gives the view model delegates that open the block manager and the
 * playback report as owned, non-modal windows. It also supplies AskClientName as the way the view
 * model asks the user for a client name. Each filter handler clears every border in its group
 * before highlighting the clicked one, so only that border shows the selected background. The cue
 * player is disposed when the window closes, and slider drags switch its dragging state on and
 * off.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using MahApps.Metro.Controls;
using DordaNia.Core.Models;
using DordaNia.UI.ViewModels.CommercialManager;
namespace DordaNia.UI.Views;

public partial class CommercialManagerWindow : MetroWindow
{
    private readonly CommercialManagerViewModel _vm;

    /// <summary>
    /// Static, so all instances share it; both filter groups use it to mark the current choice.
    /// </summary>
    private static readonly Brush SelectedBg    = new SolidColorBrush(Color.FromRgb(0x3A, 0x3A, 0x3A));
    private static readonly Brush TransparentBg = Brushes.Transparent;

    public CommercialManagerWindow(CommercialManagerViewModel vm)
    {
        InitializeComponent();

        _vm = vm;
        DataContext = vm;

        // Disposing on Closed ties the cue player's lifetime to this window; the view model itself
        // is not disposed here.
        Closed += (_, _) => _vm.CuePlayer.Dispose();

        // Each request builds a new window with a fresh view model, so repeated requests open
        // separate windows; Owner keeps it above this one, and Show leaves this window usable.
        vm.OpenBlockManagerRequested = () =>
        {
            var blockWindow = new CommercialBlockWindow(new BlockManagerViewModel())
            {
                Owner = this
            };
            blockWindow.Show();
        };

        vm.OpenReportRequested = () =>
        {
            var reportWindow = new PlaybackReportWindow(new PlaybackReportViewModel())
            {
                Owner = this
            };
            reportWindow.Show();
        };

        // The view model passes a suggested name and gets back the entered text, or null if the
        // user cancels.
        vm.AskClientNameCallback = AskClientName;
    }

    /// <summary>
    /// Builds a modal dialog in code and blocks until it closes. It returns the combo box text only
    /// when the user confirms with the Importar button or Enter. Closing it any other way,
    /// including the Cancelar button or the window's close box, returns null. Example: suggestion
    /// "Acme", and the user presses Enter without editing, so "Acme" is returned.
    /// </summary>
    private string? AskClientName(string suggestion)
    {
        var dlg = new Window
        {
            Title         = "Cliente del comercial",
            Width         = 400,
            Height        = 170,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner         = this,
            Background    = new SolidColorBrush(Color.FromRgb(43, 43, 43)),
            ResizeMode    = ResizeMode.NoResize,
            WindowStyle   = WindowStyle.ToolWindow,
        };

        // The AllClients entry is only a filter option, so it is removed to keep it from being
        // chosen as a real client name.
        var existingClients = _vm.Clients
            .Select(c => c.Name)
            .Where(n => n != CommercialManagerViewModel.AllClients)
            .ToList();

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock
        {
            Text = "Nombre del cliente:",
            Foreground = new SolidColorBrush(Color.FromRgb(0xAA, 0xAA, 0xAA)),
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 6)
        });

        // Editable so a client not yet in the list can be typed; Text starts as the suggestion.
        var comboBox = new ComboBox
        {
            IsEditable   = true,
            Text         = suggestion,
            ItemsSource  = existingClients,
            Background   = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33)),
            Foreground   = Brushes.White,
            BorderBrush  = new SolidColorBrush(Color.FromRgb(0x4A, 0x4A, 0x4A)),
            FontSize     = 13,
            Height       = 32,
            Margin       = new Thickness(0, 0, 0, 14)
        };
        panel.Children.Add(comboBox);

        var btnPanel = new StackPanel
        {
            Orientation         = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        // Captured by the button and key handlers below; it stays false unless one of them sets it
        // before the dialog closes.
        bool confirmed = false;

        var okBtn = new Button
        {
            Content          = "Importar",
            Width            = 90,
            Height           = 30,
            Background       = new SolidColorBrush(Color.FromRgb(0xE6, 0x51, 0x00)),
            Foreground       = Brushes.White,
            BorderThickness  = new Thickness(0),
            Margin           = new Thickness(0, 0, 8, 0)
        };
        okBtn.Click += (_, _) => { confirmed = true; dlg.Close(); };

        var cancelBtn = new Button
        {
            Content          = "Cancelar",
            Width            = 80,
            Height           = 30,
            Background       = new SolidColorBrush(Color.FromRgb(0x42, 0x42, 0x42)),
            Foreground       = Brushes.White,
            BorderThickness  = new Thickness(0)
        };
        cancelBtn.Click += (_, _) => dlg.Close();

        // Enter inside the combo box confirms in the same way as the Importar button.
        comboBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) { confirmed = true; dlg.Close(); } };

        btnPanel.Children.Add(okBtn);
        btnPanel.Children.Add(cancelBtn);
        panel.Children.Add(btnPanel);

        dlg.Content = panel;
        // ShowDialog returns only after dlg closes, so confirmed is final when read below.
        dlg.ShowDialog();
        return confirmed ? comboBox.Text : null;
    }

    // ── Cue Slider ────────────────────────────────────────────────────────────

    private void CueSlider_DragStarted(object sender, DragStartedEventArgs e)
    {
        // The dragging flag is set here and cleared in DragCompleted; the two handlers must stay
        // paired or the flag is left set.
        _vm.CuePlayer.SetDragging(true);
    }

    private void CueSlider_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        _vm.CuePlayer.SetDragging(false);
    }

    // ── Status filter ─────────────────────────────────────────────────────────

    private void SetFilter(CommercialFilterType filter, Border selected)
    {
        // All six borders are cleared first so the previously selected one loses its highlight.
        BorderFilterAll.Background          = TransparentBg;
        BorderFilterActive.Background       = TransparentBg;
        BorderFilterExpiringSoon.Background = TransparentBg;
        BorderFilterScheduled.Background    = TransparentBg;
        BorderFilterExpired.Background      = TransparentBg;
        BorderFilterInactive.Background     = TransparentBg;
        selected.Background = SelectedBg;
        // The view model is updated only here, so highlight and filter stay in step as long as
        // every change goes through SetFilter.
        _vm.StatusFilter = filter;
    }

    private void StatusFilter_All(object sender, MouseButtonEventArgs e)          => SetFilter(CommercialFilterType.All,          BorderFilterAll);
    private void StatusFilter_Active(object sender, MouseButtonEventArgs e)       => SetFilter(CommercialFilterType.Active,       BorderFilterActive);
    private void StatusFilter_ExpiringSoon(object sender, MouseButtonEventArgs e) => SetFilter(CommercialFilterType.ExpiringSoon, BorderFilterExpiringSoon);
    private void StatusFilter_Scheduled(object sender, MouseButtonEventArgs e)    => SetFilter(CommercialFilterType.Scheduled,    BorderFilterScheduled);
    private void StatusFilter_Expired(object sender, MouseButtonEventArgs e)      => SetFilter(CommercialFilterType.Expired,      BorderFilterExpired);
    private void StatusFilter_Inactive(object sender, MouseButtonEventArgs e)     => SetFilter(CommercialFilterType.Inactive,     BorderFilterInactive);

    // ── Category filter ───────────────────────────────────────────────────────

    private void SetCategoryFilter(AdCategory? filter, Border selected)
    {
        // Same pattern as SetFilter, applied to the five category borders.
        BorderCatAll.Background        = TransparentBg;
        BorderCatCommercial.Background = TransparentBg;
        BorderCatStationId.Background  = TransparentBg;
        BorderCatTrailer.Background    = TransparentBg;
        BorderCatPromo.Background      = TransparentBg;
        selected.Background = SelectedBg;
        _vm.CategoryFilter = filter;
    }

    /// <summary>
    /// A null category means no category filtering, which matches the All border.
    /// </summary>
    private void CatFilter_All(object sender, MouseButtonEventArgs e)         => SetCategoryFilter(null,                     BorderCatAll);
    private void CatFilter_Commercial(object sender, MouseButtonEventArgs e)  => SetCategoryFilter(AdCategory.Commercial,    BorderCatCommercial);
    private void CatFilter_StationId(object sender, MouseButtonEventArgs e)   => SetCategoryFilter(AdCategory.StationId,     BorderCatStationId);
    private void CatFilter_Trailer(object sender, MouseButtonEventArgs e)     => SetCategoryFilter(AdCategory.RadioTrailer,  BorderCatTrailer);
    private void CatFilter_Promo(object sender, MouseButtonEventArgs e)       => SetCategoryFilter(AdCategory.OnAirPromo,    BorderCatPromo);

    // ── Actions ───────────────────────────────────────────────────────────────

    private void BtnDatosCliente_Click(object sender, RoutedEventArgs e)
    {
        // Index 1 is the second tab of EditorTabs; reordering the tabs in the XAML changes which
        // tab this opens.
        EditorTabs.SelectedIndex = 1;
    }

    private void EditMixPoints_Click(object sender, RoutedEventArgs e)
    {
        // Returns silently when no ad is selected or GetAd yields null.
        if (_vm.SelectedAd?.GetAd() is not { } ad)
            return;

        // Opened as an owned, non-modal window, so several editors can be open at once.
        var editor = new WaveformEditorWindow(ad)
        {
            Owner = this
        };
        editor.Show();
    }
}
