using System.IO;
using System.Windows;

namespace DordaNia.UI.Views.Dialogs;

/// <summary>
/// Emergency input is either a satellite feed or a stream.
/// </summary>
public enum EmergencyInputType { Satellite, Stream }
