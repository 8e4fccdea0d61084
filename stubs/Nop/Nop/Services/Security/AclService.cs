// Stand-in for nopCommerce: written from how the plug-in calls it.
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Security;
using Nop.Data;
using Nop.Services.Customers;

namespace Nop.Services.Security;

/// <summary>An entity subject to ACL is visible to the roles its ACL records name.</summary>
public class AclService : IAclService
{
    private readonly CatalogSettings _catalogSettings;
    private readonly ICustomerService _customerService;
    private readonly IRepository<AclRecord> _aclRecordRepository;

    public AclService(CatalogSettings catalogSettings, ICustomerService customerService, IRepository<AclRecord> aclRecordRepository)
    {
        _catalogSettings = catalogSettings;
        _customerService = customerService;
        _aclRecordRepository = aclRecordRepository;
    }

    public async Task<IQueryable<TEntity>> ApplyAcl<TEntity>(IQueryable<TEntity> query, Customer customer)
        where TEntity : BaseEntity, IAclSupported
    {
        if (_catalogSettings.IgnoreAcl)
            return query;

        // A null customer gives an empty role list here, so only entities not subject to ACL pass,
        // unlike nopCommerce, whose ApplyAcl throws ArgumentNullException for a null customer.
        var roleIds = customer == null ? [] : await _customerService.GetCustomerRoleIdsAsync(customer);
        var entityName = typeof(TEntity).Name;
        var allowed = _aclRecordRepository.Table.Where(acl => acl.EntityName == entityName && roleIds.Contains(acl.CustomerRoleId));

        return query.Where(entity => !entity.SubjectToAcl || allowed.Any(acl => acl.EntityId == entity.Id));
    }

    public async Task<bool> AuthorizeAsync<TEntity>(TEntity entity, Customer customer)
        where TEntity : BaseEntity, IAclSupported
    {
        if (entity == null)
            return false;

        if (_catalogSettings.IgnoreAcl || !entity.SubjectToAcl)
            return true;

        if (customer == null)
            return false;

        var roleIds = await _customerService.GetCustomerRoleIdsAsync(customer);
        var entityName = typeof(TEntity).Name;

        return await _aclRecordRepository.Table.AnyAsync(acl =>
            acl.EntityName == entityName && acl.EntityId == entity.Id && roleIds.Contains(acl.CustomerRoleId));
    }
}
