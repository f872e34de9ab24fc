using System.Windows;
using DordaNia.Core.Models;
using DordaNia.Core.Services;
using DordaNia.Data;
using DordaNia.Data.Models;
using DordaNia.Data.Repositories;
using DordaNia.Data.Services;
using DordaNia.UI.Helpers;

namespace DordaNia.UI.ViewModels;

/// <summary>
/// AutoDj and Auto are two distinct modes; Manual is the third.
/// </summary>
public enum PlayMode
{
    AutoDj,
    Auto,
    Manual
}
public enum LogLevel { Info, Warning, Error }
