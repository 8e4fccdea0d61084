// Stand-in for nopCommerce: written from how the plug-in calls it.
using Nop.Core.Domain.Stores;

namespace Nop.Services.Stores;

public interface IStoreService
{
    Task<IList<Store>> GetAllStoresAsync();
}
