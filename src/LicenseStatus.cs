/*
 * License states. The numbering skips 2, so that value maps to no named member.
 */
namespace MelveVo.Plugin.Misc.SquarePOSSync;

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
