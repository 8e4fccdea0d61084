// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core.Domain.Security;

/// <summary>Grants a customer role access to one entity.</summary>
public class AclRecord : BaseEntity
{
    public int EntityId { get; set; }

    public string EntityName { get; set; }

    public int CustomerRoleId { get; set; }
}
