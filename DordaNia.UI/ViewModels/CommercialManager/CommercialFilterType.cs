/*
 * Six filter choices for commercials; All comes first, so it is the default value.
 */
namespace DordaNia.UI.ViewModels.CommercialManager;

public enum CommercialFilterType
{
    All,
    Active,
    ExpiringSoon,
    Scheduled,
    Expired,
    Inactive,
}
