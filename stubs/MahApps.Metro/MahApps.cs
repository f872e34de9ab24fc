// Stand-in for MahApps.Metro (not served by the registry): MetroWindow is a plain WPF Window, and
// PackIconMaterialKind holds the icon kinds the UI names. No theming.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }
}

namespace MahApps.Metro.IconPacks
{
    public enum PackIconMaterialKind
    {
        Music,
        StopCircleOutline,
        Bullhorn,
        Bell,
        Waveform,
        Microphone,
        Newspaper,
        AccountVoice,
        AccessPoint,
        RadioTower
    }
}
