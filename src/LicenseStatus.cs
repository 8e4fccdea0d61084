/*
 * License states with explicit numbers, where 2 is unused.
 */
namespace MelveVo.Plugin.Search.Elastic;

public enum LicenseStatus
{
    Unregistered = 0,
    Registered = 1,
    Expired = 3,
    BadProof = 4,
    BadSerialNumber = 5,
    Development = 6,
    ContactToSupport = 7,
    TrialExpired = 8
}
