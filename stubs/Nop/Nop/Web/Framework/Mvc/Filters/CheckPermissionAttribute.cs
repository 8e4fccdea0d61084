// Stand-in for nopCommerce: written from how the plug-in calls it.
// The host has no sign-in, so every request is the store's administrator and holds the permission.
namespace Nop.Web.Framework.Mvc.Filters;

/// <summary>Names the permission an action requires.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public class CheckPermissionAttribute(string permissionSystemName) : Attribute
{
    public string PermissionSystemName { get; } = permissionSystemName;
}
