// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core.Domain.Configuration;

/// <summary>One stored setting: a lower-case key such as "mysettings.someproperty", and its text.</summary>
public class Setting : BaseEntity
{
    public string Name { get; set; }

    public string Value { get; set; }

    public int StoreId { get; set; }
}
