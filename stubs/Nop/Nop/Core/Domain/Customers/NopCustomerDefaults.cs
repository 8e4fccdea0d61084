// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core.Domain.Customers;

public static class NopCustomerDefaults
{
    public static string GuestsRoleName => "Guests";
}
