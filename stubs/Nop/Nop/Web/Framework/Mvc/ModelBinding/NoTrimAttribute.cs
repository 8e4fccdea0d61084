// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Web.Framework.Mvc.ModelBinding;

/// <summary>Marks a property whose posted value keeps its surrounding spaces.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class NoTrimAttribute : Attribute
{
}
