// Stand-in for nopCommerce: written from how the plug-in calls it.
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Security;

namespace Nop.Services.Security;

/// <summary>Access control lists: which customer roles may see an entity.</summary>
public interface IAclService
{
    Task<IQueryable<TEntity>> ApplyAcl<TEntity>(IQueryable<TEntity> query, Customer customer)
        where TEntity : BaseEntity, IAclSupported;

    Task<bool> AuthorizeAsync<TEntity>(TEntity entity, Customer customer)
        where TEntity : BaseEntity, IAclSupported;
}
