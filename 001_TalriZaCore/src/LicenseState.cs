/*
 * Enumerates five license states: trial, active, expired, blocked and ended.
 */
namespace TalriZa.Core;

public enum LicenseState
{
    Trial,
    Active,
    Expired,
    Blocked,
    Ended
}
