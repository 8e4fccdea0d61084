// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Web.Framework.Models;

/// <summary>The base of the store's page models.</summary>
public record BaseNopModel;
