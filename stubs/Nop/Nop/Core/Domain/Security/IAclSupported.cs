// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core.Domain.Security;

/// <summary>An entity whose visibility can be limited to customer roles.</summary>
public interface IAclSupported
{
    bool SubjectToAcl { get; set; }
}
