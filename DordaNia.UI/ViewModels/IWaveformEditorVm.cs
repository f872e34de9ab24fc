/*
 * Declares the editable state of a waveform editor: cue points, fade-out, echo tail and intro
 * settings, plus a save offered both as a command and as an awaitable task.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using DordaNia.Core.Models;

namespace DordaNia.UI.ViewModels;

public interface IWaveformEditorVm
{
    string Title { get; }
    string Artist { get; }
    double Duration { get; }
    /// <summary>
    /// Duration is read-only, while this float can be set; the interface does not relate the two.
    /// </summary>
    float ActualDuration { get; set; }
    string FilePath { get; }

    float CueIn { get; set; }
    float CueOut { get; set; }
    float FadeOut { get; set; }

    bool EchoTailMode { get; set; }
    bool SupportsIntro { get; }
    float IntroEnd { get; set; }
    IntroSweeperMode SweeperMode { get; set; }

    bool ShowEchoTail { get; }
    string StatusMessage { get; }

    ICommand SaveCommand { get; }
    Task SaveAsync();
}
