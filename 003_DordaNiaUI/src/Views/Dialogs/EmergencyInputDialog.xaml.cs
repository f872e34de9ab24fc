using System.IO;
using System.Windows;
using DordaNia.UI.Helpers;

namespace DordaNia.UI.Views.Dialogs;

/// <summary>
/// Emergency input is either a satellite feed or a stream.
/// </summary>
public enum EmergencyInputType { Satellite, Stream }
