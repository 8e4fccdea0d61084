// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core.Domain.Orders;

public enum OrderStatus
{
    Pending = 10,
    Complete = 20,
    Cancelled = 30
}
