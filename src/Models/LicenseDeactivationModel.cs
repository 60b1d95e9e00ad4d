/*
 * Has no members and carries no data; it is passed to deactivation calls.
 */
namespace LicensingAPI.Models
{
    public class LicenseDeactivationModel
    {
    }
}
