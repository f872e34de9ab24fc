/*
 * Hosts a VST plugin's native editor in a WPF window: once loaded, the window sizes itself from
 * the editor's size and opens the editor on its handle, and closing the window closes the editor.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using DordaNia.Core.Audio.DSP;

namespace DordaNia.UI.Views;

public partial class VstEditorWindow : Window
{
    private readonly VstPlugin _plugin;
    private bool _editorOpen;

    public VstEditorWindow(VstPlugin plugin)
    {
        _plugin = plugin;
        InitializeComponent();
        Title = $"Editor VST — {plugin.PluginName}";
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        // Without a native handle the editor is never opened, so closing skips CloseEditor.
        if (hwnd == IntPtr.Zero) return;

        var (w, h) = _plugin.GetEditorSize();
        Width  = w + 16;
        Height = h + 48;

        _plugin.OpenEditor(hwnd);
        _editorOpen = true;
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        if (_editorOpen)
        {
            _plugin.CloseEditor();
            _editorOpen = false;
        }
    }
}
